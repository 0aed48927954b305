/*
 * Talks to a volume corrector over a serial port and turns its replies into clock time, identity,
 * current readings, and hourly or daily archive rows. OpenSession must run first: it wakes the
 * device, reads an identification line, switches the port to the speed and framing that line
 * names, and sends a password. CloseSession sends an exit frame and restores the port settings the
 * constructor saved. Each reader writes a short request, polls until the expected byte count is
 * buffered, checks a CRC16 trailer computed by GetCRC16, and decodes fields at fixed offsets.
 * Hourly data merges interval settings, a volume multiplier, an event journal and consumption
 * records, which ConvertChasToSut can fold into days.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Threading;


namespace Velvarex
{
	public class SevcD : ICorrector
	{
		/// <summary>
		/// Static, so every instance shares one status text and each new instance resets it;
		/// GetCorrectorStatus only reads it.
		/// </summary>
		private static string SystemStatus = "Ожидание";
		private SerialPort Port;
		/// <summary>
		/// These four saved settings are written back when a session closes or the password step
		/// fails, which undoes the speed switch made in OpenSession.
		/// </summary>
		private int OldPortDataBits = 0;
		private Parity OldPortParity = Parity.Even;
		private int OldPortBaundrate = 0;
		private StopBits OldPortStopbits = StopBits.None;

		/// <summary>
		/// One decoded journal entry; GetState treats codes 1 to 4 as raising an alarm flag and 31
		/// to 34 as clearing it.
		/// </summary>
		private struct JEVT
		{
			public DateTime Date;
			public int Code;
		}
		/// <summary>
		/// One 12-byte archive record: two raw counters, temperature already shifted from kelvin,
		/// pressure, and the record time.
		/// </summary>
		private struct JCPR
		{
			public int ConsoB;
			public int ConsoC;
			public double T;
			public double P;
			public DateTime Date;
		}
		/// <summary>
		/// GetChasData reads the archive only when ComHour is 10 and BackupInterval is 60.
		/// </summary>
		private struct BackupProp
		{
			public int ComHour;
			public int BackupInterval;
		}
		/// <summary>
		/// Per-hour alarm flags from GetState, which FillChasData packs into the Avariya bits.
		/// </summary>
		private struct AvariaState
		{
			public bool IsAlarmP;
			public bool IsAlarmT;
			public bool IsAlarmQ;
			public bool IsAlarmAh;
		}
		/// <summary>
		/// IVC, IVB and CVC are 32-bit counters read by GetPVN; PIM is the decoded multiplier.
		/// </summary>
		private struct PVN
		{
			public double IVC;
			public double IVB;
			public double CVC;
			public double PIM;
		}

		/// <summary>
		/// Only records the port's current settings; the port is not opened here.
		/// </summary>
		public SevcD(SerialPort SerialPort)
		{
			Port = SerialPort;
			OldPortBaundrate = Port.BaudRate;
			OldPortDataBits = Port.DataBits;
			OldPortParity = Port.Parity;
			OldPortStopbits = Port.StopBits;
			SystemStatus = "Ожидание";
		}

		/// <summary>
		/// Returns true with the port left open at the negotiated settings; returns false on failed
		/// open, wake-up, identification or password.
		/// </summary>
		public bool OpenSession()
		{
			// Открыпаем COM порт и устанавливаем таймауты
			try
			{
				if (!Port.IsOpen)
				{
					Port.Open();
				}
			}
			catch
			{
				return false;
			}
			// An already open port is reused; stale outgoing bytes are dropped before the wake-up
			// burst.
			Port.DiscardOutBuffer();
			Port.ReadTimeout = 3000;
			Port.WriteTimeout = 2000;
			Port.RtsEnable = true;
			Port.DtrEnable = true;

			// Пробуждаем корректор
			SystemStatus = "Пробуждение корректора.";
			// Sends 100 zero bytes 10 ms apart and throws away anything received meanwhile, so
			// that echo cannot be read as the identification reply; a write failure here ends the
			// session attempt.
			for (int i = 0; i < 100; i++)
			{
				byte[] WakeUp = new byte[1];
				WakeUp[0] = 0;
				try
				{
					Port.Write(WakeUp, 0, 1);
					Thread.Sleep(10);
					Port.ReadExisting();
				}
				catch
				{
					Port.Close();
					SystemStatus = "Ошибка. Возможно головка не подключена.";
					return false;
				}
			}
			Thread.Sleep(1000);
			try { Port.ReadExisting(); }
			catch
			{
				Port.Close();
				SystemStatus = "Ошибка. Корректор не отвечает.";
				return false;
			}
			Thread.Sleep(1000);

			// Отправляем запрос идентификации
			Port.Write("/");
			Thread.Sleep(30);
			Port.Write("?");
			Thread.Sleep(30);
			Port.Write("!");
			Thread.Sleep(30);
			Port.Write("\r");
			Thread.Sleep(30);
			Port.Write("\n");
			Thread.Sleep(500);
			// Читаем ответ
			string ReadMess = "";
			try
			{
				// The first read expects CRLF; on a timeout (3000 ms) the request is repeated and
				// read with CR alone, and NewLine stays CR afterwards.
				Port.NewLine = "\r\n";
				ReadMess = Port.ReadLine();
			}
			catch
			{
				Port.NewLine = "\r";
				Port.Write("/");
				Thread.Sleep(30);
				Port.Write("?");
				Thread.Sleep(30);
				Port.Write("!");
				Thread.Sleep(30);
				Port.Write("\r");
				Thread.Sleep(30);
				Port.Write("\n");
				Thread.Sleep(500);
				try
				{
					ReadMess = Port.ReadLine();
				}
				catch
				{
					Port.Close();
					SystemStatus = "Ошибка. Корректор не отвечает.";
					return false;
				}
			}

			// Проверяем корректность ответа
			if (!ReadMess.Contains("MINICOR"))
			{
				Port.Close();
				SystemStatus = "Ошибка. Корректор не отвечает.";
				return false;
			}
			else if (ReadMess.IndexOf("MINICOR") != 5)
			{
				Port.Close();
				SystemStatus = "Ошибка. Корректор не отвечает.";
				return false;
			}

			// Разбираем снутри ответил протокол
			// Отправялем запрос на смену скорости
			char[] Szap = new char[6];
			Szap[0] = (char)6;
			Szap[1] = '0';
			// The two checks above require "MINICOR" at index 5, so the reply has at least 12
			// characters and index 4 exists. That character names the speed and is echoed in this
			// acknowledge frame: byte 6, '0', the speed character, '7', CR, LF.
			Szap[2] = ReadMess[4];
			Szap[3] = '7';
			Szap[4] = '\r';
			Szap[5] = '\n';
			Port.Write(Szap, 0, 6);
			Thread.Sleep(100);
			// Устанавливаем соответсвующие параметры порта
			switch (ReadMess[4])
			{
				// Digits pair up by baud rate (0–1: 1200, 2–3: 2400, 4–5: 4800, 6–7: 9600). Even
				// digits give 7 data bits with even parity, and odd digits give 8 bits with no
				// parity. '@' to 'G' use the same rates with data bits and parity swapped, so '6'
				// gives 9600 7E1 and 'F' gives 9600 8E1. Any other character leaves the port
				// unchanged.
				case '0':
					Port.BaudRate = 1200;
					Port.DataBits = 7;
					Port.Parity = Parity.Even;
					Port.StopBits = StopBits.One;
					break;
				case '1':
					Port.BaudRate = 1200;
					Port.DataBits = 8;
					Port.Parity = Parity.None;
					Port.StopBits = StopBits.One;
					break;
				case '2':
					Port.BaudRate = 2400;
					Port.DataBits = 7;
					Port.Parity = Parity.Even;
					Port.StopBits = StopBits.One;
					break;
				case '3':
					Port.BaudRate = 2400;
					Port.DataBits = 8;
					Port.Parity = Parity.None;
					Port.StopBits = StopBits.One;
					break;
				case '4':
					Port.BaudRate = 4800;
					Port.DataBits = 7;
					Port.Parity = Parity.Even;
					Port.StopBits = StopBits.One;
					break;
				case '5':
					Port.BaudRate = 4800;
					Port.DataBits = 8;
					Port.Parity = Parity.None;
					Port.StopBits = StopBits.One;
					break;
				case '6':
					Port.BaudRate = 9600;
					Port.DataBits = 7;
					Port.Parity = Parity.Even;
					Port.StopBits = StopBits.One;
					break;
				case '7':
					Port.BaudRate = 9600;
					Port.DataBits = 8;
					Port.Parity = Parity.None;
					Port.StopBits = StopBits.One;
					break;
				case '@':
					Port.BaudRate = 1200;
					Port.DataBits = 8;
					Port.Parity = Parity.Even;
					Port.StopBits = StopBits.One;
					break;
				case 'A':
					Port.BaudRate = 1200;
					Port.DataBits = 7;
					Port.Parity = Parity.None;
					Port.StopBits = StopBits.One;
					break;
				case 'B':
					Port.BaudRate = 2400;
					Port.DataBits = 8;
					Port.Parity = Parity.Even;
					Port.StopBits = StopBits.One;
					break;
				case 'C':
					Port.BaudRate = 2400;
					Port.DataBits = 7;
					Port.Parity = Parity.None;
					Port.StopBits = StopBits.One;
					break;
				case 'D':
					Port.BaudRate = 4800;
					Port.DataBits = 8;
					Port.Parity = Parity.Even;
					Port.StopBits = StopBits.One;
					break;
				case 'E':
					Port.BaudRate = 4800;
					Port.DataBits = 7;
					Port.Parity = Parity.None;
					Port.StopBits = StopBits.One;
					break;
				case 'F':
					Port.BaudRate = 9600;
					Port.DataBits = 8;
					Port.Parity = Parity.Even;
					Port.StopBits = StopBits.One;
					break;
				case 'G':
					Port.BaudRate = 9600;
					Port.DataBits = 7;
					Port.Parity = Parity.None;
					Port.StopBits = StopBits.One;
					break;
			}
			Thread.Sleep(1000);

			// Отправляем пароль
			byte[] password = new byte[4];
			// The frame is "PASS", then the CRC of those four bytes low byte first (GetCRC16
			// returns the high byte at index 0), then CR LF.
			byte[] PasswordSend = new byte[8];
			PasswordSend[0] = password[0] = (byte)'P';
			PasswordSend[1] = password[1] = (byte)'A';
			PasswordSend[2] = password[2] = (byte)'S';
			PasswordSend[3] = password[3] = (byte)'S';
			byte[] CRC16 = GetCRC16(password);
			PasswordSend[4] = CRC16[1];
			PasswordSend[5] = CRC16[0];
			PasswordSend[6] = 13;
			PasswordSend[7] = 10;
			Port.Write(PasswordSend, 0, 8);
			// Устанавливаем ожидаемый символ конца сообщения
			Port.NewLine = ((char)6).ToString();
			// With NewLine set to byte 6, ReadLine returns once that acknowledge byte arrives; a
			// timeout counts as a rejected password.
			try
			{
				Port.ReadLine();
			}
			catch
			{
				Port.Close();
				// The speed switch has already been applied, so the saved settings are restored
				// here.
				Port.BaudRate = OldPortBaundrate;
				Port.DataBits = OldPortDataBits;
				Port.Parity = OldPortParity;
				Port.StopBits = OldPortStopbits;
				return false;
			}

			// The reader methods below write to the port directly, so they rely on this open,
			// switched state.
			return true;
		}
		/// <summary>
		/// When the port is already closed, only the status changes; the method returns true in
		/// every case.
		/// </summary>
		public bool CloseSession()
		{
			SystemStatus = "Закрытие сессии корректора.";
			// Выход из сессии (две последовательные просьбы)
			if (Port.IsOpen)
			{
				// The exit frame is 01 B0 03 plus its CRC, low byte first. It is sent twice, one
				// second apart, with a three-second wait before the port closes and its settings
				// are restored.
				byte[] Exit = new byte[5];
				byte[] ExitN = new byte[3];
				ExitN[0] = Exit[0] = 1;
				ExitN[1] = Exit[1] = 0xB0;
				ExitN[2] = Exit[2] = 3;
				byte[] CRC16 = GetCRC16(ExitN);
				Exit[3] = CRC16[1];
				Exit[4] = CRC16[0];
				Port.Write(Exit, 0, 5);
				Thread.Sleep(1000);
				Port.Write(Exit, 0, 5);
				Thread.Sleep(3000);
				// Закрываем COM-порт
				Port.Close();
				// Восстанавливаем настройки порта
				Port.BaudRate = OldPortBaundrate;
				Port.DataBits = OldPortDataBits;
				Port.Parity = OldPortParity;
				Port.StopBits = OldPortStopbits;
			}
			SystemStatus = "Сессия корректора закрыта.";
			return true;
		}
		public string GetCorrectorStatus()
		{
			return SystemStatus;
		}
		/// <summary>
		/// Returns a default DateTime when the reply fails the CRC check or the read throws.
		/// </summary>
		public DateTime GetCorrectorTime()
		{
			// Запрос системного (часового) времени
			Int16 year = 1;
			int month = 1;
			int day = 1;
			int hour = 0;
			int minute = 0;
			int second = 0;

			byte[] TimeRequestN = new byte[] { 0x01, 0x0F, 0x03 }; // Запрос контроля чтения системного времени (компания 15)
			byte[] TimeRequestC = GetCRC16(TimeRequestN);
			byte[] TimeRequest = new byte[5];
			TimeRequest[0] = TimeRequestN[0];
			TimeRequest[1] = TimeRequestN[1];
			TimeRequest[2] = TimeRequestN[2];
			TimeRequest[3] = TimeRequestC[1];
			TimeRequest[4] = TimeRequestC[0];
			SystemStatus = "Чтение системного времени корректора.";
			Port.Write(TimeRequest, 0, 5);
			byte[] ReadTime = new byte[12];
			try
			{
				// Polls up to 10 times at 100 ms (about one second) for exactly 12 bytes, then
				// reads regardless. A shorter reply leaves the buffer partly filled, so the CRC
				// check rejects it, or Read times out into the catch.
				int i = 0;
				do
				{
					Thread.Sleep(100);
					i++;
				} while ((Port.BytesToRead != 12) && (i < 10));
				Port.Read(ReadTime, 0, 12);

				// The CRC covers bytes 0–9 and is compared with byte 10 (low) and byte 11 (high).
				byte[] SummaInArray = new byte[10];
				Array.ConstrainedCopy(ReadTime, 0, SummaInArray, 0, 10);
				byte[] SummaOutArray = GetCRC16(SummaInArray);
				if ((SummaOutArray[0] != ReadTime[11]) || (SummaOutArray[1] != ReadTime[10])) return new DateTime();

				byte[] RowForConvert = new byte[2];
				// The year is a 16-bit value at bytes 2–3, read in host byte order (little-endian
				// on a usual PC), so 0x34, 0x12 gives 0x1234. Bytes 4–8 reuse the buffer with its
				// upper byte zeroed, so each yields its plain byte value.
				Array.ConstrainedCopy(ReadTime, 2, RowForConvert, 0, 2);
				year = BitConverter.ToInt16(RowForConvert, 0);
				RowForConvert[0] = ReadTime[4];
				RowForConvert[1] = 0;
				month = BitConverter.ToInt16(RowForConvert, 0);
				RowForConvert[0] = ReadTime[5];
				day = BitConverter.ToInt16(RowForConvert, 0);
				RowForConvert[0] = ReadTime[6];
				hour = BitConverter.ToInt16(RowForConvert, 0);
				RowForConvert[0] = ReadTime[7];
				minute = BitConverter.ToInt16(RowForConvert, 0);
				RowForConvert[0] = ReadTime[8];
				second = BitConverter.ToInt16(RowForConvert, 0);
			}
			catch
			{
				return new DateTime();
			}

			// This runs outside the try, so out-of-range fields throw ArgumentOutOfRangeException
			// to the caller instead of returning the default.
			DateTime CorrectorTime = new DateTime(year, month, day, hour, minute, second);
			SystemStatus = "Системное время корректора: " + CorrectorTime.ToString("dd.MM.yyyy HH:mm:ss");
			return CorrectorTime;
		}
		public CorrectorProperties GetGeneralCurrentData()
		{
			SystemStatus = "Чтение серийного номера и версии ПО корректора";
			byte[] GeneralDataRequestN = new byte[] { 0x01, 0x0D, 0x03 }; // Запрос общих данных (компания 13)
			byte[] GeneralDataRequestC = GetCRC16(GeneralDataRequestN);
			byte[] GeneralDataRequest = new byte[5];
			GeneralDataRequest[0] = GeneralDataRequestN[0];
			GeneralDataRequest[1] = GeneralDataRequestN[1];
			GeneralDataRequest[2] = GeneralDataRequestN[2];
			GeneralDataRequest[3] = GeneralDataRequestC[1];
			GeneralDataRequest[4] = GeneralDataRequestC[0];
			Port.Write(GeneralDataRequest, 0, 5);
			// The 39-byte reply carries its CRC over bytes 0–36 in byte 37 (low) and byte 38
			// (high).
			byte[] ReadData = new byte[39];
			CorrectorProperties GeneralData = new CorrectorProperties();
			GeneralData.SoftVersion = GeneralData.SerialNumber = "";
			try
			{
				int i = 0;
				do
				{
					Thread.Sleep(100);
					i++;
				} while ((Port.BytesToRead != 39) && (i < 10));
				Port.Read(ReadData, 0, 39);

				byte[] ResData = new byte[37];
				Array.ConstrainedCopy(ReadData, 0, ResData, 0, 37);
				byte[] SummaOutArray = GetCRC16(ResData);
				if ((SummaOutArray[0] != ReadData[38]) || (SummaOutArray[1] != ReadData[37])) return new CorrectorProperties();

				// Each byte becomes one char: bytes 12–15 form the version and bytes 16–22 the
				// serial number.
				GeneralData.SoftVersion += string.Concat((char)ReadData[12], (char)ReadData[13], (char)ReadData[14], (char)ReadData[15]);
				GeneralData.SerialNumber += string.Concat((char)ReadData[16], (char)ReadData[17], (char)ReadData[18], (char)ReadData[19], (char)ReadData[20], (char)ReadData[21], (char)ReadData[22]);
			}
			catch
			{
				// Failure returns a new CorrectorProperties, so the empty strings set above are
				// not carried into it.
				return new CorrectorProperties();
			}

			SystemStatus = "Номер версии и серийный номер успешно считаны.";
			return GeneralData;
		}
		public CorrectorChangableData GetChangableCurrentData()
		{
			SystemStatus = "Чтение текущих параметров.";
			CorrectorChangableData CorrData = new CorrectorChangableData();

			// This request is sent verbatim, including its last two bytes; no CRC is computed for
			// it.
			byte[] TPQR = new byte[] { 0x01, 0x01, 0x03, 0x1E, 0x06 };

			Port.Write(TPQR, 0, 5);
			byte[] ReadData = new byte[25];
			byte[] ResData = new byte[4];
			try
			{
				int i = 0;
				do
				{
					Thread.Sleep(100);
					i++;
				} while ((Port.BytesToRead != 25) && (i < 10));
				Port.Read(ReadData, 0, 25);

				byte[] ResT = new byte[23];
				Array.ConstrainedCopy(ReadData, 0, ResT, 0, 23);
				byte[] SummaOutArray = GetCRC16(ResT);
				if ((SummaOutArray[0] != ReadData[24]) || (SummaOutArray[1] != ReadData[23])) return new CorrectorChangableData();

				Array.ConstrainedCopy(ReadData, 2, ResData, 0, 4);
				// Floats are read in host byte order. A temperature above 200 is taken as kelvin
				// and converted, so 293.15 becomes 20.
				CorrData.T = BitConverter.ToSingle(ResData, 0);
				if (CorrData.T > 200)
					CorrData.T -= 273.15;

				Array.ConstrainedCopy(ReadData, 6, ResData, 0, 4);
				CorrData.P = BitConverter.ToSingle(ResData, 0);

				Array.ConstrainedCopy(ReadData, 18, ResData, 0, 4);
				CorrData.Qc = BitConverter.ToSingle(ResData, 0);

				// GetPVN overwrites the status text. On its own failure it yields zeros, and this
				// method still reports success.
				PVN PVNData = GetPVN();
				CorrData.Vc_narast = PVNData.IVC;
				CorrData.Vp_narast = PVNData.IVB;
			}
			catch
			{
				return new CorrectorChangableData();
			}

			SystemStatus = "Текущие параметры успешно считаны.";
			return CorrData;
		}
		public List<MainData> GetSutData(DateTime DateFrom, DateTime DateTo)
		{
			// Starts one day early so the hour-10 row that opens the first requested day is
			// present. The contract hour passed is 10, the same value GetChasData requires, and a
			// null hourly list gives a null result.
			List<MainData> ComHours = GetChasData(DateFrom.AddDays(-1), DateTo);
			List<MainData> ComDays = ConvertChasToSut(ComHours, 10);
			return ComDays;
		}
		public List<MainData> GetChasData(DateTime DateFrom, DateTime DateTo)
		{
			SystemStatus = "Чтение архива.";
			// Order matters: settings are checked first, then the multiplier and the journal are
			// read completely, and only then is the archive requested. A failed settings read
			// yields zeros and also ends in null.
			BackupProp Prop = GetBackupProp();
			if ((Prop.ComHour == 10) && (Prop.BackupInterval == 60))
			{
				PVN Coef = GetPVN();
				JEVT[] Events = GetJEVT();
				Thread.Sleep(2000);
				JCPR[] Rows = GetJcprChas(DateFrom, DateTo);
				// Null when either the journal or the archive read returned null.
				List<MainData> ChasData = FillChasData(Events, Rows, Coef);
				return ChasData;
			}
			else
			{
				SystemStatus = "Коммерческий час != 10 или интервал сохранения != 60";
				Thread.Sleep(5000);
				return null;
			}
		}

		/// <summary>
		/// Folds ascending hourly rows into days that end at hour ComHour. Each available row at
		/// that hour closes the open day and starts the next; other available rows inside the open
		/// window add to it. Pressure and temperature become averages, volumes stay sums, alarm
		/// bits are OR-ed together, and the cumulative values come from the closing row.
		/// </summary>
		public static List<MainData> ConvertChasToSut(List<MainData> ChasData, int ComHour)
		{
			List<MainData> ComDay = new List<MainData>();
			MainData Row = new MainData();
			Row.Date = new DateTime(2000, 1, 1, 0, 0, 0);
			int HoursCount = 0;

			// Null input, such as a failed GetChasData, yields null.
			if (ChasData == null) return null;

			for (int i = 0; i < ChasData.Count; i++)
			{
				if ((ChasData[i].Date.Hour == ComHour) && (ChasData[i].Available == 1))
				{
					// A day is emitted only with at least 24 counted hours; fewer available hours
					// drop it silently.
					if (HoursCount >= 24)
					{
						Row.Available = 1;
						Row.Avariya = Row.Avariya | ChasData[i].Avariya;
						Row.P += ChasData[i].P;
						Row.T += ChasData[i].T;
						Row.Vc += ChasData[i].Vc;
						Row.Vp += ChasData[i].Vp;

						// HoursCount includes the closing row, whose values were added just above,
						// so 24 full hours divide by 24.
						Row.P = Row.P / HoursCount;
						Row.T = Row.T / HoursCount;
						Row.Vc_narast = ChasData[i].Vc_narast;
						Row.Vp_narast = ChasData[i].Vp_narast;
						ComDay.Add(Row);
					}
					// The new window is (this boundary, boundary plus one day], dated at its end.
					// The count starts at 1 for the row that will close it. For a 10:00 boundary,
					// the 23 rows from 11:00 to 09:00 bring the count to 24, and the next 10:00
					// row closes the day.
					Row.Date = ChasData[i].Date.AddDays(1);
					Row.Available = 0;
					Row.Avariya = 0;
					Row.P = 0;
					Row.T = 0;
					Row.Vc = 0;
					Row.Vc_narast = 0;
					Row.Vp = 0;
					Row.Vp_narast = 0;
					HoursCount = 1;
				}
				else
				{
					// Rows outside the window, including any before the first boundary while the
					// placeholder date is set, are ignored.
					if ((ChasData[i].Date > Row.Date.AddDays(-1)) && (ChasData[i].Date <= Row.Date) && (ChasData[i].Available == 1))
					{
						Row.P += ChasData[i].P;
						Row.T += ChasData[i].T;
						Row.Vc += ChasData[i].Vc;
						Row.Vp += ChasData[i].Vp;
						Row.Avariya = Row.Avariya | ChasData[i].Avariya;
						HoursCount++;
					}
				}
			}

			return ComDay;
		}

		/// <summary>
		/// An MSB-first CRC16 with polynomial 0x8005, starting value 0, and no reflection or final
		/// XOR. Each byte is XOR-ed into the high byte, followed by eight shift steps. For the
		/// single byte 0x01, the value 0x0100 shifts to 0x8000 after seven steps, and the eighth
		/// step gives 0x8005.
		/// </summary>
		private byte[] GetCRC16(byte[] InArray)
		{
			ushort CRC16 = 0;
			ushort CRCLauf = 0;
			ushort temp = 0;
			foreach (byte QueryByte in InArray)
			{

				CRCLauf = (ushort)(CRC16 / 256);
				CRCLauf = (ushort)(CRCLauf ^ QueryByte);
				CRCLauf = (ushort)(CRCLauf * 256);
				temp = CRC16;
				temp = (ushort)(temp & 0xFF);
				CRC16 = (ushort)(CRCLauf | temp);

				for (int j = 0; j < 8; j++)
				{
					if ((CRC16 & 0x8000) != 0)
					{
						CRC16 = (ushort)(CRC16 * 2);
						CRC16 = (ushort)(CRC16 ^ 0x8005);
					}
					else
					{
						CRC16 = (ushort)(CRC16 * 2);
					}
				}
			}
			// The hex round trip splits the value into {high, low}: 0x8005 becomes {0x80, 0x05},
			// and 0x0005 pads to "0005", giving {0x00, 0x05}.
			string StrCRC16 = Convert.ToString(CRC16, 16).PadLeft(4, '0');
			byte[] Result = new byte[2];
			Result[0] = Convert.ToByte(StrCRC16.Substring(0, 2), 16);
			Result[1] = Convert.ToByte(StrCRC16.Substring(2), 16);
			return Result;
		}

		private BackupProp GetBackupProp()
		{
			SystemStatus = "Чтение интервальных настроек корректора";
			BackupProp Result = new BackupProp();

			byte[] BackupPropRequest = new byte[] { 0x01, 0x12, 0x03, 0x1D, 0xEC }; // Запрос интервальных настроек
			Port.Write(BackupPropRequest, 0, 5);
			// The 8-byte reply has its CRC over bytes 0–5 in bytes 6 and 7. Byte 2 is the contract
			// hour, and bytes 3–4 hold a 16-bit interval in host byte order.
			byte[] ReadData = new byte[8];
			try
			{
				int i = 0;
				do
				{
					Thread.Sleep(100);
					i++;
				} while ((Port.BytesToRead != 8) && (i < 10));
				Port.Read(ReadData, 0, 8);

				byte[] ResData = new byte[6];
				Array.ConstrainedCopy(ReadData, 0, ResData, 0, 6);
				byte[] SummaOutArray = GetCRC16(ResData);
				if ((SummaOutArray[0] != ReadData[7]) || (SummaOutArray[1] != ReadData[6])) return new BackupProp();

				Result.ComHour = Convert.ToInt32(ReadData[2]);
				byte[] RowForConvert = new byte[2];
				Array.ConstrainedCopy(ReadData, 3, RowForConvert, 0, 2);
				Result.BackupInterval = BitConverter.ToInt16(RowForConvert, 0);
			}
			catch
			{
				return new BackupProp();
			}
			return Result;
		}
		private PVN GetPVN()
		{
			SystemStatus = "Чтение нарастающих объёмов";
			PVN Coef = new PVN();

			byte[] RequestPVN = new byte[] { 0x01, 0x07, 0x03, 0x1E, 0x12 }; // Текущие данные Vnokie, Vbokie, P, T, Q...
			Port.Write(RequestPVN, 0, 5);
			// The 30-byte reply has its CRC over bytes 0–27. The counters are 32-bit unsigned
			// values at offsets 2, 10 and 18. A code at byte 26 outside the five handled below
			// leaves PIM at 0.
			byte[] ReadData = new byte[30];
			try
			{
				int i = 0;
				do
				{
					Thread.Sleep(100);
					i++;
				} while ((Port.BytesToRead != 30) && (i < 10));
				Port.Read(ReadData, 0, 30);

				byte[] ResPVN = new byte[28];
				Array.ConstrainedCopy(ReadData, 0, ResPVN, 0, 28);
				byte[] SummaOutArray = GetCRC16(ResPVN);
				if ((SummaOutArray[0] != ReadData[29]) || (SummaOutArray[1] != ReadData[28])) return new PVN();

				byte[] RowForConvert = new byte[4];
				Array.ConstrainedCopy(ReadData, 2, RowForConvert, 0, 4);
				Coef.IVC = BitConverter.ToUInt32(RowForConvert, 0);

				Array.ConstrainedCopy(ReadData, 10, RowForConvert, 0, 4);
				Coef.IVB = BitConverter.ToUInt32(RowForConvert, 0);

				Array.ConstrainedCopy(ReadData, 18, RowForConvert, 0, 4);
				Coef.CVC = BitConverter.ToUInt32(RowForConvert, 0);

				//PIM Множитель
				if (ReadData[26] == 0x00) //X, 1
					Coef.PIM = 1;
				else if (ReadData[26] == 0x01) // E, 10
					Coef.PIM = 10;
				else if (ReadData[26] == 0x02) // H, 100
					Coef.PIM = 100;
				else if (ReadData[26] == 0xFF) // B, 0.1
					Coef.PIM = 0.1;
				else if (ReadData[26] == 0xFE) // C, 0.01
					Coef.PIM = 0.01;
			}
			catch
			{
				return new PVN();
			}
			SystemStatus = "Нарастающие объёмы считаны";
			return Coef;
		}
		/// <summary>
		/// Reads archive blocks until the records go older than two days before DateFrom, the
		/// device stops sending, or blocks keep failing. The result is ordered oldest first, or
		/// null on an exception.
		/// </summary>
		private JCPR[] GetJcprChas(DateTime DateFrom, DateTime DateTo)
		{
			List<JCPR> ResultList = new List<JCPR>();
			byte[] ArchiveRequest = new byte[] { 0x01, 0x13, 0x03, 0x1E, 0x6A }; // Чтение архива
			Port.Write(ArchiveRequest, 0, 5);
			byte[] ReadData = new byte[245];
			byte[] NakAck = new byte[1];
			byte[] OneRow = new byte[12];
			byte[] Result = new byte[243];
			byte[] ResData = new byte[2];
			try
			{
				int i = 0;
				int Bad = 0;
				for (; ; )
				{
					i = 0;
					// Waits up to 50 polls of 100 ms (about five seconds) for a 245-byte block; a
					// timeout ends the transfer and keeps the records collected so far.
					do
					{
						Thread.Sleep(100);
						i++;
					} while ((Port.BytesToRead < 245) && (i < 50));
					if (i >= 50) break;

					Port.Read(ReadData, 0, 245);

					Result = new byte[243];
					Array.ConstrainedCopy(ReadData, 0, Result, 0, 243);
					ResData = GetCRC16(Result);
					// The CRC covers bytes 0–242 and is compared with byte 243 (low) and byte 244
					// (high). A failed block is answered with byte 21 and a good block with byte
					// 6.
					if ((ResData[0] != ReadData[244]) || (ResData[1] != ReadData[243]))
					{
						NakAck[0] = 21;
						Bad++;
					}
					else
					{
						NakAck[0] = 6;
						Bad = 0;
						// Each good block holds 20 records of 12 bytes starting at offset 2,
						// newest first. Reading stops at the first record older than the cutoff,
						// without answering the block. A record that failed to decode keeps the
						// default date, so it also stops the read.
						for (int j = 0; j < 20; j++)
						{
							Array.ConstrainedCopy(ReadData, j * 12 + 2, OneRow, 0, 12);
							JCPR Row = DecodeJCPR(OneRow);
							if (Row.Date < DateFrom.AddDays(-2))
							{
								ResultList.Reverse();
								return ResultList.ToArray();
							}
							ResultList.Add(Row);
						}
					}
					// More than five bad blocks in a row end the transfer.
					if (Bad > 5) break;
					Port.Write(NakAck, 0, 1);
				}
			}
			catch
			{
				return null;
			}
			ResultList.Reverse();
			return ResultList.ToArray();
		}
		/// <summary>
		/// Each byte is turned into bits and its two nibbles are swapped, then the bytes are joined
		/// in reverse order. For ConsoB, bytes 0x21 and 0x43 give nibbles 3, 4, 1, 2, which is
		/// 0x3412. Some bytes are split between two fields.
		/// </summary>
		private JCPR DecodeJCPR(byte[] InByte) //Декодирует одну запись архива размером 12 байт
		{
			JCPR Result = new JCPR();
			if (InByte.Length == 12) // Размер массива должен быть равен 12 байт.
			{
				try
				{
					String Bit_Stroka = "";
					String Bit_Stroka2 = "";
					String Bit_Stroka3 = "";
					String StrDec = "";
					int Year = 1;
					int Month = 1;
					int Day = 1;
					int MinSec = 0;

					//B
					Bit_Stroka = Convert.ToString(InByte[0], 2).PadLeft(8, '0');
					Bit_Stroka2 = Convert.ToString(InByte[1], 2).PadLeft(8, '0');
					StrDec = Bit_Stroka2.Substring(4, 4) + Bit_Stroka2.Substring(0, 4) + Bit_Stroka.Substring(4, 4) + Bit_Stroka.Substring(0, 4);
					Result.ConsoB = Convert.ToInt32(StrDec, 2);

					//C
					Bit_Stroka = Convert.ToString(InByte[2], 2).PadLeft(8, '0');
					Bit_Stroka2 = Convert.ToString(InByte[3], 2).PadLeft(8, '0');
					Bit_Stroka3 = Convert.ToString(InByte[4], 2).PadLeft(8, '0');
					StrDec = Bit_Stroka3.Substring(4, 4) + Bit_Stroka3.Substring(0, 4) + Bit_Stroka2.Substring(4, 4) + Bit_Stroka2.Substring(0, 4) + Bit_Stroka.Substring(4, 4) + Bit_Stroka.Substring(0, 4);
					Result.ConsoC = Convert.ToInt32(StrDec, 2);

					//T
					Bit_Stroka = Convert.ToString(InByte[5], 2).PadLeft(8, '0');
					Bit_Stroka2 = Convert.ToString(InByte[6], 2).PadLeft(8, '0');
					StrDec = Bit_Stroka2.Substring(0, 4) + Bit_Stroka.Substring(4, 4) + Bit_Stroka.Substring(0, 4);
					// The 12-bit temperature is in tenths of a kelvin: a raw value of 2931 gives
					// 293.1 − 273.15 = 19.95.
					Result.T = Convert.ToUInt32(StrDec, 2) * 0.1 - 273.15;

					//P
					Bit_Stroka = Convert.ToString(InByte[6], 2).PadLeft(8, '0');
					Bit_Stroka2 = Convert.ToString(InByte[7], 2).PadLeft(8, '0');
					Bit_Stroka3 = Convert.ToString(InByte[8], 2).PadLeft(8, '0');
					// Pressure takes the high nibble of byte 6 (the low nibble went to
					// temperature) and is in hundredths, so 1234 gives 12.34.
					StrDec = Bit_Stroka3.Substring(0, 4) + Bit_Stroka2.Substring(4, 4) + Bit_Stroka2.Substring(0, 4) + Bit_Stroka.Substring(4, 4);
					Result.P = Convert.ToUInt32(StrDec, 2) * 0.01;

					//Data
					Bit_Stroka = Convert.ToString(InByte[8], 2).PadLeft(8, '0');
					Bit_Stroka2 = Convert.ToString(InByte[9], 2).PadLeft(8, '0');
					Bit_Stroka3 = Convert.ToString(InByte[10], 2).PadLeft(8, '0');
					// The 20-bit value is read as decimal digits YYMMDD after padding to six
					// places, with 2000 added to the year.
					StrDec = Bit_Stroka3.Substring(4, 4) + Bit_Stroka3.Substring(0, 4) + Bit_Stroka2.Substring(4, 4) + Bit_Stroka2.Substring(0, 4) + Bit_Stroka.Substring(4, 4);
					int DataInt = Convert.ToInt32(StrDec, 2);
					StrDec = DataInt.ToString().PadLeft(6, '0');
					Year = Convert.ToInt32((StrDec.Substring(0, 2)), 10) + 2000;
					Month = Convert.ToInt32((StrDec.Substring(2, 2)), 10);
					Day = Convert.ToInt32((StrDec.Substring(4, 2)), 10);

					//Time
					Bit_Stroka = Convert.ToString(InByte[11], 2).PadLeft(8, '0');
					// Byte 11 is nibble-swapped, then divided by 4 for the hour, with the
					// remainder as minute: 0x82 becomes 0x28 = 40, giving hour 10 and minute 0.
					StrDec = Bit_Stroka.Substring(4, 4) + Bit_Stroka.Substring(0, 4);
					MinSec = Convert.ToInt32(StrDec, 2);

					//Result for this row
					Result.Date = new DateTime(Year, Month, Day, MinSec / 4, (MinSec % 4), 0);
					SystemStatus = "Текущая позиция: " + Result.Date.ToString("dd.MM.yyyy HH:mm:ss");
				}
				catch
				{
				}
			}
			return Result;
		}


		/// <summary>
		/// Reads exactly five good blocks of 40 six-byte entries (200 events). It returns null on a
		/// timeout, more than five bad blocks in a row, or an exception.
		/// </summary>
		private JEVT[] GetJEVT()
		{
			SystemStatus = "Чтение архива аварийных ситуаций";
			List<JEVT> ResultList = new List<JEVT>();
			byte[] ArchiveRequest = new byte[] { 0x01, 0x15, 0x03, 0x1E, 0x7E }; // Чтение архива
			Port.Write(ArchiveRequest, 0, 5);
			byte[] ReadData = new byte[245];
			byte[] NakAck = new byte[1];
			byte[] OneRow = new byte[6];
			byte[] Result = new byte[243];
			byte[] ResData = new byte[2];
			try
			{
				int i = 0;
				int Bad = 0;
				int Ready = 0;
				for (; ; )
				{
					i = 0;
					do
					{
						Thread.Sleep(100);
						i++;
					} while ((Port.BytesToRead < 245) && (i < 50));
					if (i >= 50) return null;

					Port.Read(ReadData, 0, 245);

					Result = new byte[243];
					Array.ConstrainedCopy(ReadData, 0, Result, 0, 243);
					ResData = GetCRC16(Result);
					if ((ResData[0] != ReadData[244]) || (ResData[1] != ReadData[243]))
					{
						NakAck[0] = 21;
						Bad++;
					}
					else
					{
						// Entries start at offset 2, each six bytes long. GetState walks the array
						// in reverse and stops at the first event after its window, so it relies
						// on entries arriving newest first.
						for (int j = 0; j < 40; j++)
						{
							Array.ConstrainedCopy(ReadData, j * 6 + 2, OneRow, 0, 6);
							ResultList.Add(DecodeJEVT(OneRow));
						}
						// After the fifth good block the loop breaks before writing, so the
						// acknowledge after the loop answers that block.
						Ready++;
						if (Ready < 5)
						{
							NakAck[0] = 6;
							Bad = 0;
						}
						else break;
					}
					if (Bad > 5) return null;
					Port.Write(NakAck, 0, 1);
				}
			}
			catch
			{
				return null;
			}
			NakAck[0] = 6;
			Port.Write(NakAck, 0, 1);
			SystemStatus = "Архив аварийных ситуаций успешно считан";
			return ResultList.ToArray();
		}
		/// <summary>
		/// The date is five nibbles (YYMMDD), ending with the high nibble of byte 2. The time is
		/// five nibbles (HHMMSS), starting from the low nibble of byte 2. The code is byte 5 with
		/// its nibbles swapped.
		/// </summary>
		private JEVT DecodeJEVT(byte[] InByte)
		{
			JEVT Result = new JEVT();

			string Bit_Stroka = "";
			string Bit_Stroka2 = "";
			string Bit_Stroka3 = "";
			string StrDec = "";
			int Year = 1;
			int Month = 1;
			int Day = 1;
			int Hour = 0;
			int Minute = 0;
			int Second = 0;

			try
			{
				//Date
				Bit_Stroka = Convert.ToString(InByte[0], 2).PadLeft(8, '0');
				Bit_Stroka2 = Convert.ToString(InByte[1], 2).PadLeft(8, '0');
				Bit_Stroka3 = Convert.ToString(InByte[2], 2).PadLeft(8, '0');
				StrDec = Bit_Stroka3.Substring(0, 4) + Bit_Stroka2.Substring(4, 4) + Bit_Stroka2.Substring(0, 4) + Bit_Stroka.Substring(4, 4) + Bit_Stroka.Substring(0, 4);
				int DataInt = Convert.ToInt32(StrDec, 2);
				StrDec = DataInt.ToString().PadLeft(6, '0');
				Year = Convert.ToInt32((StrDec.Substring(0, 2)), 10) + 2000;
				Month = Convert.ToInt32((StrDec.Substring(2, 2)), 10);
				Day = Convert.ToInt32((StrDec.Substring(4, 2)), 10);

				//Time
				Bit_Stroka = Convert.ToString(InByte[2], 2).PadLeft(8, '0');
				Bit_Stroka2 = Convert.ToString(InByte[3], 2).PadLeft(8, '0');
				Bit_Stroka3 = Convert.ToString(InByte[4], 2).PadLeft(8, '0');
				StrDec = Bit_Stroka3.Substring(4, 4) + Bit_Stroka3.Substring(0, 4) + Bit_Stroka2.Substring(4, 4) + Bit_Stroka2.Substring(0, 4) + Bit_Stroka.Substring(4, 4);
				int TimeInt = Convert.ToInt32(StrDec, 2);
				StrDec = TimeInt.ToString().PadLeft(6, '0');
				Hour = Convert.ToInt32((StrDec.Substring(0, 2)), 10);
				Minute = Convert.ToInt32((StrDec.Substring(2, 2)), 10);
				Second = Convert.ToInt32((StrDec.Substring(4, 2)), 10);

				Result.Date = new DateTime(Year, Month, Day, Hour, Minute, Second);

				//Code
				Bit_Stroka = Convert.ToString(InByte[5], 2).PadLeft(8, '0');
				StrDec = Bit_Stroka.Substring(4, 4) + Bit_Stroka.Substring(0, 4);
				Result.Code = Convert.ToInt32(StrDec, 2);
			}
			catch
			{
				// The default entry has Code 0, which GetState ignores.
				return new JEVT();
			}

			return Result;
		}

		/// <summary>
		/// Builds one available hourly row per archive record; its alarm bits come from events in
		/// the hour ending at the record time.
		/// </summary>
		private List<MainData> FillChasData(JEVT[] Avaries, JCPR[] Rows, PVN P)
		{
			if (Rows == null || Avaries == null) return null;

			List<MainData> ChasData = new List<MainData>();
			MainData Iter = new MainData();

			foreach (JCPR Row in Rows)
			{
				Iter.Available = 1;
				Iter.Date = Row.Date;
				Iter.P = Row.P;
				Iter.T = Row.T;

				// The multiplier applies only below 1: with 0.1 a count of 123 gives 12.3, with 10
				// or 100 the count is used as is, and with PIM 0 the volumes become 0.
				double PIM = 1;
				if (P.PIM < 1) PIM = P.PIM;
				Iter.Vc = Row.ConsoC * PIM;
				Iter.Vc_narast = 0;

				Iter.Vp = Row.ConsoB * PIM;
				Iter.Vp_narast = 0;

				Iter.Avariya = 0;
				AvariaState Avaria = GetState(Avaries, Iter.Date.AddHours(-1), Iter.Date);
				if (Avaria.IsAlarmT) Iter.Avariya = Iter.Avariya | 0x10;
				if (Avaria.IsAlarmP) Iter.Avariya = Iter.Avariya | 0x08;
				if (Avaria.IsAlarmQ) Iter.Avariya = Iter.Avariya | 0x04;
				if (Avaria.IsAlarmAh) Iter.Avariya = Iter.Avariya | 0x01;
				ChasData.Add(Iter);
			}
			return ChasData;
		}
		/// <summary>
		/// The first pass replays every event up to DateTo, raising and clearing flags, to find the
		/// state at the end of the window. The second pass sets again any flag raised inside the
		/// window, so an alarm raised at 10:20 and cleared at 10:40 still marks the 10:00–11:00
		/// hour.
		/// </summary>
		private AvariaState GetState(JEVT[] Avaries, DateTime DateFrom, DateTime DateTo)
		{
			AvariaState Result = new AvariaState();
			Result.IsAlarmT = Result.IsAlarmQ = Result.IsAlarmP = Result.IsAlarmAh = false;

			// Безусловный (в начале архива) перебор
			foreach (JEVT Event in Avaries.Reverse<JEVT>())
			{
				if (Event.Date > DateTo) break;

				if (Event.Code == 0x01) Result.IsAlarmT = true;
				else if (Event.Code == 0x02) Result.IsAlarmP = true;
				else if (Event.Code == 0x03) Result.IsAlarmQ = true;
				else if (Event.Code == 0x04) Result.IsAlarmAh = true;
				else if (Event.Code == 31) Result.IsAlarmT = false;
				else if (Event.Code == 32) Result.IsAlarmP = false;
				else if (Event.Code == 33) Result.IsAlarmQ = false;
				else if (Event.Code == 34) Result.IsAlarmAh = false;
			}

			// Перебор в периоде
			foreach (JEVT Event in Avaries.Reverse<JEVT>())
			{
				if (Event.Date > DateFrom && Event.Date <= DateTo)
				{
					if (Event.Code == 0x01) Result.IsAlarmT = true;
					else if (Event.Code == 0x02) Result.IsAlarmP = true;
					else if (Event.Code == 0x03) Result.IsAlarmQ = true;
					else if (Event.Code == 0x04) Result.IsAlarmAh = true;
				}
			}

			return Result;
		}
	}
}
