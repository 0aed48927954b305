/*
 * Talks to a corrector over a serial port. OpenSession wakes the device, runs a text handshake
 * whose reply selects new port settings, and sends a PASS frame. After that, each read sends a
 * binary request ending in a GetCRC16 checksum and checks the reply the same way. Archives arrive
 * as a chain of frames that ReadFrame collects; they are decoded into MainData records scaled by
 * the Pulse factor, which GetChangableCurrentData stores. CloseSession restores the port settings
 * saved by the constructor. The status text is static, so all instances share it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO.Ports;


namespace Velvarex
{
  public class Corus : ICorrector
  {
    private SerialPort Port;
    /// <summary>
    /// Scale factor taken from the current-data reply. The archive reads set it to zero first, so
    /// zero afterwards means that reply was not decoded.
    /// </summary>
    private double Pulse = 0;
    /// <summary>
    /// The port's own settings, captured in the constructor and put back when a session closes or
    /// the PASS step fails. These initial values are always overwritten.
    /// </summary>
    int OldPortDataBits = 0;
    Parity OldPortParity = Parity.Even;
    int OldPortBaundrate = 0;
    StopBits OldPortStopbits = StopBits.None;
    /// <summary>
    /// Static, so every Corus instance writes and reports the same text. The constructor resets it.
    /// </summary>
    private static string SystemStatus = "Ожидание";

    public Corus(SerialPort SerialPort)
    {
      Port = SerialPort;
      OldPortBaundrate = Port.BaudRate;
      OldPortDataBits = Port.DataBits;
      OldPortParity = Port.Parity;
      OldPortStopbits = Port.StopBits;
      SystemStatus = "Ожидание";
    }

    public bool OpenSession()
    {
      try
      {
        if(!Port.IsOpen)
        {  
            Port.Open();
        }
      }
      catch
      {
        // If the port cannot be opened, the method returns false without touching the port
        // further. Every later failure closes the port before returning.
        return false;
      }
      
      Port.DiscardOutBuffer();  
      // These timeouts limit every later ReadLine, ReadByte and Read in this class to 3 s.
      Port.ReadTimeout = 3000;
      Port.WriteTimeout = 2000;
      Port.RtsEnable = true;
      Port.DtrEnable = true;

      SystemStatus = "Пробуждение корректора.";
  

      //запрос на установку связи. Вся эта грохотня для пробуждения корректора.
      for(int i = 0; i < 100; i++)
      {
        // A zero byte is sent 100 times, 10 ms apart, and anything received is read and dropped,
        // so waking takes at least a second.
        byte[] WakeCommand = new byte[1] { 0 };
        try
        {
          Port.Write(WakeCommand, 0, 1);
          System.Threading.Thread.Sleep(10);
          Port.ReadExisting();
        }
        catch
        {
          Port.Close();
          SystemStatus = "Ошибка. Возможно головка не подключена.";
          return false;
        }
      }
      // After a second of quiet, whatever has arrived is read and thrown away. Only a port
      // exception counts as a failure here.
      System.Threading.Thread.Sleep(1000);

      //ответ
      string Response;

      try
      {
        Response = Port.ReadExisting();
      }
      catch
      {
        Port.Close();
        SystemStatus = "Ошибка. Корректор не отвечает.";
        return false;
      }
      System.Threading.Thread.Sleep(1000);
      // The input buffer is cleared so that the handshake reply is read from its start.
      Port.DiscardInBuffer();

      //запрос на установку связи с корректором
      Port.Write("/");
      // The request is sent one character at a time with 30 ms gaps, and 500 ms are then allowed
      // for the reply.
      System.Threading.Thread.Sleep(30);
      Port.Write("?");
      System.Threading.Thread.Sleep(30);
      Port.Write("!");
      System.Threading.Thread.Sleep(30);
      Port.Write("\r");
      System.Threading.Thread.Sleep(30);
      Port.Write("\n");
      System.Threading.Thread.Sleep(500);

      //читаем разделитель строки из ответа. В зависимости от версии корректора разделитель может быть CRLF или CR
      string InBufferStr = "";
      try
      {
        // If the CR LF read times out, the request is sent again and read with CR as the
        // terminator. A second timeout fails the session.
        Port.NewLine = "\r\n";
        InBufferStr = Port.ReadLine();
      }
      catch
      {
        Port.NewLine = "\r";
        Port.Write("/");
        System.Threading.Thread.Sleep(30);
        Port.Write("?");
        System.Threading.Thread.Sleep(30);
        Port.Write("!");
        System.Threading.Thread.Sleep(30);
        Port.Write("\r");
        System.Threading.Thread.Sleep(30);
        Port.Write("\n");
        System.Threading.Thread.Sleep(500);
        try
        {
          InBufferStr = Port.ReadLine();
        }
        catch
        {
          Port.Close();
          SystemStatus = "Ошибка. Корректор не отвечает.";
          return false;
        }
      }
      // The reply must hold MINICOR starting at index 5. That also means index 4 exists, and the
      // character there picks the new port settings.
      if(InBufferStr.Contains("MINICOR") == false)
      {
        Port.Close();
        SystemStatus = "Ошибка. Корректор не отвечает.";
        return false;
      }

      // IndexOf gives the first occurrence, so a reply with MINICOR at an earlier index is
      // rejected even if it also appears at 5.
      if(InBufferStr.IndexOf("MINICOR") != 5)
      {
        Port.Close();
        SystemStatus = "Ошибка. Корректор не отвечает.";
        return false;
      }

      // сообщаем корректору, что мы умеем обмениваться с ним в быстром режиме
      char[] TempArray = new char[6] {(char)(0x6), '0',InBufferStr[4], '7', (char)(0xD), (char)(0xA)}; 
      // Echoes the index-4 character between fixed bytes, then waits 100 ms before the port is
      // changed.
      Port.Write(TempArray, 0, 6);
      System.Threading.Thread.Sleep(100);

        //а теперь настраиваем COM порт согласно правилам. Обратите внимание, что для различных скоротей передачи параметры порта различны
        switch(InBufferStr[4])
        {
          // Codes '0' to '7' step through 1200, 2400, 4800 and 9600 baud in pairs: even digits get
          // 7 data bits with even parity, odd digits get 8 bits with no parity. Codes '@' to 'G'
          // use the same speeds, with 8 bits and even parity on '@', 'B', 'D' and 'F', and 7 bits
          // with no parity on 'A', 'C', 'E' and 'G'. Any other character leaves the port
          // unchanged. For example, '5' gives 4800 baud, 8 data bits, no parity and one stop bit.
          case '0':
          {
            Port.BaudRate = 1200;
            Port.DataBits = 7;
            Port.Parity = Parity.Even;
            Port.StopBits = StopBits.One;
            break;
          }
          case '1':
          {
            Port.BaudRate = 1200;
            Port.DataBits = 8;
            Port.Parity = Parity.None;
            Port.StopBits = StopBits.One;
            break;
          }
          case '2':
          {
            Port.BaudRate = 2400;
            Port.DataBits = 7;
            Port.Parity = Parity.Even;
            Port.StopBits = StopBits.One;
            break;
          }
          case '3':
          {
            Port.BaudRate = 2400;
            Port.DataBits = 8;
            Port.Parity = Parity.None;
            Port.StopBits = StopBits.One;
            break;
          }
          case '4':
          {
            Port.BaudRate = 4800;
            Port.DataBits = 7;
            Port.Parity = Parity.Even;
            Port.StopBits = StopBits.One;
            break;
          }
          case '5':
          {
            Port.BaudRate = 4800;
            Port.DataBits = 8;
            Port.Parity = Parity.None;
            Port.StopBits = StopBits.One;
            break;
          }
          case '6':
          {
            Port.BaudRate = 9600;
            Port.DataBits = 7;
            Port.Parity = Parity.Even;
            Port.StopBits = StopBits.One;
            break;
          }
          case '7':
          {
            Port.BaudRate = 9600;
            Port.DataBits = 8;
            Port.Parity = Parity.None;
            Port.StopBits = StopBits.One;
            break;
          }
          case '@':
          {
            Port.BaudRate = 1200;
            Port.DataBits = 8;
            Port.Parity = Parity.Even;
            Port.StopBits = StopBits.One;
            break;
          }
          case 'A':
          {
            Port.BaudRate = 1200;
            Port.DataBits = 7;
            Port.Parity = Parity.None;
            Port.StopBits = StopBits.One;
            break;
          }
          case 'B':
          {
            Port.BaudRate = 2400;
            Port.DataBits = 8;
            Port.Parity = Parity.Even;
            Port.StopBits = StopBits.One;
            break;
          }
          case 'C':
          {
            Port.BaudRate = 2400;
            Port.DataBits = 7;
            Port.Parity = Parity.None;
            Port.StopBits = StopBits.One;
            break;
          }
          case 'D':
          {
            Port.BaudRate = 4800;
            Port.DataBits = 8;
            Port.Parity = Parity.Even;
            Port.StopBits = StopBits.One;
            break;
          }
          case 'E':
          {
            Port.BaudRate = 4800;
            Port.DataBits = 7;
            Port.Parity = Parity.None;
            Port.StopBits = StopBits.One;
            break;
          }
          case 'F':
          {
            Port.BaudRate = 9600;
            Port.DataBits = 8;
            Port.Parity = Parity.Even;
            Port.StopBits = StopBits.One;
            break;
          }
          case 'G':
          {
            Port.BaudRate = 9600;
            Port.DataBits = 7;
            Port.Parity = Parity.None;
            Port.StopBits = StopBits.One;
            break;
          }
        }
        // Waits a second after the switch before sending the PASS frame.
        System.Threading.Thread.Sleep(1000); 

        byte[] ParameterStr = new byte[4];
        // The frame is the four ASCII letters of PASS, then their checksum low byte first, then CR
        // LF. ParameterStr holds the same four letters, so it can be checksummed alone.
        byte[] Command = new byte[8] {(byte)'P', (byte)'A',(byte)'S',(byte)'S',0,0,(byte)(0xD), (byte)(0xA)};
              
        ParameterStr[0]=(byte)'P';
        ParameterStr[1]=(byte)'A';
        ParameterStr[2]=(byte)'S';
        ParameterStr[3]=(byte)'S';
        byte[] CRCArray = GetCRC16(ParameterStr);
        Command[4]=CRCArray[1];
        Command[5]=CRCArray[0];
        Port.Write(Command, 0, 8);
        // The reply is read up to byte 6. ReadLine returns once that byte arrives, or throws after
        // the 3 s read timeout.
        Port.NewLine = ((char)0x6).ToString();
        try
        {
          Port.ReadLine();
        }
        catch
        {
          // Only this failure restores the saved port settings, because it is the only one that
          // happens after they were changed.
          Port.Close();
          Port.BaudRate = OldPortBaundrate;
          Port.DataBits = OldPortDataBits;
          Port.Parity = OldPortParity;
          Port.StopBits = OldPortStopbits;
          return false;
        }
      //СВЯЗЬ ОТКРЫТА. ВСЕ ГУТ
      return true;
    }


    /// <summary>
    /// Sends a fixed six-byte frame and closes the port only when it is open, then restores the
    /// saved settings. It returns true in every case, including when the port was already closed.
    /// </summary>
    public bool CloseSession()
    {
      SystemStatus = "Закрытие сессии корректора.";
      if(Port.IsOpen == true)
      {
        byte[] Command;
        Command = new byte[] {0x01,0x42,0x00,0x03,0x21,0x91};
        Port.Write(Command, 0, 6);
        Port.Close();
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

    public DateTime GetCorrectorTime()
    {

      // The request is these five bytes plus the checksum, low byte then high, so seven bytes in
      // all.
      byte[] TempArray = new byte[] { 1, 0xBF, 0x01, 0x6A, 0x03 };
      byte[] CRC = GetCRC16(TempArray);
      List<byte> Command = TempArray.ToList();
      Command.Add(CRC[1]);
      Command.Add(CRC[0]);

      SystemStatus = "Чтение системного времени корректора.";
      Port.Write(Command.ToArray(),0,7);
      byte[] Response = new byte[9];
      List<byte> TempData;
      try
      {
        int counter = 0;
        do
        {
          System.Threading.Thread.Sleep(100);
          counter++;
        }
        while(Port.BytesToRead != 9 & counter < 10);

        Port.Read(Response, 0, 9);


        byte[] TempArray1 = new byte[7];
        Array.ConstrainedCopy(Response, 0, TempArray1, 0, 7);
        byte[] CRC1 = GetCRC16(TempArray1); 
        // The first seven bytes are checksummed, and the two after them hold the sum low then
        // high. A mismatch or a port exception returns new DateTime(), which is DateTime.MinValue,
        // and leaves the status text unchanged.
        if(CRC1[0] != Response[8] | CRC1[1] != Response[7])
        {
          return new DateTime();
        }

        // Bytes 2 to 5 hold the time in the packed four-byte form that ConvertDate reads.
        TempData = TempArray1.ToList().GetRange(2, 4);
      }
      catch
      {
        return new DateTime();
      }

      DateTime CorrectorTime = ConvertDate(TempData);
      SystemStatus = "Системное время корректора: " + CorrectorTime.ToString("dd.MM.yyyy HH:mm:ss");
      return CorrectorTime;
    }

    public CorrectorProperties GetGeneralCurrentData()
    {
      SystemStatus = "Чтение серийного номера и версии ПО корректора";
      byte[] TempArray = new byte[] { 1, 0xBF, 0x02, 0x50, 0x00, 0x03};
      byte[] CRC = GetCRC16(TempArray);
      List<byte> Command = TempArray.ToList();
      Command.Add(CRC[1]);
      Command.Add(CRC[0]);
      Port.Write(Command.ToArray(),0,8);
      byte[] Response = new byte[33];
      CorrectorProperties CorProp = new CorrectorProperties();
      // A failure returns a fresh CorrectorProperties, not this one whose strings were set to
      // empty.
      CorProp.SoftVersion = CorProp.SerialNumber = "";
      try
      {
        int counter = 0;
        do
        {
          System.Threading.Thread.Sleep(100);
          counter++;
        }
        while(Port.BytesToRead != 33 & counter < 10);

        Port.Read(Response, 0, 33);
      
        byte[] TempArray1 = new byte[31];
        Array.ConstrainedCopy(Response, 0, TempArray1, 0, 31);
        byte[] CRC1 = GetCRC16(TempArray1); 
        if(CRC1[0] != Response[32] | CRC1[1] != Response[31])
        {
          return new CorrectorProperties();
        }

        // In the 33-byte reply, bytes 2 to 21 hold the serial number and bytes 22 to 29 the
        // software version, both ASCII with the NUL padding removed.
        List<byte> TempData1 = TempArray1.ToList().GetRange(2, 20);
        CorProp.SerialNumber = Encoding.ASCII.GetString(TempData1.ToArray()).Replace("\0", "");
        List<byte> TempData = TempArray1.ToList().GetRange(22, 8);
        CorProp.SoftVersion = Encoding.ASCII.GetString(TempData.ToArray()).Replace("\0", "");
      }
      catch
      {
        return new CorrectorProperties();
      }

      SystemStatus = "Номер версии и серийный номер успешно считаны.";
      return CorProp;
    }

     public CorrectorChangableData GetChangableCurrentData()
    {
      SystemStatus = "Чтение текущих параметров.";
      CorrectorChangableData CorrData = new CorrectorChangableData();
      byte[] Command = new byte[] { 1, 0xBF, 0x07,0x01,0x94,0x95,0x98,0x99,0x9E,0x9F, 0x03};
      byte[] CRC = GetCRC16(Command);
      List<byte> TempCommand = Command.ToList();
      TempCommand.Add(CRC[1]);
      TempCommand.Add(CRC[0]);
      // Thirteen bytes: the eleven-byte request plus its checksum, low byte then high.
      Port.Write(TempCommand.ToArray(),0,13);
      // The reply is 41 bytes: a 39-byte body, with its checksum at index 39 (low byte) and index
      // 40 (high byte).
      byte[] Response = new byte[41];
      try
      {
        int counter = 0;
        do
        {
          System.Threading.Thread.Sleep(100);
          counter++;
        }
        while(Port.BytesToRead != 41 & counter < 10);
        // Unlike the other reads, this one returns an empty result without reading whenever the
        // poll loop reached its tenth pass.
        if(counter >= 10)
        {
          return new CorrectorChangableData();
        }

        Port.Read(Response, 0, 41);
        byte[] TempArray1 = new byte[39];
        Array.ConstrainedCopy(Response, 0, TempArray1, 0, 39);
        byte[] CRC1 = GetCRC16(TempArray1); 
        if(CRC1[0] != Response[40] | CRC1[1] != Response[39])
        {
          return new CorrectorChangableData();
        }

        // Bytes 2 to 5 give Pulse. It goes into the field, not the result, and only after the
        // checksum has passed, so any earlier failure leaves Pulse as the caller set it.
        List<byte> TempData = TempArray1.ToList().GetRange(2, 4);
        Pulse = BitConverter.ToSingle(TempData.ToArray(), 0);

                
        //читаем весь целый объем
        List<byte> TempData1 = TempArray1.ToList().GetRange(6, 8);
        // Each total is a whole part followed by a fractional part, two Int32 values read with
        // BitConverter. For example, 1234 and 50000000 give 1234 + 50000000 / 100000000 = 1234.5.
        CorrData.Vp_narast = BitConverter.ToInt32(TempData1.GetRange(0, 4).ToArray(),0);
        CorrData.Vp_narast = CorrData.Vp_narast + BitConverter.ToInt32(TempData1.GetRange(4,4).ToArray(), 0) / 100000000.0;

        //читаем весь теплооручённый объем
        List<byte> TempData2 = TempArray1.ToList().GetRange(14, 8);
        CorrData.Vc_narast = BitConverter.ToInt32(TempData2.GetRange(0, 4).ToArray(),0);
        CorrData.Vc_narast = CorrData.Vc_narast + BitConverter.ToInt32(TempData2.GetRange(4,4).ToArray(), 0) / 100000000.0;

        //читаем мгновенный расход
        List<byte> TempData3 = TempArray1.ToList().GetRange(22, 4);
        CorrData.Qp = BitConverter.ToSingle(TempData3.ToArray(), 0);

        //читаем мгновенную тепловую мощность
        List<byte> TempData4 = TempArray1.ToList().GetRange(26, 4);
        CorrData.Qc = BitConverter.ToSingle(TempData4.ToArray(), 0);

        // A NaN here is replaced by 0. The other float fields are kept as received.
        if(double.IsNaN(CorrData.Qc)) CorrData.Qc = 0;

        //читаем температуру
        List<byte> TempData5 = TempArray1.ToList().GetRange(30, 4);
        CorrData.T = BitConverter.ToSingle(TempData5.ToArray(), 0);

        //читаем давление
        List<byte> TempData6 = TempArray1.ToList().GetRange(34, 4);
        CorrData.P = BitConverter.ToSingle(TempData6.ToArray(), 0);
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
      SystemStatus = "Чтение суточного архива";
      bool ArchiveSizeFlag = true;
      int ArchiveSize = 0;
      Pulse = 0;
      // Pulse is cleared and the current data read first. A zero Pulse afterwards means that read
      // failed, and the archive is never requested.
      GetChangableCurrentData();
      if(Pulse == 0)
      {
        SystemStatus = "Ошибка чтения суточного архива";
        return null;
      }
      // The request is eight fixed bytes, then DateTo and DateFrom in packed form, a closing byte
      // and the checksum, 19 bytes in all.
      List<byte> Command = new List<byte> { 0x01, 0xBE, 0x0D, 0x12, 0xF9, 0xFF, 0xFF, 0xFF };
      Command.AddRange(ConvertDate(DateTo));
      Command.AddRange(ConvertDate(DateFrom));
      Command.Add(0x03);
      // GetCRC16 returns the high byte first, so reversing it gives the same low-then-high order
      // that the other requests build by hand.
      Command.AddRange(GetCRC16(Command.ToArray()).Reverse());
      Port.Write(Command.ToArray(), 0, 19);

      List<byte> InBufferList = new List<byte>();
      List<byte> RawData = new List<byte>();
      int Timeout = 0;

      do
      {
        int BlockSize = 0;
        if(ReadFrame(ref InBufferList))
        {
          // The frame is copied so its header can be cut off, while the original keeps the bytes
          // that give the block number.
          List<byte> InBufferList1 = new List<byte>(InBufferList);
          if(ArchiveSizeFlag)
          {
            // Only the first frame has a 7-byte header, with a size field at bytes 5 and 6. That
            // field, divided by a fixed factor, is shown as the total in the status text. Later
            // frames have a 4-byte header.
            ArchiveSize = (int)(BitConverter.ToUInt16(InBufferList1.GetRange(5, 2).ToArray(), 0) / 4.421);
            InBufferList1.RemoveRange(0, 7);
            ArchiveSizeFlag = false;
          }
          else
          {
            InBufferList1.RemoveRange(0, 4);
          }
          // The last three bytes of every frame, which include the checksum, are dropped. RawData
          // therefore holds only record bytes, joined across frames.
          InBufferList1.RemoveRange(InBufferList1.Count - 3, 3);
          RawData.AddRange(InBufferList1);

          List<byte> TempBlockList = new List<byte>();
          // Bytes 2 and 3 form a 15-bit block number, low byte first, and the top bit of byte 3
          // marks the final frame. For example, 0x05 and 0x81 give block 1 × 256 + 5 = 261 and end
          // the read.
          TempBlockList.Add(InBufferList[2]);
          TempBlockList.Add((byte)(InBufferList[3] & 0x7F));
          BlockSize = BitConverter.ToUInt16(TempBlockList.ToArray(), 0);

          SystemStatus = "Чтение суточного архива. Позиция - " + BlockSize.ToString() + " из " + ArchiveSize.ToString();
          if(InBufferList[3] / 0x80 == 1)
          {
            break;
          }
          // After a good frame that is not the last, byte 6 is sent and the loop reads the next
          // frame.
          Port.Write(new byte[1] { 6 }, 0, 1);
          
        }
        else
        {
          // A bad frame adds to the count and byte 21 is sent before the next try. The count is
          // never reset, so five failures in all, not only five in a row, end the read.
          Timeout += 1;
          Port.Write(new byte[1] { 21 }, 0, 1);
        }
      }
      while(Timeout < 5);
      // Timeout reaches 5 only through failures. A final frame leaves the loop by break with a
      // lower count.
      if(Timeout >= 5)
      {
        SystemStatus = "Ошибка чтения суточного архива";
        return null;
      }
      SystemStatus = "Суточный архив успешно считан";
      // Records are decoded only after the whole chain has arrived, using the Pulse read at the
      // start of this call.
      return DecodeSutFrame(RawData, Pulse);
    }

    public List<MainData> GetChasData(DateTime DateFrom, DateTime DateTo)
    {
      SystemStatus = "Чтение часового архива";
      bool ArchiveSizeFlag = true;
      int ArchiveSize = 0;
      Pulse = 0;
      GetChangableCurrentData();
      if(Pulse == 0)
      {
        SystemStatus = "Ошибка чтения часового архива";
        return null;
      }
      // Same flow as the daily read. Only the request's fourth byte, the size divisor and the
      // record decoder differ.
      List<byte> Command = new List<byte> { 0x01, 0xBE, 0x0D, 0x11, 0xF9, 0xFF, 0xFF, 0xFF };
      Command.AddRange(ConvertDate(DateTo));
      Command.AddRange(ConvertDate(DateFrom));
      Command.Add(0x03);
      Command.AddRange(GetCRC16(Command.ToArray()).Reverse());
      Port.Write(Command.ToArray(), 0, 19);

      List<byte> InBufferList = new List<byte>();
      List<byte> RawData = new List<byte>();
      int Timeout = 0;

      do
      {
        int BlockSize = 0;
        if(ReadFrame(ref InBufferList))
        {
          List<byte> InBufferList1 = new List<byte>(InBufferList);
          if(ArchiveSizeFlag)
          {
            // The same first-frame handling as the daily archive, but with its own divisor for the
            // size shown in the status text.
            ArchiveSize = (int)(BitConverter.ToUInt16(InBufferList1.GetRange(5, 2).ToArray(), 0) / 4.846);
            InBufferList1.RemoveRange(0, 7);
            ArchiveSizeFlag = false;
          }
          else
          {
            InBufferList1.RemoveRange(0, 4);
          }
          InBufferList1.RemoveRange(InBufferList1.Count - 3, 3);
          RawData.AddRange(InBufferList1);

          List<byte> TempBlockList = new List<byte>();
          TempBlockList.Add(InBufferList[2]);
          TempBlockList.Add((byte)(InBufferList[3] & 0x7F));
          BlockSize = BitConverter.ToUInt16(TempBlockList.ToArray(), 0);

          SystemStatus = "Чтение часового архива. Позиция - " + BlockSize.ToString() + " из " + ArchiveSize.ToString();
          if(InBufferList[3] / 0x80 == 1)
          {
            break;
          }
          Port.Write(new byte[1] { 6 }, 0, 1);
          
        }
        else
        {
          Timeout +=1;
          Port.Write(new byte[1] { 21 }, 0, 1);
        }
      }
      while(Timeout < 5);
      if(Timeout >= 5)
      {
        SystemStatus = "Ошибка чтения часового архива";
        return null;
      }
      SystemStatus = "Часовой архив успешно считан";
      // Like the daily read, this one returns null on failure and a list that may be empty on
      // success.
      return DecodeChasFrame(RawData, Pulse);
    }

    /*функции для декодирования данных, принятых от корректора*/

    //расчет циклических контрольных сумм
    private byte[] GetCRC16(byte[] InArray)
    {
      // Starting from zero, each byte is XORed into the high byte and the value is shifted left
      // eight times. Whenever the top bit is set before a shift, 0x8005 is XORed in after it.
      ushort Resault = 0x0000;
      ushort Temp;
      ushort Temp1;

      foreach(byte Item in InArray)
      {
        Temp  = (ushort)(Resault / 0x100);
        Temp ^= Item;
        Temp *= 0x100;
        Temp1 = (ushort)(Resault & 0xFF);
        Resault = (ushort)(Temp | Temp1); 
        for (int i = 0; i < 8; i++)
        {
          if ((Resault & 0x8000) != 0)
          {
            Resault *= 2;
            Resault ^= 0x8005;
          }
          else
          {
            Resault *= 2;
          }
        }
      }

      // The value, padded to four hex digits, is split into [high, low]. For example, 0x0A3F gives
      // {0x0A, 0x3F}. Every caller sends or compares the low byte first.
      string CRCStr = Convert.ToString(Resault, 16).PadLeft(4, '0');
      byte[] OutArray = new byte[2];
      OutArray[0] = Convert.ToByte(CRCStr.Substring(0,2),16);
      OutArray[1] = Convert.ToByte(CRCStr.Substring(2),16);
      return OutArray;
    }

    //преобразование из DBCDW в System.DateTime
    private DateTime ConvertDate(List<byte> BList)
    {
      // Reverse changes the caller's list in place, and every caller passes a GetRange copy. After
      // reversing, the 32 bits run from the top: year (6 bits, offset from 2000), month (4), day
      // (5), hour (5), minute (6), second (6).
      BList.Reverse();
      int Year = BList[0] / 4 + 2000;
      int Month = (BList[1] / 0x40) + (BList[0] % 4) * 4;
      int Date = (BList[1] % 0x40) / 2;
      int Hour = (BList[2] / 0x10) + (BList[1] % 2) * 0x10;
      int Minute = ((BList[2] % 0x10) * 4) + (BList[3] / 0x40);
      int Second = BList[3] % 0x40;
      // A field out of range, such as day 0 or month 13, makes the DateTime constructor throw
      // ArgumentOutOfRangeException.
      return new DateTime(Year, Month, Date, Hour, Minute, Second);
    }
    //преобразование из System.DateTime в DBCDW
    private List<byte> ConvertDate(DateTime Date)
    {
      List<byte> Temp = new List<byte>(4);
      // Packs the same fields and reverses them to low byte first; only years 2000 to 2063 fit in
      // six bits. For example, month 7 puts 1 in the first byte's low two bits and 3 in the second
      // byte's top two bits, and hour 13 puts 0xD in the third byte's high nibble.
      Temp.Add((byte)((Date.Year - 2000) * 4 + Date.Month / 4));
      Temp.Add((byte)((Date.Month % 4) * 0x40 + Date.Day * 2 + Date.Hour / 0x10));
      Temp.Add((byte)((Date.Hour % 0x10) * 0x10 + Date.Minute / 4));
      Temp.Add((byte)((Date.Minute % 4) * 0x40 + Date.Second));
      Temp.Reverse();
      return Temp;
    }
    //преобразование из WORD2 в double
    private double ConvertFromFloat16_2(List<byte> BList)
    {
      // The low 15 bits are the mantissa, and the top bit picks the scale: 10^-3 when clear, 10^-2
      // when set. For example, 1234 gives 1.234, and 0x8000 + 1234 gives 12.34.
      double WORD2 = BitConverter.ToUInt16(BList.ToArray(), 0);
      double Mantis = WORD2 % 0x8000;
      Mantis *= Math.Pow(10, (int)(WORD2 / 0x8000) - 3);
      return Mantis;
    }
    //преобразование из WORD1 в double
    private double ConvertFromFloat16_1(List<byte> BList)
    {
      // A signed value in hundredths. For example, the bytes 0x06, 0xFF read as -250 and give
      // -2.5.
      return BitConverter.ToInt16(BList.ToArray(), 0) / 100.0;
    }
    //преобразование из EWORD в double
    private double ConvertFromEWord(List<byte> BList) 
    {
      // Pads the three bytes with a zero high byte so that ToUInt32 can read them. For example,
      // 0x10, 0x27, 0x00 gives 10000.
      BList.Add(0x00);
      return BitConverter.ToUInt32(BList.ToArray(), 0);
    }
    //преобразование из EULONG в double
    private double ConvertFromEUlong(List<byte> BList) //преобразование из EULONG в double
    {
      // Four zero bytes follow the five, and ToUInt64 reads the first eight, so the five bytes
      // become the low-order part of the value.
      BList.Add(0x00);
      BList.Add(0x00);
      BList.Add(0x00);
      BList.Add(0x00);
      return BitConverter.ToUInt64(BList.ToArray(), 0);
    }
    //преобразование из STATUS в int
    private int ConvertFromStatus(byte B)
    {
      // Moves three input bits and drops all the others: bit 0 becomes 8, bit 1 becomes 0x10 and
      // bit 3 becomes 2. For example, 0x0B gives 0x1A.
      int Result = 0;
      if((B & 1) != 0)
      {
        Result |= 8;
      }
      if((B & 2) != 0)
      {
        Result |= 0x10;
      }
      if((B & 8) != 0)
      {
        Result |= 2;
      }
      return Result;
    }

    //чтение фрейма из контроллера
    //возвращает BOOL - правильность контрольной суммы
    private bool ReadFrame(ref List<byte> BList)
    {
      try
      {
        List<byte> InList;
        InList = new List<byte>();
        // A frame must start with byte 0x01. Any other byte is consumed, and false is returned
        // with BList unchanged.
        if(Port.ReadByte() == 0x01)
        {
          int TimeOut = 0;
          InList.Add(0x01);
          // The second byte is the payload length N. The frame is 0x01, N, the N payload bytes,
          // and three trailing bytes whose last two hold the checksum.
          int ReadBytes = Port.ReadByte();
          InList.Add((byte)ReadBytes);
          byte[] DataBuffer = new byte[ReadBytes];
          // Waits up to ten 100 ms polls for N bytes to be buffered before reading them.
          while(TimeOut < 10 & Port.BytesToRead < ReadBytes)
          {
            System.Threading.Thread.Sleep(100);
            TimeOut++;
          }
          Port.Read(DataBuffer, 0, ReadBytes);
          InList.AddRange(DataBuffer);
          InList.Add((byte)Port.ReadByte());
          InList.Add((byte)Port.ReadByte());
          InList.Add((byte)Port.ReadByte());
          // BList is replaced before the checksum test, so a caller gets the frame bytes even when
          // false is returned.
          BList = InList;

          // The checksum covers every byte except the last two, which hold it low byte then high.
          List<byte> TempArray = BList.GetRange(0, BList.Count -2);
          byte[] Cheksum = GetCRC16(TempArray.ToArray());
          if(BList[BList.Count - 1] != Cheksum[0] | BList[BList.Count - 2] != Cheksum[1])
          {
            return false;
          }
          return true;
        }
        else
        {
          return false;
        }
      }
      catch
      {
        // Any port exception, including the 3 s read timeout, is reported as a bad frame.
        return false;
      }
    }

    private List<MainData> DecodeSutFrame(List<byte> Data, double Pulse)
    {
      List<MainData> Result = new List<MainData>();
      // Cuts the joined payload into 57-byte records. A tail shorter than 57 bytes is ignored.
      while(Data.Count >= 57)
      {
        List<byte> TempBuffer = Data.GetRange(0, 57);
        MainData tempData;
        tempData = new MainData();

        // The fields read are: 2 skipped bytes, status, a 4-byte time, a 3-byte Vp count, a 5-byte
        // Vc count, 12 skipped bytes, T, 4 skipped bytes, and P. That covers 35 bytes; the rest of
        // the 57 are not read.
        TempBuffer.RemoveRange(0, 2);

        tempData.Avariya = ConvertFromStatus(TempBuffer[0]);
        TempBuffer.RemoveRange(0, 1);

        tempData.Date = ConvertDate(TempBuffer.GetRange(0, 4));
        TempBuffer.RemoveRange(0, 4);

        // Counts are multiplied by Pulse, and Vc is also divided by 1000. With Pulse 0.01, a Vp
        // count of 10000 gives 100, and a Vc count of 500000 gives 0.01 × 500000 / 1000 = 5.
        tempData.Vp = Pulse * ConvertFromEWord(TempBuffer.GetRange(0, 3));
        TempBuffer.RemoveRange(0, 3);

        tempData.Vc = (Pulse * ConvertFromEUlong(TempBuffer.GetRange(0, 5))) / 1000;
        TempBuffer.RemoveRange(0, 5);

        TempBuffer.RemoveRange(0, 3);

        TempBuffer.RemoveRange(0, 5);

        TempBuffer.RemoveRange(0, 4);

        tempData.T = ConvertFromFloat16_1(TempBuffer.GetRange(0, 2));
        TempBuffer.RemoveRange(0, 2);

        TempBuffer.RemoveRange(0, 4);

        tempData.P = ConvertFromFloat16_2(TempBuffer.GetRange(0, 2));
        TempBuffer.RemoveRange(0, 2);

        Data.RemoveRange(0, 57);

        Result.Add(tempData);
      }
      return Result;
    }

    private List<MainData> DecodeChasFrame(List<byte> Data, double Pulse)
    {
      List<MainData> Result = new List<MainData>();
      // Hourly records are 52 bytes: 1 skipped byte, status, a 4-byte time, a 2-byte Vp count, a
      // 4-byte Vc count, 10 skipped bytes, T, 4 skipped bytes, and P. That uses 30 bytes, and a
      // shorter tail is ignored.
      while(Data.Count >= 52)
      {
        List<byte> TempBuffer = Data.GetRange(0, 52);
        MainData tempData;
        tempData = new MainData();

        TempBuffer.RemoveRange(0, 1);

        tempData.Avariya = ConvertFromStatus(TempBuffer[0]);
        TempBuffer.RemoveRange(0, 1);

        tempData.Date = ConvertDate(TempBuffer.GetRange(0, 4));
        TempBuffer.RemoveRange(0, 4);

        // The counts here are plain UInt16 and UInt32 values, not the padded three- and five-byte
        // forms of the daily records. The Pulse scaling is the same.
        tempData.Vp = Pulse * BitConverter.ToUInt16(TempBuffer.GetRange(0, 2).ToArray(), 0);
        TempBuffer.RemoveRange(0, 2);

        tempData.Vc = (Pulse * BitConverter.ToUInt32(TempBuffer.GetRange(0, 4).ToArray(), 0))  / 1000;
        TempBuffer.RemoveRange(0, 4);

        TempBuffer.RemoveRange(0, 2);

        TempBuffer.RemoveRange(0, 4);

        TempBuffer.RemoveRange(0, 4);

        tempData.T = ConvertFromFloat16_1(TempBuffer.GetRange(0, 2));
        TempBuffer.RemoveRange(0, 2);

        TempBuffer.RemoveRange(0, 4);

        tempData.P = ConvertFromFloat16_2(TempBuffer.GetRange(0, 2));
        TempBuffer.RemoveRange(0, 2);

        Data.RemoveRange(0, 52);

        Result.Add(tempData);
      }
      return Result;
    }
  }

}
