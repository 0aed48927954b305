/*
 * Stand-in EK260: IEC-style text. It signs on at 300 baud with the speed code 5 (9600), then
 * answers R1 reads by address with STX addr(value) ETX BCC, and the R3 hourly archive in blocks of
 * lines ended by EOT (more after ACK) or ETX (the last). A consumer lock keeps the serial number and
 * the version closed, answering (#0018), until a W1 4:171.0(code) write with its code opens it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;

namespace StandInDevices
{
    class EK260Device : Device
    {
        const char SOH = '\x01', STX = '\x02', ETX = '\x03', EOT = '\x04', ACK = '\x06';
        const string Closed = "#0018";
        const int LinesPerBlock = 10;
        static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

        readonly string lockCode;
        bool isOpen;
        List<string> pending = new List<string>();

        public EK260Device(string lockCode)
        {
            this.lockCode = Trimmed(lockCode);
        }

        static string Trimmed(string code)
        {
            code = code.TrimStart('0');
            return code == "" ? "0" : code;
        }

        /// <summary>The message followed by its BCC, the xor of all after its first char.</summary>
        static string WithBcc(string message)
        {
            return message + (char)message.Skip(1).Aggregate(0, (x, c) => x ^ c);
        }

        static string Block(string text, char end)
        {
            return WithBcc(STX + text + end);
        }

        /// <summary>
        /// Lines (the sign-on, the speed change) and requests (SOH cmd STX data ETX BCC) come in
        /// on one stream; an ACK asks for the next archive block.
        /// </summary>
        public override void Run()
        {
            StringBuilder line = new StringBuilder();
            for (;;)
            {
                int b = ReadByte();
                if (b == SOH)
                    Request();
                else if (b == ACK && pending.Count > 0)
                {
                    Send(pending[0]);
                    pending.RemoveAt(0);
                }
                else if (b == '\n')
                {
                    if (line.ToString().EndsWith("/?!\r", StringComparison.Ordinal))
                    {
                        isOpen = false;
                        pending.Clear();
                        Send("/ELS5EK260\r\n");
                    }
                    else if (line.ToString().EndsWith("051\r", StringComparison.Ordinal))
                    {
                        Thread.Sleep(300);
                        Send(WithBcc(SOH + "P0" + STX + "(1234567)" + ETX));
                    }
                    line.Clear();
                }
                else
                    line.Append((char)b);
            }
        }

        void Request()
        {
            string request = ReadLine(ETX.ToString());
            ReadByte();
            pending.Clear();
            if (request.IndexOf(STX) != 2)
            {
                isOpen = false;
                return;
            }
            string command = request.Substring(0, 2);
            string data = request.Substring(3, request.Length - 4);
            string address = data.Substring(0, data.IndexOf('('));
            DateTime now = Now;

            if (command == "W1" && address == "4:171.0")
            {
                isOpen = Trimmed(data.Substring(data.IndexOf('(') + 1).TrimEnd(')')) == lockCode;
                Send(isOpen ? ACK.ToString() : Block("(" + Closed + ")", ETX));
            }
            else if (command == "R1")
            {
                string value;
                switch (address)
                {
                    case "1:180.0": value = isOpen ? Serial : Closed; break;
                    case "2:190.0": value = isOpen ? Version : Closed; break;
                    case "1:400.0": value = now.ToString("yyyy-MM-dd,HH:mm:ss", Invariant); break;
                    case "5:210.1": value = (T(now) + 273.15).ToString("0.00", Invariant) + "*K"; break;
                    case "6:210.0": value = P(now).ToString("0.0000", Invariant) + "*bar"; break;
                    case "2:302.0": value = Vc(now).ToString("0.0000", Invariant) + "*m3"; break;
                    case "4:302.0": value = Vp(now).ToString("0.0000", Invariant) + "*m3"; break;
                    case "2:310.0": value = RateVc.ToString("0.000", Invariant) + "*m3|h"; break;
                    case "4:310.0": value = RateVp.ToString("0.000", Invariant) + "*m3|h"; break;
                    default: value = "#0005"; break;
                }
                Send(Block(address + "(" + value + ")", ETX));
            }
            else if (command == "R3" && address == "3:V.0")
            {
                string[] period = data.Substring(data.IndexOf('(') + 1).TrimEnd(')').Split(';');
                Archive(DateTime.ParseExact(period[1], "yyyy-MM-dd,HH:mm:ss", Invariant), DateTime.ParseExact(period[2], "yyyy-MM-dd,HH:mm:ss", Invariant));
            }
        }

        /// <summary>
        /// One interval line an hour from DateFrom to DateTo and the clock, each an hour mark (8104)
        /// with the running volumes, P and T: 17 bracketed fields.
        /// </summary>
        void Archive(DateTime from, DateTime to)
        {
            List<string> lines = new List<string>();
            DateTime date = Hour(from) < from ? Hour(from).AddHours(1) : Hour(from);
            for (int number = 1; date <= to && date <= Now; date = date.AddHours(1), number++)
            {
                string status = IsAlarmP(date) ? "2106;8104" : "8104";
                lines.Add(string.Format(Invariant, "({0})({1})({2:yyyy-MM-dd,HH:mm:ss})(0)({3:0.0000})({4:0.0000})({5:0.0000})({6:0.0000})({7:0.00})(0)(0)(0)(0)(0)(0)(0)({8})",
                    number, 1, date, Vc(date), Vc(date), Vp(date), P(date), T(date) + 273.15, status));
            }
            List<string> blocks = new List<string>();
            for (int i = 0; i == 0 || i < lines.Count; i += LinesPerBlock)
                blocks.Add(Block(string.Join("", lines.Skip(i).Take(LinesPerBlock).Select(l => l + "\r\n")), i + LinesPerBlock >= lines.Count ? ETX : EOT));
            Send(blocks[0]);
            pending = blocks.Skip(1).ToList();
        }
    }
}
