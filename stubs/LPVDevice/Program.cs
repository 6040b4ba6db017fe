// Stand-in for the LPV visibility sensor, not the device's firmware. It talks on stdin/stdout
// (socat joins them to a pseudo-terminal that the library opens as its serial port) and answers
// the protocol that src/LPV.cs uses, as written in shared/lpv-device-protocol.md. Every report is
// built from the state below, so what the library sets is seen in the next report.
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;

namespace LPVDevice
{
    class Program
    {
        static readonly Stream Output = Console.OpenStandardOutput();
        static readonly object OutputLock = new object();
        static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

        static bool serialMode;
        static long readingCount;
        // The device clock is the time set last, running on from then.
        static TimeSpan clockOffset = TimeSpan.Zero;
        static int newYear, newMonth, newDay;

        static int integrationTime = 3;
        static int cycleMinutes = 20;
        static TimeSpan cycleStart = new TimeSpan(0, 6, 0);
        static int gain = 64;
        static int lampCalibration = 1043;
        static int pathLength = 1500;
        static string pathScale = "Long";
        static string analogOutput1 = "Bext";
        static int outputMultiplier = 1;
        static string analogOutput2 = "Standard Deviation";
        static decimal visualRangeConstant = 2.000m;
        static bool postOnStart;
        static int serialNumber = 42;

        static DateTime Clock
        {
            get { return DateTime.UtcNow + clockOffset; }
        }

        static void Main(string[] args)
        {
            int cycleMilliseconds = args.Length > 0 ? int.Parse(args[0]) : 1000;
            new Thread(() => SendReadings(cycleMilliseconds)) { IsBackground = true }.Start();

            Stream input = Console.OpenStandardInput();
            StringBuilder command = new StringBuilder();
            int b;
            while ((b = input.ReadByte()) != -1)
            {
                // Commands are seven characters with no terminator, each starting with 'L'.
                if (command.Length == 0 && b != 'L')
                    continue;
                command.Append((char)b);
                if (command.Length == 7)
                {
                    Execute(command.ToString());
                    command.Clear();
                }
            }
        }

        static void SendReadings(int cycleMilliseconds)
        {
            while (true)
            {
                Thread.Sleep(cycleMilliseconds);
                if (!serialMode)
                {
                    readingCount++;
                    Send(Clock.ToString("yy/MM/dd HH:mm:ss", Invariant) + " READING " + readingCount);
                }
            }
        }

        static void Send(string line)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(line + "\n\r");
            lock (OutputLock)
            {
                Output.Write(bytes, 0, bytes.Length);
                Output.Flush();
            }
        }

        static int Digits(string command, int start, int count)
        {
            return int.Parse(command.Substring(start, count), Invariant);
        }

        static void Execute(string command)
        {
            if (command == "LMxxxxx")
            {
                serialMode = true;
                Send("SERIAL MODE");
                return;
            }
            // In the main routine only the command above is heard.
            if (!serialMode)
                return;

            switch (command.Substring(0, 2))
            {
                case "Lm": Send("!"); break;
                case "LE":
                    if (postOnStart)
                        SendReport();
                    serialMode = false;
                    break;
                case "L@": SendReport(); break;
                case "LR":
                    newYear = Clock.Year;
                    newMonth = Clock.Month;
                    newDay = Clock.Day;
                    break;
                case "LY": newYear = 2000 + Digits(command, 5, 2); break;
                case "LD":
                    newMonth = Digits(command, 3, 2);
                    newDay = Digits(command, 5, 2);
                    break;
                case "LT":
                    DateTime time = new DateTime(newYear, newMonth, newDay, Digits(command, 3, 2), Digits(command, 5, 2), 0);
                    clockOffset = time - DateTime.UtcNow;
                    break;
                case "LI": integrationTime = Digits(command, 5, 2); break;
                case "Lc": cycleMinutes = Digits(command, 4, 3); break;
                case "Lx":
                    cycleStart = new TimeSpan(Digits(command, 2, 2), Digits(command, 4, 2), 10 * Digits(command, 6, 1));
                    break;
                case "LG": gain = Digits(command, 5, 2); break;
                case "LC": lampCalibration = Digits(command, 2, 5); break;
                case "LP": pathLength = Digits(command, 2, 5); break;
                case "LS": pathScale = command.EndsWith("064") ? "Long" : "Short"; break;
                case "LO":
                    analogOutput1 = new[] { "Count", "Bext", "Visual Range" }[Digits(command, 6, 1) - 1];
                    break;
                case "LM": outputMultiplier = Digits(command, 5, 2); break;
                case "Lo":
                    analogOutput2 = command.EndsWith("1") ? "Standard Deviation" : "Chart Recorder";
                    break;
                case "LV": visualRangeConstant = Digits(command, 3, 4) / 1000m; break;
                case "LU": postOnStart = command.EndsWith("1"); break;
                case "LN": serialNumber = Digits(command, 3, 3); break;
            }
        }

        static string Line(string label, object value)
        {
            // Values start at column 20.
            return label.PadRight(18) + "= " + Convert.ToString(value, Invariant);
        }

        static void SendReport()
        {
            Send("JALROBEX LPV LPV-4  V2.0.1 " + serialNumber.ToString("000"));
            Send(Line("FIRMWARE_DATE", Clock.ToString("yyMMdd  HHmm", Invariant)));
            Send(Line("INTEGRATION TIME", integrationTime.ToString("00")));
            Send(Line("CYCLE TIME (MIN)", cycleMinutes));
            Send(Line("CYCLE START HMS", cycleStart.ToString("hhmmss")));
            Send(Line("GAIN", gain));
            Send(Line("LAMP CALIBRATION", lampCalibration));
            Send(Line("PATH LENGTH METERS", pathLength));
            Send(Line("PATH SCALE", pathScale));
            Send(Line("ANALOG OUTPUT MODE", analogOutput1));
            Send(Line("OUTPUT MULTIPLIER", outputMultiplier));
            Send(Line("OUTPUT MODE 2", analogOutput2));
            Send(Line("VISUAL RANGE CONST", visualRangeConstant.ToString("0.000", Invariant)));
            Send(Line("POST ON START", postOnStart ? "YES" : "NO"));
            Send(Line("SUPPLY VOLTS", "12.04"));
        }
    }
}
