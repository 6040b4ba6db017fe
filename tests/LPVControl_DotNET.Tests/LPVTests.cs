using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using LPVControl_DotNET;
using LPVControl_DotNET.Properties;
using Xunit;

// One LPV instance drives one port, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LPVControl_DotNET.Tests
{
    /// <summary>
    /// Runs through stubs/with-device, which puts the device stand-in on the port in LPV_PORT.
    /// The stand-in keeps its state from test to test.
    /// </summary>
    public class LPVTests : IDisposable
    {
        readonly LPV lpv = LPV.GetInstance();
        /// <summary>
        /// DataReady can be raised off the test thread, so this list is only read or changed under
        /// its own lock, and Received returns a copy.
        /// </summary>
        readonly List<string> received = new List<string>();

        public LPVTests()
        {
            // Set again for every test, because StartPort and the missing-port test overwrite this
            // shared setting.
            Settings.Default.COMPortName = Environment.GetEnvironmentVariable("LPV_PORT");
            lpv.DataReady += OnDataReady;
        }

        public void Dispose()
        {
            // Closes the port before unsubscribing, so any reading raised during the close still
            // finds a handler.
            lpv.Connected = false;
            lpv.DataReady -= OnDataReady;
        }

        void OnDataReady(object sender, EventArgs e)
        {
            lock (received) received.Add(lpv.ReceivedData);
        }

        string[] Received()
        {
            lock (received) return received.ToArray();
        }

        static void WaitFor(Func<bool> condition)
        {
            // Polls every 50 ms for up to ten seconds, then checks the condition once more, so a
            // condition that turns true right at the limit still passes and one that never does
            // fails the test instead of hanging it.
            DateTime limit = DateTime.Now.AddSeconds(10);
            while (!condition() && DateTime.Now < limit)
                Thread.Sleep(50);
            Assert.True(condition());
        }

        /// <summary>Puts a shell command, instead of the stand-in, on a new pseudo-terminal port.</summary>
        static Process StartPort(string command)
        {
            // A new Guid gives each call its own link, so a port left by an earlier test cannot be
            // mistaken for this one.
            string path = Path.Combine(Path.GetTempPath(), "ttyLPV" + Guid.NewGuid());
            // socat makes a raw pseudo-terminal without echo, links it at path and runs the
            // command through a shell with its input and output joined to that terminal; the
            // caller must kill the returned process.
            Process socat = Process.Start("socat", "pty,raw,echo=0,link=" + path + " \"SYSTEM:" + command + "\"");
            // socat creates the link some time after it starts, so the port name is set only once
            // the link exists.
            WaitFor(() => File.Exists(path));
            Settings.Default.COMPortName = path;
            return socat;
        }

        static bool CanOpenAlone(string path)
        {
            try
            {
                // Opening with FileShare.None fails with IOException while another handle to the
                // file conflicts, so true means the logger has let the file go.
                File.Open(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None).Dispose();
                return true;
            }
            catch (IOException)
            {
                return false;
            }
        }

        void ConnectInMainRoutine()
        {
            lpv.Connected = true;
            if (lpv.SerialMode)
                lpv.ExitSerialLoopEnterMainRoutine();
        }

        [Fact]
        public void Connect_InMainRoutine_StartsReadings_AndInSerialMode_ReadsReport()
        {
            // Connecting and then reconnecting shows that a device found in its main routine is
            // reported as such and keeps sending readings.
            ConnectInMainRoutine();
            lpv.Connected = false;
            lpv.Connected = true;
            Assert.False(lpv.SerialMode);
            WaitFor(() => Received().Length >= 1);

            lpv.EnterSerialMode();
            // The device stays in serial mode across the reconnect, and connecting must see that
            // and report success.
            lpv.Connected = false;
            lpv.Connected = true;
            Assert.True(lpv.SerialMode);
            Assert.Equal("Port Opened Successfully.", lpv.LPVStatusMessage);
        }

        [Fact]
        public void Connect_MissingPort_ThrowsAndSetsStatus()
        {
            Settings.Default.COMPortName = "/dev/ttyLPVMissing";
            Assert.Throws<ApplicationException>(() => lpv.Connected = true);
            Assert.Equal("Error Opening COM Port.", lpv.LPVStatusMessage);
        }

        [Fact]
        public void Connect_ReportFails_LeavesThePortClosed()
        {
            // Answers the serial-mode probe, then sends no report.
            Process socat = StartPort("head -c 7 >/dev/null; echo !; sleep 60");
            try
            {
                // The command reads the seven-character probe and answers "!", so the device seems
                // to be in serial mode, yet no report follows; connecting must throw and leave the
                // port closed.
                Assert.Throws<ApplicationException>(() => lpv.Connected = true);
                Assert.False(lpv.Connected);
            }
            finally
            {
                socat.Kill();
            }
        }

        [Fact]
        public void Readings_ReachDataReady_AndAreAppendedToTheLoggingPath()
        {
            // GetTempFileName creates an empty file, so every line in it was logged during this
            // test.
            string path = Path.GetTempFileName();
            lpv.SetLoggingPath(path);
            ConnectInMainRoutine();
            WaitFor(() => Received().Length >= 2);
            lpv.Connected = false;

            string[] readings = Received();
            Assert.Contains("READING", readings[0]);
            Assert.Equal(readings.Last(), lpv.ReceivedData);
            string[] logged = File.ReadAllLines(path);
            // Only the tail is compared, so the log must hold the received readings last and in
            // the order DataReady raised them.
            Assert.Equal(readings, logged.Skip(logged.Length - readings.Length));
        }

        [Fact]
        public void OpenLogFile_ReplaysEveryLineInOrder()
        {
            string path = Path.GetTempFileName();
            File.WriteAllLines(path, new[] { "first", "second", "third" });
            lpv.SetLoggingPath(path);
            // Received is read without waiting, so the replay has to finish raising DataReady for
            // every line before OpenLogFile returns.
            lpv.OpenLogFile();
            Assert.Equal(new[] { "first", "second", "third" }, Received());
        }

        [Fact]
        public void Readings_PortClosedUnderTheReceiver_StopsAndReleasesTheLogFile()
        {
            string path = Path.GetTempFileName();
            lpv.SetLoggingPath(path);
            ConnectInMainRoutine();
            WaitFor(() => Received().Length >= 1);
            // Closes the serial port directly, without going through Connected, so only the
            // receiver's own handling of the closed port can release the log file.
            lpv.mySerialPort.Close();
            WaitFor(() => CanOpenAlone(path));
        }

        [Fact]
        public void OpenLogFile_WhileReceiving_LoggingGoesOn()
        {
            string path = Path.GetTempFileName();
            lpv.SetLoggingPath(path);
            ConnectInMainRoutine();
            WaitFor(() => Received().Length >= 1);
            lpv.OpenLogFile();
            int replayed = Received().Length;
            // A reading that arrives after the replay shows that logging and the DataReady event
            // still work.
            WaitFor(() => Received().Length > replayed);
            lpv.Connected = false;
            // After the replay, the newest reading must be the last line in the log.
            Assert.Equal(Received().Last(), File.ReadAllLines(path).Last());
        }

        [Fact]
        public void Logger_LogData_AppendsToTheTempLogFile()
        {
            string line = "logged " + Guid.NewGuid();
            // The Guid makes the line unique to this run, and the file read is the default
            // CurrentLogFilePath; FileShare.ReadWrite lets it be read while the logger may still
            // hold it open.
            Logger.GetInstance(lpv.mySerialPort).LogData(line);
            using (var reader = new StreamReader(new FileStream("LPV_NET_TempData.txt", FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                Assert.Contains(line, reader.ReadToEnd());
        }

        [Fact]
        public void EnterSerialMode_DeviceAlreadyInSerialMode_ReadsTheReport()
        {
            ConnectInMainRoutine();
            // The device is put in serial mode without the library knowing.
            lpv.mySerialPort.Write("LMxxxxx");
            lpv.EnterSerialMode();
            Assert.True(lpv.SerialMode);
        }

        [Fact]
        public void EnterSerialMode_ThenExit_ResumesReadings()
        {
            ConnectInMainRoutine();
            lpv.EnterSerialMode();
            Assert.True(lpv.SerialMode);
            Assert.Equal("Successfully Entered Serial Mode!", lpv.LPVStatusMessage);

            lpv.ExitSerialLoopEnterMainRoutine();
            Assert.False(lpv.SerialMode);
            int before = Received().Length;
            WaitFor(() => Received().Length > before);
        }

        [Fact]
        public void EnterSerialMode_NotConnected_Throws()
        {
            // Each test begins with the port closed, so this checks the not-connected case.
            Assert.Throws<ApplicationException>(() => lpv.EnterSerialMode());
        }

        [Fact]
        public void EnterSerialMode_SilentPort_TimesOut()
        {
            // The command never reads or writes, so the port stays silent.
            Process socat = StartPort("sleep 60");
            try
            {
                // A silent port does not make connecting throw; the timeout shows up only in
                // EnterSerialMode.
                lpv.Connected = true;
                var error = Assert.Throws<ApplicationException>(() => lpv.EnterSerialMode());
                Assert.Contains("timed out", error.Message);
            }
            finally
            {
                // Closes the library's port before killing socat, so the library is never left
                // holding a port that is gone.
                lpv.Connected = false;
                socat.Kill();
            }
        }

        [Fact]
        public void Report_HoldsTheDeviceValues()
        {
            lpv.Connected = true;
            lpv.EnterSerialMode();
            Assert.Equal("LPV-4", lpv.DeviceName);
            Assert.Equal("V2.0.1", lpv.FirmwareVersion);
            Assert.Equal("042", lpv.SerialNumber);
            Assert.Equal(12.04, lpv.SupplyVoltage);
            Assert.Equal(3, lpv.IntegrationTime);
            Assert.Equal(LPV.AnalogOutputModes2.Standard_Deviation, lpv.A2Output);
            Assert.False(lpv.PostAtStart);
        }

        [Fact]
        public void DeviceSettings_AreSeenInTheNextReport()
        {
            lpv.Connected = true;
            lpv.Gain = LPV.ValidGainValues.X16;
            lpv.LampCalibration = 2000;
            lpv.PathLength = 5000;
            lpv.PathScale = LPV.PathScaleOptions.Short;
            lpv.A1Output = LPV.AnalogOutputModes1.Visual_Range;
            lpv.A1Multiplier = 10;
            lpv.VR_Constant = 3.5f;
            lpv.CycleStartTime = new TimeSpan(12, 34, 50);

            Assert.Equal(LPV.ValidGainValues.X16, lpv.Gain);
            Assert.Equal(2000, lpv.LampCalibration);
            Assert.Equal(5000, lpv.PathLength);
            Assert.Equal(LPV.PathScaleOptions.Short, lpv.PathScale);
            Assert.Equal(LPV.AnalogOutputModes1.Visual_Range, lpv.A1Output);
            Assert.Equal(10, lpv.A1Multiplier);
            Assert.Equal(3.5f, lpv.VR_Constant);
            Assert.Equal(new TimeSpan(12, 34, 50), lpv.CycleStartTime);
        }

        [Fact]
        public void DeviceSettings_OutOfRange_AreRefusedBeforeSending()
        {
            // Not connected: a value that got past its check would fail with ApplicationException.
            Assert.Throws<ArgumentOutOfRangeException>(() => lpv.IntegrationTime = 11);
            Assert.Throws<ArgumentOutOfRangeException>(() => lpv.LampCalibration = 199);
            Assert.Throws<ArgumentOutOfRangeException>(() => lpv.PathLength = 20001);
            Assert.Throws<ArgumentOutOfRangeException>(() => lpv.VR_Constant = 5.5f);
            Assert.Throws<ArgumentOutOfRangeException>(() => lpv.CycleTime = "3hr");
        }

        [Fact]
        public void SyncClocks_SetsTheZonesTime()
        {
            // Asia/Tokyo is an IANA id, which FindSystemTimeZoneById takes on systems that use
            // IANA time zone names.
            TimeZoneInfo tokyo = TimeZoneInfo.FindSystemTimeZoneById("Asia/Tokyo");
            lpv.Connected = true;
            lpv.SyncClocks(tokyo);
            // The clock is set to the minute and the report shows whole minutes; a wrong zone is hours off.
            DateTime expected = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, tokyo);
            Assert.True(Math.Abs((expected - lpv.Date).TotalMinutes) < 2, lpv.Date + " is not " + expected);
        }

        [Fact]
        public void SiteTimeZone_IsSaved_AndTheOtherSettingsKeepTheirValues()
        {
            string[] before = { Settings.Default.COMPortName, Settings.Default.SerialTimeout, Settings.Default.CurrentLogFilePath };
            lpv.SiteTimeZone = "Asia/Tokyo";
            // A new Settings loads the saved user values rather than sharing the Default instance,
            // so it shows what was written by the SiteTimeZone setter.
            Settings saved = new Settings();
            Assert.Equal("Asia/Tokyo", saved.SiteTimeZone);
            // The other values must be saved unchanged, including the port name that the
            // constructor set.
            Assert.Equal(before, new[] { saved.COMPortName, saved.SerialTimeout, saved.CurrentLogFilePath });
        }

        [Fact]
        public void SetSerialNumber_WrongPassword_IsRefused()
        {
            lpv.Connected = true;
            lpv.EnterSerialMode();
            var error = Assert.Throws<ApplicationException>(() => lpv.SetSerialNumber(7, "wrong"));
            Assert.Equal("Invalid Password", error.Message);
            lpv.EnterSerialMode();
            Assert.Equal("042", lpv.SerialNumber);
        }

        [Fact]
        public void CycleTime_AcceptsEveryValueThePropertyGridOffers()
        {
            // Maps each offered value to the minutes the device reports back, with Continuous read
            // back as 0.
            var minutes = new Dictionary<string, string> { { "20m", "20" }, { "1hr", "60" }, { "2hr", "120" }, { "4hr", "240" }, { "Continuous", "0" } };
            lpv.Connected = true;
            // The context argument is passed as null, so the offered values must not depend on a
            // property grid being present.
            foreach (string offered in new ValidCycleTimes().GetStandardValues(null))
            {
                lpv.CycleTime = offered;
                Assert.Equal(minutes[offered], lpv.CycleTime);
            }
        }
    }
}
