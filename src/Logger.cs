using System.IO;
using System.IO.Ports;

namespace LPVControl_DotNET
{
    /// <summary>
    /// This class acts as a singleton logger for the LPV class.
    /// </summary>
    class Logger
    {
        string LogFileName = "";
        string LogFilePath = "";
        string TempLogFilePath = "";
        string TempLogFileName = "LPV_NET_TempData.txt";
        //file state indicates apporpriate path
        //0 => file not opened, resume logging
        //1 => file is opened, already logged data, resume logging
        //2 => file was opened and data not yet logged, log to new file
        //3 => no file opened, temp file begined. When file is opened, resume logging
        //4 => no file opened and data has already been logged to temp file
        short logFileState;
        StreamWriter LogStreamWriter;
        private static Logger myLogger;
        SerialPort Port;

        /// <summary>
        /// Private so that instances come only from GetInstance.
        /// </summary>
        private Logger(SerialPort somePort)
        {
            Port = somePort;
        }

        /// <summary>
        /// Current state of the log file.
        /// </summary>
        public short LogFileState
        {
            get { return logFileState; }
        }

        /// <summary>
        /// Returns the one shared instance. The port is stored only on the first call, and later
        /// calls ignore their argument.
        /// </summary>
        public static Logger GetInstance(SerialPort somePort)
        {
            if (myLogger == null)
            {
                myLogger = new Logger(somePort);
                return myLogger;
            }
            else
            {
                return myLogger;
            }
        }

        public void LogData(string data)
        {
            if (LogStreamWriter == null)
            {
                // Appends to the file picked with OpenLogFile, or to the temporary file until one is.
                LogStreamWriter = new StreamWriter(LogFilePath != "" ? LogFilePath : TempLogFileName, true);
            }
            LogStreamWriter.WriteLine(data);
            // Flushing after every line puts each reading on disk at once, at the cost of one
            // write per line.
            LogStreamWriter.Flush();
        }

        private void ValidateLogFile()
        {
        }

        public void OpenLogFile()
        {
            System.Windows.Forms.OpenFileDialog ofd = new System.Windows.Forms.OpenFileDialog();
            ofd.ShowDialog();
            if (ofd.SafeFileName != "")
            {
                LogFileName = ofd.SafeFileName;
                // The full path, so the file is found whatever the working directory.
                LogFilePath = ofd.FileName;
            }
        }

        public void StartNewLogFile()
        {

        }

        public void StartResumeLogging()
        {
           
        }

        public void StopLoggingData()
        {
           
        }
    }
}
