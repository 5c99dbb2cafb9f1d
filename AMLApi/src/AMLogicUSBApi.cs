using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using System;
using System.ComponentModel;

namespace AMLApi
{
    public class AMLogicUSBApi : Component
    {
        string LogFile;
        string updatePath = AppDomain.CurrentDomain.BaseDirectory + "bin\\update.exe";
        bool Occupied = false,
            LogOutput = true;
        long CharCount = 90;
        System.Windows.Forms.Timer EventInit = new System.Windows.Forms.Timer();

        public AMLogicUSBApi()
        {
            // One log file is used per instance, named by its start minute, for example
            // AMLApi_05-03-2024 14.07_log.txt.
            LogFile = AppDomain.CurrentDomain.BaseDirectory + "Logs\\AMLApi_" + DateTime.Now.ToString("dd-MM-yyyy HH.mm") + "_log.txt";
            EventInit.Interval = 750;
            EventInit.Tick += new System.EventHandler(OnEventInitTick);
            EventInit.Enabled = true;
        }

        /// <summary>
        /// Specify the path of the update.exe (if it isn't already in BaseDir)
        /// </summary>
        public string UpdatePath
        {
            get { return updatePath; }
            set
            {
                // A path that is missing or not an existing file is rejected; the current path
                // stays as it is, since callers add the quotes.
                if (value != null && !string.IsNullOrWhiteSpace(value) && File.Exists(value))
                    updatePath = value;
            }
        }

        #region Log
        /// <summary>
        /// Save log to file, add new line with "\n"
        /// </summary>
        /// <param name="lines">Line to save throw NL</param>
        public void Logger(string lines)
        {
            if (!Directory.Exists(AppDomain.CurrentDomain.BaseDirectory + "Logs"))
                Directory.CreateDirectory(AppDomain.CurrentDomain.BaseDirectory + "Logs");
            StreamWriter writer = new StreamWriter(LogFile, true);
            writer.WriteLine(lines);
            writer.Close();
        }
        #endregion

        #region Imported & private code
        string BackgroundShell(string executable, string command)
        {
            if (LogOutput) this.Logger("Shell exec: " + executable + " " + command);
            string output = "";
            Thread shell = new Thread(() =>
            {
                ProcessStartInfo PS = new ProcessStartInfo(executable, command)
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardOutput = true,
                    WindowStyle = ProcessWindowStyle.Hidden,
                };
                // The callers wrap the path in quotes; Mono's Process.Start refuses a quoted file
                // name, so the quotes are taken off here.
                PS.FileName = PS.FileName.Trim('"');

                Process process = new Process
                {
                    StartInfo = PS
                };

                //start the process and wait for it to exit
                // A tool that cannot be started gives its error as the output.
                try { process.Start(); }
                catch (Win32Exception e) { output = e.Message; return; }
                // The output is read before the wait, so a tool that fills the redirected pipe
                // buffer is not left blocked on write.

                //capture the output
                output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();

                //close the process
                process.Dispose();
            });
            shell.Start();
            while (shell.IsAlive) Application.DoEvents();
            if (LogOutput) Logger(output);
            return output.Replace("\r\n", "\n");
        }

        static string EscapeArgument(string value)
        {
            // Quotes are stripped so a name or path cannot close the surrounding quotes and add
            // extra arguments. A null value becomes empty.
            return (value ?? "").Replace("\"", "");
        }

        /// <summary>
        /// API to Burn a partition in the firmware image. The partiton must be present in storage configuration file
        /// </summary>
        /// <param name="deviceIndex">Device index: 0 ~9</param>
        /// <param name="partitionName">Partition name defined in storage configuration file</param>
        /// <param name="filePath">Binary file full path</param>
        /// <returns>If successful console output</returns>
        public string BurnPartition(int deviceIndex, string partitionName, string filePath)
        {
            while (Occupied) Application.DoEvents();
            Occupied = true;
            // Released only when this burn's shell call returns, not by the polling's scans.
            string output = BackgroundShell("\"" + updatePath + "\"", " partition dev" + deviceIndex + " \"" + EscapeArgument(partitionName) + "\" \"" + EscapeArgument(filePath) + "\"");
            Occupied = false;
            return output;
        }
        public string Scan
        {
            get
            {
                return BackgroundShell("\"" + updatePath + "\"", " scan mptool");
            }
        }
        public void AwaitConnection()
        {
            // Blocks the caller, launching a scan repeatedly until one reports a "-port" entry.
            while (!BackgroundShell("\"" + updatePath + "\"", " scan mptool").Contains("-port"))
                Application.DoEvents();
        }
        public string Devices()
        {
            var buf = "";
            var txt = BackgroundShell("\"" + updatePath + "\"", " scan mptool").Replace("\r\n", "\n").Split('\n');
            // Only lines containing ".USB" are kept, each ending with ';'. The result is an empty
            // string when no device is found.
            foreach (var item in txt)
                if (item.Contains(".USB"))
                    buf += item + ";";
            return buf;
        }

        void OnEventInitTick(object sender, EventArgs e)
        {
            // Polling runs every 750 ms, so logging is switched off here to keep the log from
            // filling with scan output.
            LogOutput = false;
            // Device changes are inferred only from the scan output growing or shrinking against
            // the previous tick's length. The first baseline of 90 characters is a fixed guess.
            // Each comparison launches a fresh scan, so up to three processes run per tick.
            if (BackgroundShell("\"" + updatePath + "\"", " scan mptool").Length > CharCount)
                OnDeviceAdded();
            else if (BackgroundShell("\"" + updatePath + "\"", " scan mptool").Length < CharCount)
                OnDeviceRemoved();
            CharCount = BackgroundShell("\"" + updatePath + "\"", " scan mptool").Length;
            LogOutput = true;
        }

        protected override void Dispose(bool disposing)
        {
            // Stops the polling along with the component.
            if (disposing)
                EventInit.Dispose();
            base.Dispose(disposing);
        }
        #endregion

        #region Events
        #region DeviceAdded
        public event EventHandler DeviceAdded;

        protected virtual void OnDeviceAdded()
        {
            DeviceAdded?.Invoke(this, new EventArgs());
        }
        #endregion

        #region DeviceRemoved
        public event EventHandler DeviceRemoved;

        protected virtual void OnDeviceRemoved()
        {
            DeviceRemoved?.Invoke(this, new EventArgs());
        }
        #endregion
        #endregion
    }
}
