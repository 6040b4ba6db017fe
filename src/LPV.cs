/*
 * Wraps a serial-port visibility sensor as one shared instance: GetInstance builds it with fixed
 * port settings, and Connected opens the configured COM port and then either reads the device's
 * POST report into cached fields or starts a background thread. That thread reads lines, appends
 * them to the log file and raises DataReady with each line left in ReceivedData. Property setters
 * build seven-character commands and send them through UpdateDeviceProperty, which puts the device
 * in serial mode first if needed and usually re-reads the POST so the getters match the device.
 * EnterSerialMode stops the receive thread before talking to the port, and
 * ExitSerialLoopEnterMainRoutine starts it again, so the port has one reader at a time.
 * LPVStatusMessage is overwritten at each step so a UI can show progress.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Ports;
using System.Runtime.Remoting.Messaging;
using System.Threading;
using System.Diagnostics;

using LPVControl_DotNET.Properties;

namespace LPVControl_DotNET
{
    /// <summary>
    /// This class is a wrapper for the JALROBEX LPV visibility sensor. The class consists of a collection of
    /// methods and properties which allow a computer to directly control the device. This includes reading
    /// data from the device serial port, logging the data to a local text file of the client's choice, or
    /// setting device properties such as site geometry and path length. By default, all calls to the device
    /// require the device to be put in a serial mode. This is the desired functionality of most wrapper 
    /// methods.
    /// </summary>
    public class LPV
    {
        #region Variables
        #region Constants
        /// <summary>
        /// The three mode commands are seven characters each, the same length UpdateDeviceProperty
        /// writes for property commands.
        /// </summary>
        const string SerialCommand_EnterSerialMode = "LMxxxxx";
        const string SerialCommand_CheckSerialMode = "Lmxxxxx";
        const string SerialCommand_ExitSerialMode =  "LExxxxx";
        #endregion
        #region Event Properties
        /// <summary>
        /// The one instance that GetInstance creates on first use and returns on every later call.
        /// </summary>
        private static LPV theLPV;
        private static Logger myLogger;
        


        #endregion
        #region File IO Stuff
        /// <summary>
        /// Owned by the receive thread: ReceiveIncomingData opens it in append mode on the current
        /// log path and closes it when its loop ends.
        /// </summary>
        private StreamWriter myStreamWriter;
        /// <summary>
        /// Used by OpenLogFile, which builds a fresh reader on each call; ReceiveIncomingData only
        /// drops the reference.
        /// </summary>
        private StreamReader myStreamReader;
        #endregion

        #region Serial Port Stuff
        /// <summary>
        /// Public, so callers can adjust port settings before connecting; the constructor sets 9600
        /// baud, 8 data bits, no parity, one stop bit, and Connected sets PortName.
        /// </summary>
        public SerialPort mySerialPort;
        /// <summary>
        /// Cached mode flag. It is set when a probe or EnterSerialMode succeeds and cleared by
        /// ExitSerialLoopEnterMainRoutine or by the SerialMode getter once the port is closed; it
        /// is not re-probed on read.
        /// </summary>
        private bool inSerialMode;
        /// <summary>
        /// A new thread is created by each StartReceivingData call; stopping one means setting
        /// ExitReceiveThread and joining it.
        /// </summary>
        private Thread ReceiveDataThread;
        /// <summary>
        /// Polled by the receive loop once per pass, so a stop request takes effect only after the
        /// current ReadLine returns or times out.
        /// </summary>
        private bool ExitReceiveThread;
        #endregion

        #region Delegates and Events
        private bool hasLoggedData;
        /// <summary>
        /// Raised once for each line, with EventArgs.Empty; handlers read the line from
        /// ReceivedData.
        /// </summary>
        public event EventHandler DataReady;
        /// <summary>
        /// Stores the data just read from the device.
        /// Easier than passing it to the event.
        /// </summary>
        public string ReceivedData;
        /// <summary>
        /// Overwritten by each connect, mode change and setter, for a UI to poll; it holds only the
        /// latest step.
        /// </summary>
        public string LPVStatusMessage = "";
        #endregion
        #region POST Data
        /// <summary>
        /// Cached POST values, written only by ProcessPostData; until a POST has been parsed they
        /// keep these defaults, and date is DateTime.MinValue.
        /// </summary>
        string firmwareVersion = "";
        string deviceName = "";
        string serialNumber = "";
        DateTime date = new DateTime();
        int integrationTime;
        /// <summary>
        /// Holds the text the device printed after column 20, not one of the names the CycleTime
        /// setter accepts.
        /// </summary>
        string cycleTime = "";
        TimeSpan cycleStartTime = new TimeSpan(0, 0, 0);
        ValidGainValues gain;
        int lampCalibration;
        int pathLength;
        PathScaleOptions pathScale;
        AnalogOutputModes1 a1Output;
        int a1Multiplier;
        AnalogOutputModes2 a2Output;
        float vr_Constant;
        bool postAtStart;
        double supplyVolts;
        #endregion
        #endregion

        #region Singleton Methods
        /// <summary>
        /// Private, so GetInstance is the only way to get an instance; the port is created closed
        /// and opened later by Connected.
        /// </summary>
        private LPV()
        {
            //set default settings for serial port
            mySerialPort = new SerialPort();
            mySerialPort.BaudRate = 9600;
            mySerialPort.Parity = Parity.None;
            mySerialPort.StopBits = StopBits.One;
            mySerialPort.DataBits = 8;
            // ReadLine in ProcessPostData and in the receive loop ends a line at the two-character
            // sequence "\n\r", not at a lone "\n".
            mySerialPort.NewLine = "\n\r";
        }

        /// <summary>
        /// This method implements the singleton logic.
        /// </summary>
        /// <returns>A reference to the LPV object.</returns>
        public static LPV GetInstance()
        {
            // Created lazily on first call; every caller then shares one port, one receive thread
            // and one set of cached POST values.
            if (theLPV == null)
                theLPV = new LPV();

            return theLPV;
        }

        #endregion

        /// <summary>
        /// Changes the setting in memory only, with no Save unlike SiteTimeZone. A receive thread
        /// already running keeps writing to the file it opened; the new path is used the next time
        /// ReceiveIncomingData starts.
        /// </summary>
        public void SetLoggingPath(string path)
        {
            Settings.Default.CurrentLogFilePath = path;
            hasLoggedData = false;
        }

        /// <summary>
        /// Replays every line of the current log file through DataReady. The file is opened with
        /// read-write sharing, so the receive thread's writer, which may still hold it, goes on
        /// logging.
        /// </summary>
        public void OpenLogFile()
        {
            myStreamReader = new StreamReader(new FileStream(Settings.Default.CurrentLogFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
            try
            {
                while (!myStreamReader.EndOfStream)
                {
                    // ReceivedData is overwritten for each line, so a handler must copy it during
                    // the event. The replay runs on the caller's thread and shares this field with
                    // a running receive thread.
                    ReceivedData = myStreamReader.ReadLine();
                    DataReady(this, EventArgs.Empty);
                }
            }
            finally
            {
                // Closed in finally, so the file handle is released even when a DataReady handler
                // throws part way through.
                myStreamReader.Close();
            }
        }

        /// <summary>
        /// For putting the device into seiral mode.
        /// </summary>
        public void EnterSerialMode()
        {
            //refer to serial_operation.c
            //device has a receive timeout of 12 seconds
            //before it exits serial mode
            LPVStatusMessage = "Attempting to enter serial mode...";
            // Fails before any byte is sent; the receive thread, if running, is left untouched.
            if (!Connected)
            {
                throw new ApplicationException("You must connect to the device before you can put the device in serial mode.");
            }
            try
            {
                //stop the receiving thread
                if (ReceiveDataThread != null && ReceiveDataThread.IsAlive)
                {
                    // Stops the receive thread so it cannot consume the device's replies. Join can
                    // block for up to the SerialTimeout read timeout the thread set, and the flag
                    // is reset afterwards.
                    ExitReceiveThread = true;
                    ReceiveDataThread.Join();
                    ExitReceiveThread = false;
                }

                //device may already be in serial mode
                if (CheckIfInSerialMode())
                {
                    inSerialMode = true;
                    // The flag is set first, so ProcessPostData sees SerialMode as true and does
                    // not call back into EnterSerialMode.
                    ProcessPostData();
                    return;
                }

                //basic retry logic
                //if device has not responded to 12 seconds
                //stop retrying and notify client.
                ClearBuffers();
                // The window is 12 seconds, polled every 200 ms, which gives about 60 passes; the
                // enter command is re-sent at the end of every pass.
                DateTime startTime = DateTime.Now;
                TimeSpan stopTime = new TimeSpan(0, 0, 12);
                string port_data = "";
                mySerialPort.Write(SerialCommand_EnterSerialMode);
                // Replies are accumulated in port_data, so a "SERIAL MODE" reply split across two
                // reads still matches.
                while (DateTime.Now.Subtract(startTime) < stopTime)
                {
                    Thread.Sleep(200);
                    port_data += ReadAvailable();
                    if (port_data.Contains("SERIAL MODE"))
                    {
                        LPVStatusMessage = "Successfully Entered Serial Mode!";

                        inSerialMode = true;
                        ProcessPostData();
                        return;
                    }

                    // Uses the Seconds components, so after 3.4 s elapsed the message shows 12 − 3
                    // = 9 seconds remaining.
                    LPVStatusMessage = "Attempting to Enter Serial Mode. Time Remaining = " + 
                        (stopTime.Seconds-DateTime.Now.Subtract(startTime).Seconds).ToString() + " seconds"; 
                    // Runs the WinForms message loop so a UI on this thread can repaint the status
                    // text while the method blocks.
                    System.Windows.Forms.Application.DoEvents(); 
                    mySerialPort.Write(SerialCommand_EnterSerialMode);

                }
                // The receive thread stopped above stays stopped after this throw.
                throw new ApplicationException("Unable to put device in serial mode. Process timed out. Verify cables and COM port selection." +
                    @" Also, make sure the main program on the receiver box is running.");
            }
            catch { throw; }
        }

        /// <summary>
        /// Does nothing if the port is closed or no probe reply contains "!". Otherwise it sends
        /// the exit command twice, 100 ms apart, without reading a reply, clears the mode flag and
        /// restarts the receive thread.
        /// </summary>
        public void ExitSerialLoopEnterMainRoutine()
        {
            LPVStatusMessage = "Exiting Serial Mode...";

            if (!Connected)
            {
                return;
            }

            //device may not be in serial mode
            if (!CheckIfInSerialMode())
            {
                return;
            }


            // Discards the probe's reply so it is not read as logged data by the thread started
            // below.
            ClearBuffers();

            mySerialPort.Write(SerialCommand_ExitSerialMode);
            Thread.Sleep(100);
            mySerialPort.Write(SerialCommand_ExitSerialMode);
            Thread.Sleep(100);

        

            // Cleared before the thread starts, so SerialMode is already false when the first line
            // arrives.
            inSerialMode = false;
            StartReceivingData();
            LPVStatusMessage = "Device Successfully Exited Serial Mode and is Now Running!";
        }

        /// <summary>
        /// Resets the stop flag because disconnecting leaves it set. The new thread is a foreground
        /// thread, so it keeps the process running until its loop ends.
        /// </summary>
        private void StartReceivingData()
        {
            ExitReceiveThread = false;
            ReceiveDataThread = new Thread(ReceiveIncomingData);
            ReceiveDataThread.Start();
        }

        /// <summary>
        /// Sends up to three probes 200 ms apart and returns true as soon as what has arrived
        /// contains "!". When the device is silent, this takes about 600 ms before returning false.
        /// </summary>
        private bool CheckIfInSerialMode()
        {
            if (!Connected)
            {
                throw new ApplicationException("You must connect to the device before you can put the device in serial mode.");
            }
            // Cleared only before the first probe, so a late reply to one probe can still be seen
            // after the next.
            ClearBuffers();
            mySerialPort.Write(SerialCommand_CheckSerialMode);
            Thread.Sleep(200);
            if (ReadAvailable().Contains("!"))
                return true;

            mySerialPort.Write(SerialCommand_CheckSerialMode);
            Thread.Sleep(200);
            if (ReadAvailable().Contains("!"))
                return true;

            mySerialPort.Write(SerialCommand_CheckSerialMode);
            Thread.Sleep(200);
            if (ReadAvailable().Contains("!"))
                return true;

            return false;
        }

        /// <summary>
        /// Requests the POST report, collects its lines and parses each into the cached fields.
        /// Fields are assigned one by one, so an exception part way leaves earlier fields updated
        /// and later ones unchanged.
        /// </summary>
        public void ProcessPostData()
        {
            if (!Connected)
            {
                throw new ApplicationException("You must Connect before you can request a POST");
            }

            // EnterSerialMode already reads a POST itself, so on this path the report is requested
            // and parsed twice.
            if (!SerialMode)
            {
                EnterSerialMode();
            }
            // The pause and buffer clear keep bytes left from the mode change out of the reply
            // read below.
            Thread.Sleep(200);

            ClearBuffers();
            mySerialPort.Write("L@Pxxxx");
            string port_data = "";
            List<string> postList = new List<string>();

            // The first line must arrive within 1 s, or ReadLine throws TimeoutException to the
            // caller.
            mySerialPort.ReadTimeout = 1000;
            port_data = mySerialPort.ReadLine();

            // The first line must contain the device banner name; any other first line ends the
            // method with an exception.
            if (port_data.Contains("JALROBEX"))
            {
                postList.Add(port_data);

                // Each further line must arrive within 500 ms, inside a 3 s window. The deadline
                // is checked only between reads, so the last read can run up to 500 ms past it.
                mySerialPort.ReadTimeout = 500;
                bool foundEndPost = false;
                TimeSpan stop = new TimeSpan(0, 0, 3);
                DateTime Start = DateTime.Now;
                while (DateTime.Now.Subtract(Start) < stop)
                {
                    try
                    {
                        // Any read failure, including a timeout, ends the method with that
                        // exception instead of retrying.
                        port_data = mySerialPort.ReadLine();
                        postList.Add(port_data);
                        if (port_data.Contains("SUPPLY VOLTS"))
                        {
                            foundEndPost = true;
                            break;
                        }
                    }
                    catch (Exception ex)
                    {
                        throw ex;
                    }
                }
                // Reached when 3 s pass without a line containing "SUPPLY VOLTS".
                if (!foundEndPost)
                {
                    throw new ApplicationException("Did not receive entire POST");
                }
            }
            else
            {
                throw new ApplicationException("Unable to received POST data");
            }
            #region Note
            //two kind of data returned:
            //The (firmware, pathlength, integration time, etc). They last 22 characters
            //Double data, such as path length, integration time, and time and date
            // \n\rJALROBEX LPV *Firmware Version* DEVICE = *Device name* SERIAL NO = *Serial Number*
            // \n\rFIRMWARE_DATE = 10/31/2011 TIME = 21:02
            // \n\rINTEGRATION TIME   = 03
            // \n\rCYCLE TIME (MIN)   = 20
            // \n\rCYCLE START (H,M,S)= 00:06:00
            // \n\rGAIN               = 64
            // \n\rLAMP CALIBRATION   = 1043
            // \n\rPATH LENGTH METERS = 1500
            // \n\rPATH SCALE         = Long
            // \n\rANALOG OUTPUT MODE = Bscat
            // \n\rOUTPUT MULTIPLIER  = 1
            // \n\rOUTPUT MODE 2      = Standard Deviation
            // \n\rVISUAL RANGE CONST = 2.000
            // \n\rPOST ON START      = YES
            // \n\rSUPPLY VOLTS       = 11.26
            #endregion

            #region Read Data
            deviceName = postList[0].Substring(13, 5);
            // Banner fields are cut at fixed offsets; a first line shorter than these offsets
            // makes Substring throw ArgumentOutOfRangeException.
            firmwareVersion = postList[0].Substring(20, 6);
            serialNumber = postList[0].Substring(27);

            #region Firmware Date
            // Packed digits from column 20 give the year offset from 2000, then month and day;
            // columns 28 and 30 give hour and minute. An impossible combination makes the DateTime
            // constructor throw.
            int year = Int32.Parse(postList[1].Substring(20, 2)) + 2000;
            int month = Int32.Parse(postList[1].Substring(22, 2));
            int day = Int32.Parse(postList[1].Substring(24, 2));
            int hour = Int32.Parse(postList[1].Substring(28, 2));
            int minute = Int32.Parse(postList[1].Substring(30, 2));
            date = new DateTime(year, month, day, hour, minute, 0);
            #endregion

            integrationTime = Int32.Parse(postList[2].Substring(20, 2));
            cycleTime = postList[3].Substring(20);

            #region Cycle Start Time
            // Hours, minutes and seconds are packed as two digits each at columns 20, 22 and 24.
            hour = Int32.Parse(postList[4].Substring(20, 2));
            minute = Int32.Parse(postList[4].Substring(22, 2));
            int second = Int32.Parse(postList[4].Substring(24, 2));
            cycleStartTime = new TimeSpan(hour, minute, second);
            #endregion

            // The printed multiplier maps to an enum member; any value other than 1, 2, 4, 8, 16,
            // 32 or 64 throws after the earlier fields are already updated.
            int gainValue = Int32.Parse(postList[5].Substring(20));
            switch (gainValue)
            {
                case 1:
                    gain = ValidGainValues.X1;
                    break;
                case 2:
                    gain = ValidGainValues.X2;
                    break;
                case 4:
                    gain = ValidGainValues.X4;
                    break;
                case 8:
                    gain = ValidGainValues.X8;
                    break;
                case 16:
                    gain = ValidGainValues.X16;
                    break;
                case 32:
                    gain = ValidGainValues.X32;
                    break;
                case 64:
                    gain = ValidGainValues.X64;
                    break;
                default:
                    throw new ArgumentOutOfRangeException("Gain", gainValue, "Gain is not a valid gain value.");
            }

            // Takes the rest of the line; Int32.Parse allows surrounding spaces but nothing else.
            lampCalibration = Int32.Parse(postList[6].Substring(20));

            //Path length. The label may hold METERS, so the unit is looked for from column 20 on;
            //the value runs up to it, or to the end of the line when there is none.
            int index = postList[7].IndexOf('M', 20);
            // If columns 20 onward read "1500 M", the M is at index 25, so Substring(20, 5) is
            // "1500 ", which parses as 1500.
            pathLength = Int32.Parse(index < 0 ? postList[7].Substring(20) : postList[7].Substring(20, index - 20));

            //Path scale. We would prefer to let device return enum value so we don't have to
            //worry about converting to case, but LabVIEW was doing this. 
            string nextInput = postList[8].Substring(20);
            // The match is a case-sensitive substring test, so "long" in lower case would throw
            // below.
            if (nextInput.Contains("Long"))
            {
                pathScale = PathScaleOptions.Long;
            }
            else if (nextInput.Contains("Short"))
            {
                pathScale = PathScaleOptions.Short;
            }
            else
            {
                throw new ArgumentOutOfRangeException("PathScale", nextInput, "Path Scale returned from device was not long or short.");
            }

            //Analog Output Mode
            nextInput = postList[9].Substring(20);
            // "Count" is tested first; a value matching none of the three names throws.
            if (nextInput.Contains("Count"))
            {
                a1Output = AnalogOutputModes1.Count;
            }
            else if (nextInput.Contains("Bscat") || nextInput.Contains("Bext"))
            {
                // Both spellings map to the one Bext member.
                a1Output = AnalogOutputModes1.Bext;
            }
            else if (nextInput.Contains("Visual Range"))
            {
                a1Output = AnalogOutputModes1.Visual_Range;
            }
            else
            {
                throw new ArgumentOutOfRangeException("A1Output", nextInput, "Device did not return an acceptable value for Analog Output Mode");
            }

            //A1 Multipiler
            a1Multiplier = Int32.Parse(postList[10].Substring(20));

            //Analog Output Mode 2
            nextInput = postList[11].Substring(20);
            // Only "Standard" and "Chart" are recognised, both case-sensitive.
            if (nextInput.Contains("Standard"))
            {
                a2Output = AnalogOutputModes2.Standard_Deviation;
            }
            else if(nextInput.Contains("Chart"))
            {
                a2Output = AnalogOutputModes2.Chart_Recorder;
            }
            else
            {
                throw new ArgumentOutOfRangeException("A2Output", nextInput, "Device did not return an acceptable value for Analog Output Mode");
            }

            //VR constant
            vr_Constant = Single.Parse(postList[12].Substring(20));

            //Post on start
            if (postList[13].Contains("YES"))
            {
                postAtStart = true;
            }
            else
            {
                // The whole line is searched for YES, and any line without it reads as false
                // instead of throwing like the other fields.
                postAtStart = false;
            }

            //Voltage
            supplyVolts = Double.Parse(postList[14].Substring(20));

            #endregion
        }

        /// <summary>
        /// Discards unread input and unsent output; every command path calls it before writing so
        /// replies are not mixed with older bytes.
        /// </summary>
        private void ClearBuffers()
        {
            mySerialPort.DiscardInBuffer();
            mySerialPort.DiscardOutBuffer();
        }

        /// <summary>
        /// Returns what has arrived, or "" when nothing has. Mono's ReadExisting waits for input up
        /// to ReadTimeout (forever by default) and then throws TimeoutException, instead of
        /// returning "" at once.
        /// </summary>
        private string ReadAvailable()
        {
            // Non-blocking: callers sleep first so the reply has time to arrive, then poll with
            // this.
            return mySerialPort.BytesToRead > 0 ? mySerialPort.ReadExisting() : "";
        }

        /// <summary>
        /// Writes exactly seven characters from cmd, waits 200 ms, and reads no reply; the device's
        /// answer shows only in the refreshed POST. If serial mode had to be entered first, the
        /// device stays in it and the receive thread stays stopped until
        /// ExitSerialLoopEnterMainRoutine runs.
        /// </summary>
        private void UpdateDeviceProperty(char[] cmd, bool RefreshPostData)
        {
            if (!Connected)
                throw new ApplicationException("You must Connect before you can request a POST");

            if (!SerialMode)
            {
                EnterSerialMode();
            }

            ClearBuffers();
            mySerialPort.Write(cmd, 0, 7);
            Thread.Sleep(200);

            // When true, the cached getters are refreshed from the device; the Date setter passes
            // false for its first three commands and true only for the last.
            if (RefreshPostData)
            {
                ProcessPostData();
            }
        }

        #region Event Helper Methods
        private void ReceiveIncomingData()
        {
            // Closes a writer left by an earlier thread before this thread opens its own.
            if (myStreamWriter != null)
            {
                myStreamWriter.Close();
            }
            if (myStreamReader != null)
            {
                myStreamReader = null;
            }
            // SerialPort.ReadTimeout is in milliseconds, so this setting bounds how long a stop
            // request waits for the loop to notice ExitReceiveThread.
            mySerialPort.ReadTimeout = Int32.Parse(Settings.Default.SerialTimeout);
            // Appends to the log. AutoFlush pushes each line to disk at once, so OpenLogFile,
            // which opens the file with read-write sharing, sees it.
            myStreamWriter = new StreamWriter(Settings.Default.CurrentLogFilePath, true);
            myStreamWriter.AutoFlush = true;
            while (!ExitReceiveThread)
            {
                try
                {
                    // The line is stored in the shared field before logging, because DataReady
                    // handlers read it from there.
                    ReceivedData = mySerialPort.ReadLine();
                    myStreamWriter.WriteLine(ReceivedData);
                    // Raised on this worker thread; WinForms handlers must marshal to the UI
                    // thread before touching controls.
                    DataReady(this, EventArgs.Empty);
                }
                catch (TimeoutException)
                {
                    // Nothing arrived within the read timeout: read again.
                }
                catch (Exception ex) when (!mySerialPort.IsOpen || ex is IOException || ex is ObjectDisposedException)
                {
                    // The port is closed or gone, or the log file can no longer be written, so
                    // every later pass would fail at once.
                    break;
                }
                catch (Exception)
                {
                    // A failure in a DataReady handler; the line is already logged.
                }
            }
            // Runs after the loop ends, whether by the stop flag or by the break above.
            myStreamWriter.Close();
            Trace.WriteLine("Exiting Read Thread");
        }

        private static void EndAsyncEvent(IAsyncResult iar)
        {

            var ar = (AsyncResult)iar;
            var invokedMethod = (EventHandler)ar.AsyncDelegate;

            try
            {
            invokedMethod.EndInvoke(iar);
            }
            catch
            {
                Console.WriteLine("An event listener went kaboom!");
            }
        }
        #endregion Event Helper Methods

        #region Properties
        #region NotDisplayable
        /// <summary>
        /// To open or close the port to the device. For settings the property to true, this
        /// method takes care of opening the port using serial port settings.
        /// </summary>
        [Browsable(false)]
        public bool Connected
        {
            get
            {
                // Reports only whether the port is open, not whether the device answers.
                return mySerialPort.IsOpen;
            }
            set
            {
                if (value) //Connect
                {
                    // Connecting again while the port is open is a no-op, and no new probe or POST
                    // is made.
                    if (Connected)
                    {
                        return;
                    }
                    try
                    {
                        // The port name is read from settings at each connect, so a changed
                        // setting applies on the next connect.
                        mySerialPort.PortName = Settings.Default.COMPortName;
                        mySerialPort.Open();
                        // A device found in serial mode has its POST read and no receive thread.
                        // Otherwise the thread is started and the cached POST fields keep their
                        // earlier values.
                        if (CheckIfInSerialMode())
                        {
                            inSerialMode = true;
                            ProcessPostData();
                            LPVStatusMessage = "Port Opened Successfully.";
                        }
                        else
                        {
                            inSerialMode = false;
                            StartReceivingData();
                        }

                    }
                    catch (InvalidOperationException)
                    {
                        // Only InvalidOperationException is reported as port-in-use; any other
                        // failure, including a POST that fails to parse, goes to the general
                        // handler below.
                        LPVStatusMessage = "The selected COM Port is already in use.";
                        throw new ApplicationException("The selected COM Port is already in use.");
                    }
                    catch (Exception ex)
                    {
                        // The port may have opened before the report failed; a failed connect leaves it closed.
                        mySerialPort.Close();
                        LPVStatusMessage = "Error Opening COM Port.";
                        // The original exception is kept as InnerException.
                        throw new ApplicationException("An error occurred while attempting to open the selected COM Port. " +
                            "Please verify that you have selected the correct port number.", ex);
                    }
                }
                else // Disconnect
                {
                    // Stops the receive thread before closing the port. ExitReceiveThread stays
                    // true here; StartReceivingData resets it on the next start.
                    if (ReceiveDataThread != null)
                    {
                        ExitReceiveThread = true;
                        if (ReceiveDataThread.IsAlive)
                        {
                            ReceiveDataThread.Join();
                        }
                    }
                    // The thread stop above runs even when the port is already closed; only the
                    // Close is skipped.
                    if (Connected == false)
                    {
                        return;
                    }
                    // The device is not told to leave serial mode; the next connect finds its mode
                    // with CheckIfInSerialMode.
                    mySerialPort.Close();
                }
            }
        }

        /// <summary>
        /// To put the device into serial mode
        /// </summary>
        [Browsable(false)]
        public bool SerialMode
        {
            get
            {
                // A closed port always reads as false, and the cached flag is cleared as a side
                // effect.
                if (!Connected)
                {
                    inSerialMode = false;
                }
                return inSerialMode;
            }
        }

        /// <summary>
        /// Sets the serial number of the device. Typically, this value can only be altered by technicians
        /// with qualified keys.
        /// </summary>
        /// <param name="NewSN">Any integer between 0 and 999.</param>
        /// <param name="pwd">Any string space padded for 32 characters</param>
        public void SetSerialNumber(int NewSN, string pwd)
        {
            // Throws unless pwd equals this fixed string exactly; no command is sent.
            if (pwd != "TECHNICIAN_PASSWORD_PLACEHOLDER")
            {
                throw new ApplicationException("Invalid Password");
            }

            if (NewSN < 0 || NewSN > 999)
            {
                throw new ArgumentOutOfRangeException("Serial Number must be between 0 and 999");
            }

            // Padded to three digits, so 7 becomes "007" and the command sent is "LNo007z", with
            // the seventh character left as 'z'.
            string NewSN_str = NewSN.ToString().PadLeft(3, '0');

            char[] cmd = {'L', 'z', 'z', 'z', 'z', 'z', 'z'};
            cmd[1] = 'N';
            cmd[2] = 'o';
            cmd[3] = NewSN_str[0];
            cmd[4] = NewSN_str[1];
            cmd[5] = NewSN_str[2];
            UpdateDeviceProperty(cmd, true);
            LPVStatusMessage = "Serial Number Successfully Changed.";

        }

        public void SyncClocks(TimeZoneInfo tz)
        {

            // Takes the zone's offset at the current instant, so daylight saving in effect now is
            // included. With an offset of −5 h and a UTC time of 15:30, 10:30 is sent.
            TimeSpan offset = tz.GetUtcOffset(DateTime.UtcNow);

            Date = DateTime.UtcNow.Add(offset);

        }
        #endregion NotDisplayable

        #region Read Only Device Properties
        /// <summary>
        /// Firmware version of device.
        /// </summary>
        [DisplayName("Firmware Version"), Category("Read Only Device Properties")]
        public string FirmwareVersion
        {
            get { return firmwareVersion; }
        }

        /// <summary>
        /// Name of device.
        /// </summary>
        [DisplayName("Device Name"), Category("Read Only Device Properties")]
        public string DeviceName
        {
            get { return deviceName; }
            
        }

        /// <summary>
        /// Serial Number of device
        /// </summary>
        [ReadOnly(true)]
        [DisplayName("Serial Number"), Category("Read Only Device Properties")]
        public string SerialNumber
        {
            get
            {
                return serialNumber;
            }
            set
            {
                
            }
        }

        /// <summary>
        /// Device Date
        /// </summary>
        [ReadOnly(true)]
        [DisplayName("Device Date/Time"), Category("Device Operation")]
        public DateTime Date
        {
            get
            {
                return date;
            }
            set
            {
                //R,T ->Date/time stuff mode
                //Y -> Year
                //D -> month and day
                //T -> hours and minutes
                char[] cmd = { 'L', 'z', 'z', 'z', 'z','z', 'z' };
                // Sends four separate commands in order: mode, year, month and day, then hour and
                // minute. cmd is reused, so positions not overwritten keep earlier characters.
                cmd[1] = 'R';
                UpdateDeviceProperty(cmd, false);
                cmd[1] = 'Y';
                // The last two digits of the four-digit year go to positions 5 and 6, while
                // positions 2 to 4 stay 'z'.
                cmd[5] = value.Year.ToString()[2];
                cmd[6] = value.Year.ToString()[3];
                UpdateDeviceProperty(cmd, false);
                cmd[1] = 'D';
                cmd[3] = value.Month.ToString().PadLeft(2, '0')[0];
                cmd[4] = value.Month.ToString().PadLeft(2, '0')[1];
                cmd[5] = value.Day.ToString().PadLeft(2, '0')[0];
                cmd[6] = value.Day.ToString().PadLeft(2, '0')[1];
                UpdateDeviceProperty(cmd, false);
                cmd[1] = 'T';
                // Two-digit hour and minute fill positions 3 to 6: hour 7 and minute 5 give
                // "LTz0705". Only this last command refreshes the POST.
                cmd[3] = value.Hour.ToString().PadLeft(2, '0')[0];
                cmd[4] = value.Hour.ToString().PadLeft(2, '0')[1];
                cmd[5] = value.Minute.ToString().PadLeft(2, '0')[0];
                cmd[6] = value.Minute.ToString().PadLeft(2, '0')[1];
                UpdateDeviceProperty(cmd, true);
            }
        }

        /// <summary>
        /// The number of minutes the frequency is averaged for one reading.
        /// </summary>
        [Category("Device Operation"), DisplayName("Integration Time")]
        public int IntegrationTime
        {
            get
            {
                return integrationTime;
            }
            set
            {
                //validate range
                if (value < 1 || value > 10)
                {
                    // Range 1 to 10 is checked before anything is sent.
                    throw new ArgumentOutOfRangeException("Integration Time", value, "Integration Time must be between 1 and 10");
                }
                char[] cmd = { 'L', 'z', 'z', 'z', 'z', 'z', 'z' };
                cmd[1] = 'I';
                // Two digits at positions 5 and 6: 3 gives "LIzzz03".
                cmd[5] = value.ToString().PadLeft(2, '0')[0];
                cmd[6] = value.ToString().PadLeft(2, '0')[1];
                UpdateDeviceProperty(cmd, true);
            }
        }

        /// <summary>
        /// Cycle Time
        /// </summary>
        [Category("Device Operation"), DisplayName("Cycle Time")]
        [TypeConverter(typeof(ValidCycleTimes))]
        public string CycleTime
        {
            get
            {
                return cycleTime;
            }
            set
            {
                // Position 6 is always '0' and positions 4 and 5 come from the chosen name: "4hr"
                // gives "Lczz240" and "Continuous" gives "Lczz000". The names match those
                // ValidCycleTimes offers, and any other string throws.
                char[] cmd = { 'L', 'c', 'z', 'z', 'z', 'z', '0' };
                switch (value)
                {
                    case "20m":
                        cmd[4] = '0';
                        cmd[5] = '2';
                        break;
                    case "1hr":
                        cmd[4] = '0';
                        cmd[5] = '6';
                        break;
                    case "2hr":
                        cmd[4] = '1';
                        cmd[5] = '2';
                        break;
                    case "4hr":
                        cmd[4] = '2';
                        cmd[5] = '4';
                        break;
                    case "Continuous":
                        cmd[4] = '0';
                        cmd[5] = '0';
                        break;
                    default:
                        throw new ArgumentOutOfRangeException("CycleTime", value, "Not in the valid range of times");
                }
                UpdateDeviceProperty(cmd, true);
            }
        }

        /// <summary>
        /// Cycle Start Time
        /// </summary>
        [Category("Device Operation"), DisplayName("Cycle Start Time")]
        public TimeSpan CycleStartTime
        {
            get
            {
                return cycleStartTime;
            }
            set
            {
                char[] cmd = { 'L', 'z', 'z', 'z', 'z', 'z', 'z' };
                cmd[1] = 'x';
                // Hours and minutes each take two digits. TimeSpan.Hours is 0 to 23, so a days
                // component is dropped.
                string str = value.Hours.ToString("00");
                cmd[2] = str[0];
                cmd[3] = str[1];

                str = value.Minutes.ToString("00");
                cmd[4] = str[0];
                cmd[5] = str[1];

                // Only the tens digit of the seconds is sent: 06:00:45 gives "Lx06004", and the
                // units digit is dropped.
                int sec = value.Seconds / 10;
                string str1 = sec.ToString();
                if (str1.Length > 1)
                {
                    throw new ApplicationException("Invalid time. Seconds can not be greater than 60.");
                }
                cmd[6] = str1[0];

                UpdateDeviceProperty(cmd, true);
            }
        }

        /// <summary>
        /// Receiver gain measurement variable.
        /// </summary>
        [DisplayName("Receiver Gain"), Category("Device Operation")]
        public ValidGainValues Gain
        {
            get
            {
                return gain;
            }
            set
            {
                char[] cmd = { 'L', 'z', 'z', 'z', 'z', 'z', 'z' };
                cmd[1] = 'G';
                // The reverse of the mapping in ProcessPostData, written as two digits at
                // positions 5 and 6: X16 gives "LGzzz16".
                switch (value)
                {
                    case ValidGainValues.X1:
                        cmd[5] = '0';
                        cmd[6] = '1';
                        break;
                    case ValidGainValues.X2:
                        cmd[5] = '0';
                        cmd[6] = '2';
                        break;
                    case ValidGainValues.X4:
                        cmd[5] = '0';
                        cmd[6] = '4';
                        break;
                    case ValidGainValues.X8:
                        cmd[5] = '0';
                        cmd[6] = '8';
                        break;
                    case ValidGainValues.X16:
                        cmd[5] = '1';
                        cmd[6] = '6';
                        break;
                    case ValidGainValues.X32:
                        cmd[5] = '3';
                        cmd[6] = '2';
                        break;
                    case ValidGainValues.X64:
                        cmd[5] = '6';
                        cmd[6] = '4';
                        break;
                    default:
                        throw new ArgumentOutOfRangeException("Gain", value, "Gain is not a valid gain value.");
                }
                UpdateDeviceProperty(cmd, true);
            }
        }

        /// <summary>
        /// Holds the calibration value for the transmitter.
        /// </summary>
        [Category("Device Operation"), DisplayName("Lamp Calibration Number")]
        public int LampCalibration
        {
            get
            {
                return lampCalibration;
            }
            set
            {
                //validate range
                if (value < 200 || value > 9999)
                {
                    throw new ArgumentOutOfRangeException("Lamp Calibration", value, "Lamp Calibration Constant must be between 200 and 9999");
                }
                char[] cmd = { 'L', 'z', 'z', 'z', 'z', 'z', 'z' };
                cmd[1] = 'C';
                // Padded to five digits at positions 2 to 6: 1043 gives "LC01043".
                cmd[2] = value.ToString().PadLeft(5, '0')[0];
                cmd[3] = value.ToString().PadLeft(5, '0')[1];
                cmd[4] = value.ToString().PadLeft(5, '0')[2];
                cmd[5] = value.ToString().PadLeft(5, '0')[3];
                cmd[6] = value.ToString().PadLeft(5, '0')[4];
                UpdateDeviceProperty(cmd, true);
            }
        }

        /// <summary>
        /// Holds the path length for the site.
        /// </summary>
        [DisplayName("Path Length"), Category("Site Path Settings")]
        public int PathLength
        {
            get
            {
                return pathLength;
            }
            set
            {
                //validate range
                if (value < 100 || value > 20000)
                {
                    throw new ArgumentOutOfRangeException("Path Length", value, "Path Length must be between 100 and 20000");
                }
                char[] cmd = { 'L', 'z', 'z', 'z', 'z', 'z', 'z' };
                cmd[1] = 'P';
                // Padded to five digits: 1500 gives "LP01500", and the maximum 20000 fills all
                // five as "LP20000".
                cmd[2] = value.ToString().PadLeft(5, '0')[0];
                cmd[3] = value.ToString().PadLeft(5, '0')[1];
                cmd[4] = value.ToString().PadLeft(5, '0')[2];
                cmd[5] = value.ToString().PadLeft(5, '0')[3];
                cmd[6] = value.ToString().PadLeft(5, '0')[4];
                UpdateDeviceProperty(cmd, true);
            }
        }

        /// <summary>
        /// Changing this setting modifies the computation of the Count according to the site path length.
        /// For path lengths greater than 3km select "Long". For shorter site paths select "Short"
        /// </summary>
        [Description("Changing this setting modifies the computation of the Count according to the site path length. For path lengths" +
            " greater than 3km select 'Long'. For shorter site paths select 'Short'.")]
        [DisplayName("Path Scale"), Category("Site Path Settings")]
        public PathScaleOptions PathScale
        {
            get
            {
                return pathScale;
            }
            set
            {
                char[] cmd = { 'L', 'z', 'z', 'z', 'z', 'z', 'z' };
                cmd[1] = 'S';
                switch (value)
                {
                    // Long sends "LSzz064" and Short sends "LSzz256".
                    case PathScaleOptions.Long:
                        cmd[4] = '0';
                        cmd[5] = '6';
                        cmd[6] = '4';
                        break;
                    case PathScaleOptions.Short:
                        cmd[4] = '2';
                        cmd[5] = '5';
                        cmd[6] = '6';
                        break;
                }
                UpdateDeviceProperty(cmd, true);
            }
        }

        /// <summary>
        /// Allows client to select output mode of Analog Output 1
        /// </summary>
        [Description("Use this property to select which measurement is to be read at Analog Output 1."), 
        DisplayName("Analog Output 1 Mode"), Category("Analog Output Settings")]
        public AnalogOutputModes1 A1Output
        {
            get
            {
                return a1Output;
            }
            set
            {
                char[] cmd = { 'L', 'z', 'z', 'z', 'z', 'z', 'z' };
                cmd[1] = 'O';
                // Position 6 carries '1', '2' or '3', which is one more than each enum member's
                // numeric value, so the mapping is explicit rather than a cast.
                switch (value)
                {
                    case AnalogOutputModes1.Count:
                        cmd[6] = '1';
                        break;
                    case AnalogOutputModes1.Bext:
                        cmd[6] = '2';
                        break;
                    case AnalogOutputModes1.Visual_Range:
                        cmd[6] = '3';
                        break;
                }
                UpdateDeviceProperty(cmd, true);
            }
        }

        /// <summary>
        /// Multiples the A1Output by a factor of (1,10)
        /// </summary>
        [DisplayName("Analog Output 1 Multiplier"), TypeConverter(typeof(ValidAnalogMultipilers)), Category("Analog Output Settings"),
        Description("Use this property to scale up the Analog Output 1 by 10.")]
        public int A1Multiplier
        {
            get
            {
                return a1Multiplier;
            }
            set
            {
                char[] cmd = { 'L', 'M', 'z', 'z', 'z', '0', '0' };
                // Exactly 10 sends "LMzzz10", and any other value, not only 1, sends "LMzzz01".
                if (value == 10)
                {
                    cmd[5] = '1';
                }
                else
                {
                    cmd[6] = '1';
                }
                UpdateDeviceProperty(cmd, true);
            }
        }

        /// <summary>
        /// Allows the client to select the output mode of Analog Output 2
        /// </summary>
        [Description("Use this property to select which measurement is to be read at Analog Output 2."), Category("Analog Output Settings"),
        DisplayName("Analog Output 2 Mode")]
        public AnalogOutputModes2 A2Output
        {
            get
            {
                return a2Output;
            }
            set
            {
                char[] cmd = { 'L', 'z', 'z', 'z', 'z', 'z', 'z' };
                cmd[1] = 'o';
                // Uses a lowercase 'o', distinct from the 'O' command for Analog Output 1;
                // Standard_Deviation sends '1' and Chart_Recorder '2'.
                switch (value)
                {
                    case AnalogOutputModes2.Standard_Deviation:
                        cmd[6] = '1';
                        break;
                    case AnalogOutputModes2.Chart_Recorder:
                        cmd[6] = '2';
                        break;
                }
                UpdateDeviceProperty(cmd, true);
            }
        }

        /// <summary>
        /// Sets the channel 2 equation variable for mode 2
        /// </summary>
        [Description("Use this to adjust the constant used to calculate the Visual Range."), Category("Device Operation"), DisplayName("Visual Range Constant")]
        public float VR_Constant
        {
            get
            {
                return vr_Constant;
            }
            set
            {
                if (value < 1.0 || value > 5.0)
                {
                    throw new ArgumentOutOfRangeException("Visual Range Constant", value, "Must be between 1.00 and 5.00");
                }

                // The range check leaves one digit before the separator, so the "0.000" text
                // always has five characters. Characters 0, 2, 3 and 4 skip the separator: 2.5
                // becomes "2.500", which is sent as "LVz2500".
                string str = value.ToString("0.000");
                char[] cmd = { 'L', 'z', 'z', 'z', 'z', 'z', 'z' };
                cmd[1] = 'V';
                cmd[3] = str[0];
                cmd[4] = str[2];
                cmd[5] = str[3];
                cmd[6] = str[4];
                UpdateDeviceProperty(cmd, true);
            }
        }

        /// <summary>
        /// Setting this property to true will cause the device to output the post data at the start of the main program
        /// </summary>
        [Description("Setting this property to true will cause the device to output the post data at the start of the main program."), 
        DisplayName("Post On Start"), Category("Device Operation")]
        public bool PostAtStart
        {
            get
            {
                return postAtStart;
            }
            set
            {
                char[] cmd = { 'L', 'z', 'z', 'z', 'z', 'z', 'z' };
                cmd[1] = 'U';
                // Sends '1' or '0' at position 6, and the value read back comes from the YES test
                // in ProcessPostData.
                if (value)
                {
                    cmd[6] = '1';
                }
                else
                {
                    cmd[6] = '0';
                }
                UpdateDeviceProperty(cmd, true);
            }
        }

        /// <summary>
        /// Current DC supply voltage being used to power device.
        /// </summary>
        [DisplayName("Power Supply DC Voltage"), Category("Read Only Device Properties")]
        public double SupplyVoltage
        {
            get
            {
                // Read only from the POST, so it changes only when a POST is parsed, not while the
                // receive thread runs.
                return supplyVolts;
            }
        }
        #endregion Read Only Device Properties

        /// <summary>
        /// Hidden from the property grid. The value is stored as a string and saved at once;
        /// SyncClocks does not read it, so callers pass their own TimeZoneInfo.
        /// </summary>
        [Browsable(false)]
        public string SiteTimeZone
        {
            get
            {
                return Settings.Default.SiteTimeZone;
            }
            set
            {
                Settings.Default.SiteTimeZone = value;
                Settings.Default.Save();
            }
        }
        #endregion Get Seters

        #region Enumerations

        /// <summary>
        /// These numeric values are never sent; the A1Output setter maps each member to its own
        /// digit.
        /// </summary>
        public enum AnalogOutputModes1
        {
            Count=0x00,
            Bext=0x01,
            Visual_Range = 0x02
        }

        public enum AnalogOutputModes2
        {
            Standard_Deviation = 0x00,
            Chart_Recorder = 0x01
        }

        public enum PathScaleOptions
        {
            Long,
            Short
        }

        /// <summary>
        /// Members are ordinal 0 to 6, not the multiplier: (int)X16 is 4, so the Gain setter and
        /// ProcessPostData map each member explicitly.
        /// </summary>
        public enum ValidGainValues
        {
            X1,
            X2,
            X4,
            X8,
            X16,
            X32,
            X64
        }

        #endregion Enumerations
    }
        #region TypeConverters

    /// <summary>
    /// Supplies the five CycleTime names as a drop-down in a property grid.
    /// GetStandardValuesExclusive keeps its default of false, so free text can still be typed, and
    /// the setter throws on anything else.
    /// </summary>
    public class ValidCycleTimes : StringConverter
    {
        public override bool GetStandardValuesSupported(ITypeDescriptorContext context)
        {
            return true;
        }

        public override TypeConverter.StandardValuesCollection GetStandardValues(ITypeDescriptorContext context)
        {
            return new TypeConverter.StandardValuesCollection(new[] { "20m","1hr","2hr","4hr","Continuous" });
        }
    }

    /// <summary>
    /// Offers 1 and 10, the two values the A1Multiplier setter distinguishes; it treats every value
    /// other than 10 as 1.
    /// </summary>
    public class ValidAnalogMultipilers : Int16Converter
    {
        public override bool GetStandardValuesSupported(ITypeDescriptorContext context)
        {
            return true;
        }

        public override TypeConverter.StandardValuesCollection GetStandardValues(ITypeDescriptorContext context)
        {
            return new TypeConverter.StandardValuesCollection(new[] { 1, 10 });
        }
    }

    #endregion TypeConverters
}
