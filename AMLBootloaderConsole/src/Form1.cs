/*
 * A terminal is emulated inside a rich text box. The last line of text holds a prompt followed by
 * what the user types. On Return, the text after the prompt is either handled locally (protocol
 * switch, help, script) or passed to a command-line tool under bin, and the tool's output and a
 * fresh prompt are appended. startLineSyntax is the shared mode state: it is both the shown prompt
 * and what Contains("fastboot")/Contains("uboot") checks dispatch on, and execPath is changed with
 * it. Tools run on a worker thread while the UI thread keeps pumping messages.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using AMLApi;
using System.Diagnostics;
using System.Threading;
using System.IO;


namespace AMLBootloaderConsole
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Prompt and current mode at once. Every dispatch tests whether it contains "fastboot" or
        /// "uboot", so a new prompt must keep one of those words.
        /// </summary>
        String startLineSyntax = "root@uboot:~#";
        AMLogicUSBApi USBDevice = new AMLogicUSBApi();
        bool Occupied = false;
        /// <summary>
        /// Tool that ordinary commands are passed to. The two init branches change it together with
        /// the prompt.
        /// </summary>
        String execPath = AppDomain.CurrentDomain.BaseDirectory + "bin\\update.exe";

        public Form1()
        {
            InitializeComponent();
            richTextBox1.Text = 	"*************************************************************\n" +
                                    "* Amlogic bootloader console.\n" +
                                    "* By Ricky Cydafen\n" +
									"*\n" +
									"* To change between Amlogic protocol and Fastboot protocol\n" +
									"* Type \"init amlogic\" or \"init fastboot\"\n" +
									"* To run a script for automated processing use \"run myScript\"\n" +
                                    "* The script must be in the same directory as this app\n" +
									"*\n" +
                                    "* Amlogic protocol has limited output due to the design.\n" +
                                    "* Type \"help\" for options.";
        }

        private void AwaitingDevice()
        {
            richTextBox1.Text = richTextBox1.Text + "\n\nWaiting for device..\n\n";
            // AwaitConnection is called only when Devices() returns null, empty or whitespace.
            if (String.IsNullOrWhiteSpace(USBDevice.Devices()) == true)
            {
                USBDevice.AwaitConnection();
            }
        }

        private void Form1_Shown(object sender, EventArgs e)
        {
            AwaitingDevice();
            // ScrollToEnd(true) types a space after the prompt, giving the "prompt " form that the
            // Return and Backspace checks expect.
            richTextBox1.Text = richTextBox1.Text + startLineSyntax;
            ScrollToEnd(true);
        }
        private void richTextBox1_KeyDown(object sender, KeyEventArgs e)
        {
            // Up, Down and Ctrl are swallowed so the caret is not moved off the input line.
            if (e.KeyCode == Keys.Down)
            {
                e.Handled = true;
            }
            else if (e.KeyCode == Keys.Up)
            {
                e.Handled = true;
            }
            else if (e.KeyCode == Keys.ControlKey)
            {
                e.Handled = true;
            }
            else if (e.KeyCode == Keys.Back || e.KeyCode == Keys.Left)
            {
                // A last line one longer than the prompt means nothing has been typed after
                // "prompt ". With "root@uboot:~#" (13 chars), a 14-char line blocks Backspace and
                // Left.
                int lenght = richTextBox1.Text.Split(new char[] { '\n' }).Last().Length;
                if (lenght == startLineSyntax.Length + 1)
                {
                    e.Handled = true;
                    // Handled alone does not stop the key's character from deleting the space.
                    e.SuppressKeyPress = true;
                }
            }
           else if (e.KeyCode == Keys.Return)
            {
                string getLastLine = richTextBox1.Text.Split(new char[] { '\n' }).Last();
                // Strips "prompt " to get the command, e.g. "root@uboot:~# printenv" gives
                // "printenv".
                string cmd = getLastLine.Replace(startLineSyntax + " ", "");

                richTextBox1.Text = richTextBox1.Text + "\n";

                // The != test means "init fastboot" typed while already in fastboot mode falls
                // through to the final else and is passed to fastboot.exe as a command.
                if (cmd == "init fastboot" && startLineSyntax != "root@fastboot:~#")
                {
                    startLineSyntax = "root@fastboot:~#";
                    execPath = AppDomain.CurrentDomain.BaseDirectory + "bin\\fastboot.exe";
                    // The switch is still sent through update.exe as a bulkcmd; only later
                    // commands go to fastboot.exe. Its output is discarded.
                    BackgroundShell(AppDomain.CurrentDomain.BaseDirectory + "bin\\update.exe", "bulkcmd \"fastboot\"");
                }
                else if (cmd == "init amlogic" && startLineSyntax != "root@uboot:~#")
                {
                    startLineSyntax = "root@uboot:~#";
                    execPath = AppDomain.CurrentDomain.BaseDirectory + "bin\\update.exe";
                    //Reboot the device to Amlogic usb state
                    BackgroundShell(AppDomain.CurrentDomain.BaseDirectory + "bin\\fastboot.exe", "reboot");
                }
                else if (cmd == "help")
                {
                    PrintHelp();
                }
                else if (cmd.Split(new char[0]).First() == "run")
                {
                    // The prompt and space come first, so each script line appended by RunScript
                    // forms a normal "prompt command" last line.
                    richTextBox1.Text = richTextBox1.Text + "\n" + startLineSyntax + " ";
                    // Splitting on an empty separator array splits on whitespace; the second word
                    // is the script name, or "" when none is given.
                    RunScript(cmd.Split(new char[0]).ElementAtOrDefault(1) ?? "");
                }
                else
                {
                    // In fastboot mode the command is passed verbatim; in uboot mode it is
                    // wrapped, e.g. printenv becomes: bulkcmd "printenv".
                    if (startLineSyntax.Contains("fastboot") == true)
                    {
                        richTextBox1.Text = richTextBox1.Text + BackgroundShell(execPath, cmd);
                    }
                    else if (startLineSyntax.Contains("uboot") == true)
                    {
                        richTextBox1.Text = richTextBox1.Text + BackgroundShell(execPath, "bulkcmd \"" + cmd + "\"");
                    }
                }
                // New prompt after the output. ScrollToEnd(true) then adds the trailing space.
                richTextBox1.Text = richTextBox1.Text + "\n" + startLineSyntax;
                ScrollToEnd(true);
                e.Handled = true;
                // Keeps the Return's line break out of the text, after the new prompt.
                e.SuppressKeyPress = true;
            }

        }

        /// <summary>
        /// The space is sent as a keystroke, so it arrives as typed input after the caret has been
        /// moved to the end.
        /// </summary>
        private void ScrollToEnd(Boolean addSpace)
        {
            richTextBox1.SelectionStart = richTextBox1.Text.Length;
            richTextBox1.ScrollToCaret();
            if (addSpace) { SendKeys.Send(" "); }
        }

        private void PrintHelp()
        {
            if (startLineSyntax.Contains("fastboot") == true)
            {
                richTextBox1.Text = richTextBox1.Text + File.ReadAllText(AppDomain.CurrentDomain.BaseDirectory + "docs\\fastboot.help");
            }
            else if (startLineSyntax.Contains("uboot") == true)
            {
                richTextBox1.Text = richTextBox1.Text + File.ReadAllText(AppDomain.CurrentDomain.BaseDirectory + "docs\\uboot.help");
            }
        }

        private void RunScript(String file)
        {
            // The script is looked up in the app's directory, as the banner says.
            file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file);
            if (!File.Exists(file))
            {
                richTextBox1.Text = richTextBox1.Text + "Script not found: " + file;
                return;
            }
            StreamReader myFile = new StreamReader(file);
            String fileLoc = myFile.ReadToEnd();
            // Windows line endings are normalised, so no line keeps a trailing '\r'.
            String[] fileLine = fileLoc.Replace("\r\n", "\n").Split(new char[] { '\n' });
            foreach (String line in fileLine)
            {
                // Only lines whose first character is '#' are skipped; "  # x" is still sent.
                if (!String.IsNullOrWhiteSpace(line) && !line.StartsWith("#"))
                {
                    richTextBox1.Text = richTextBox1.Text + line;
                    // SendWait waits until the Enter has been processed, so the KeyDown handler
                    // runs each line before the next one is appended.
                    SendKeys.SendWait("{ENTER}");
                }
            }
            myFile.Close();
            myFile.Dispose();
        }

        private String BackgroundShell(String executable, String command)
        {
            // Captured by the lambda, written on the worker thread, and read only after that
            // thread has ended.
            String output = "";
            Thread BackgroundShell = new Thread(() => {

            ProcessStartInfo bg = new ProcessStartInfo(executable, command);
            bg.UseShellExecute = false;
            bg.CreateNoWindow = true;
            bg.RedirectStandardOutput = true;
            bg.RedirectStandardError = true;
            bg.WindowStyle = ProcessWindowStyle.Hidden;
            Process proccess = new Process();
            proccess.StartInfo = bg;
            // A tool that cannot be started gives its error as the output.
            try { proccess.Start(); }
            catch (System.ComponentModel.Win32Exception ex) { output = ex.Message; return; }
            // Standard output, then standard error (where fastboot writes its answers), is read to
            // the end before WaitForExit, so a full pipe buffer cannot block the child while we
            // wait on it; the tools' answers are far shorter than a pipe buffer.
            output = proccess.StandardOutput.ReadToEnd();
            output += proccess.StandardError.ReadToEnd();
            proccess.WaitForExit();
            proccess.Dispose();
            });

            BackgroundShell.Start();
            // DoEvents keeps the window painting and taking input while the tool runs.
            while (BackgroundShell.IsAlive)
                Application.DoEvents();
            Occupied = false;
            // Line endings are normalised because the Return handler finds the last line by
            // splitting on '\n'.
            return output.Replace("\r\n", "\n");
        }

		//Focus behaves different with mouse operations. If the user clicks away, the focus gets lost.
        private void richTextBox1_Click(object sender, EventArgs e)
        {
            // Returns the caret to the end after a click, without adding a space.
            ScrollToEnd(false);
        }
    }
}
