/*
 * Connects to an LPV sensor, puts it in serial mode, prints the settings read back from it,
 * changes the integration time and the device clock, then returns it to its main routine so
 * readings can arrive for five seconds before disconnecting. Readings are printed by the DataReady
 * handler, which reads lpv.ReceivedData rather than the event arguments. A failed connection ends
 * the program before any device command is sent.
 */
using System;
using System.Threading;
using LPVControl_DotNET;
using LPVControl_DotNET.Properties;

namespace LPVExample
{
    /// <summary>
    /// Uses the library as a caller would. The serial port is the first argument, else LPV_PORT.
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            // The port name must be in the settings before Connected is set to true, because that
            // is when the port is opened; with no argument and no LPV_PORT the name is null.
            Settings.Default.COMPortName = args.Length > 0 ? args[0] : Environment.GetEnvironmentVariable("LPV_PORT");
            LPV lpv = LPV.GetInstance();
            lpv.SetLoggingPath("LPVExample_readings.txt");
            lpv.DataReady += (sender, e) => Console.WriteLine("Reading: " + lpv.ReceivedData);

            try
            {
                // Opening the port can throw ApplicationException, and the tests show this happens
                // both for a missing port and for a device that never sends its report.
                lpv.Connected = true;
            }
            catch (ApplicationException ex)
            {
                Console.WriteLine(ex.Message);
                return;
            }
            Console.WriteLine("Connected to " + Settings.Default.COMPortName);

            lpv.EnterSerialMode();
            Console.WriteLine(lpv.LPVStatusMessage);
            Console.WriteLine("Device name:         " + lpv.DeviceName);
            Console.WriteLine("Firmware version:    " + lpv.FirmwareVersion);
            Console.WriteLine("Serial number:       " + lpv.SerialNumber);
            Console.WriteLine("Device date:         " + lpv.Date);
            Console.WriteLine("Integration time:    " + lpv.IntegrationTime);
            Console.WriteLine("Cycle time:          " + lpv.CycleTime);
            Console.WriteLine("Cycle start time:    " + lpv.CycleStartTime);
            Console.WriteLine("Gain:                " + lpv.Gain);
            Console.WriteLine("Lamp calibration:    " + lpv.LampCalibration);
            Console.WriteLine("Path length:         " + lpv.PathLength);
            Console.WriteLine("Path scale:          " + lpv.PathScale);
            Console.WriteLine("Analog output 1:     " + lpv.A1Output + " x" + lpv.A1Multiplier);
            Console.WriteLine("Analog output 2:     " + lpv.A2Output);
            Console.WriteLine("Visual range const:  " + lpv.VR_Constant);
            Console.WriteLine("Post on start:       " + lpv.PostAtStart);
            Console.WriteLine("Supply voltage:      " + lpv.SupplyVoltage);

            // Keeps the value in 1 to 10, so each run changes it: 3 gives 4, and 10 gives 1; the
            // tests show that 11 is refused.
            lpv.IntegrationTime = lpv.IntegrationTime % 10 + 1;
            Console.WriteLine("Integration time set, read back: " + lpv.IntegrationTime);

            // SiteTimeZone is passed as a system time zone id, so an id unknown to the system
            // makes FindSystemTimeZoneById throw before the clock is set.
            lpv.SyncClocks(TimeZoneInfo.FindSystemTimeZoneById(lpv.SiteTimeZone));
            Console.WriteLine("Clock set for " + lpv.SiteTimeZone + ", read back: " + lpv.Date);

            lpv.ExitSerialLoopEnterMainRoutine();
            Console.WriteLine(lpv.LPVStatusMessage);
            // Back in the main routine, readings come only from the device, so this pause is what
            // lets DataReady print some before the port closes.
            Thread.Sleep(5000);
            lpv.Connected = false;
            Console.WriteLine("Disconnected; readings are in " + Settings.Default.CurrentLogFilePath);
        }
    }
}
