/*
 * Runs the console's Form1 against Box and checks what its rich text box shows after each typed
 * command. The first test instance opens a single window and keeps it in static fields, so each
 * test starts from the prompt the previous one left. Dispose switches the box back out of fastboot
 * mode so the next test finds the uboot prompt. Type appends a command, sends Enter and pumps
 * messages until a fresh prompt ends the text.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
using AMLBootloaderConsole;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Drives the real console window, typing through SendKeys as its RunScript does.
    /// </summary>
    [Collection("box")]
    public class ConsoleTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so only the first constructor gets past the
        /// null check and creates the window.
        /// </summary>
        static Form1 window;
        static RichTextBox text;
        /// <summary>
        /// The text as it stood just before the box was plugged in.
        /// </summary>
        static string whileUnplugged;
        Process fastbootBox;

        public ConsoleTests()
        {
            if (window != null)
                return;
            // Started with the box unplugged; it is plugged in a moment after the window opens.
            Box.Unplug();
            window = new Form1();
            text = (RichTextBox)window.Controls.Find("richTextBox1", true)[0];
            // The text is captured before plugging, so StartShowsThePromptOnceTheBoxIsListed can
            // check what was shown while no device was there.
            Box.Later(() => { whileUnplugged = text.Text; Box.Plug(); });
            window.Show();
            window.Activate();
            // Blocks until the first prompt ends the text.
            Box.PumpUntil(() => text.Text.EndsWith("# "));
        }

        public void Dispose()
        {
            // Leaves the shared window at the uboot prompt, which the following tests expect.
            if (text.Text.EndsWith("root@fastboot:~# "))
                Type("init amlogic");
            if (fastbootBox != null)
                fastbootBox.Kill();
        }

        // The stand-in fastboot side of the box, on a free port that fastboot finds in ANDROID_SERIAL.
        void StartFastbootBox()
        {
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            Environment.SetEnvironmentVariable("ANDROID_SERIAL", "tcp:127.0.0.1:" + port);
            fastbootBox = Process.Start("mono", Box.Bin + "FastbootBox.exe " + port);
        }

        // Types a command as RunScript does: the line is added to the text, then Enter is sent.
        static string Type(string command)
        {
            int start = text.Text.Length;
            text.Text += command;
            SendKeys.SendWait("{ENTER}");
            // The wait needs more than the command plus its newline past start, because the old
            // prompt already ends in "# ". For setenv bootdelay 7 (18 characters) the text must
            // grow past start + 19 and then end in a prompt.
            Box.PumpUntil(() => text.Text.Length > start + command.Length + 1 && text.Text.EndsWith("# "));
            // Returns the echoed command, its answer and the new prompt, which tests compare
            // whole.
            return text.Text.Substring(start);
        }

        [Fact]
        public void StartShowsThePromptOnceTheBoxIsListed()
        {
            Assert.EndsWith("* Type \"help\" for options.\n\nWaiting for device..\n\n", whileUnplugged);
            Assert.Contains("Waiting for device..\n\nroot@uboot:~# ", text.Text);
        }

        [Fact]
        public void UbootCommandAnswerIsShown()
        {
            Type("setenv bootdelay 7");
            // The value from the previous command must come back, so uboot state lasts between
            // commands.
            Assert.Equal("printenv bootdelay\nbootdelay=7\n\nroot@uboot:~# ", Type("printenv bootdelay"));
        }

        [Fact]
        public void HelpShowsTheModeHelpFile()
        {
            string help = File.ReadAllText(AppDomain.CurrentDomain.BaseDirectory + "docs/uboot.help");
            Assert.Equal("help\n" + help + "\nroot@uboot:~# ", Type("help"));
            // The next command is still read whole from the new prompt.
            Assert.Contains("bootcmd=run storeboot", Type("printenv bootcmd"));
        }

        [Fact]
        public void InitFastbootSendsCommandsToFastboot()
        {
            StartFastbootBox();
            Assert.EndsWith("\nroot@fastboot:~# ", Type("init fastboot"));
            Assert.Contains("baudrate: 115200", Type("getvar baudrate"));
            string help = File.ReadAllText(AppDomain.CurrentDomain.BaseDirectory + "docs/fastboot.help");
            Assert.Equal("help\n" + help + "\nroot@fastboot:~# ", Type("help"));
        }

        [Fact]
        public void InitAmlogicRebootsBackToTheAmlogicMode()
        {
            StartFastbootBox();
            // Runs from uboot first, then again from fastboot, so both ways back to uboot are
            // covered.
            Assert.EndsWith("\nroot@uboot:~# ", Type("init amlogic"));
            Type("init fastboot");
            Assert.EndsWith("\nroot@uboot:~# ", Type("init amlogic"));
            Assert.Contains("baudrate=115200", Type("printenv baudrate"));
        }

        [Fact]
        public void RunRunsTheScriptLinesButComments()
        {
            string script = Path.GetTempFileName();
            // Windows line endings too.
            File.WriteAllText(script, "# printenv baudrate\r\n\r\nhelp\r\nprintenv bootcmd\n");
            string output = Type("run " + script);
            Assert.Contains("root@uboot:~# help\n" + File.ReadAllText(AppDomain.CurrentDomain.BaseDirectory + "docs/uboot.help"), output);
            Assert.Contains("root@uboot:~# printenv bootcmd\nbootcmd=run storeboot\n", output);
            // baudrate appears only in the commented first line, so its absence shows that comment
            // lines are skipped.
            Assert.DoesNotContain("baudrate", output);
            // Without a name no script is found, and the console goes on.
            Assert.EndsWith("Script not found: " + AppDomain.CurrentDomain.BaseDirectory + "\nroot@uboot:~# ", Type("run"));
        }

        [Fact]
        public void BackspaceAndLeftOnAnEmptyPromptLeaveItWhole()
        {
            string before = text.Text;
            SendKeys.SendWait("{BACKSPACE}{LEFT}{BACKSPACE}");
            // The condition never holds, so this only pumps messages until the limit in the second
            // argument, giving the keys time to be handled.
            Box.PumpUntil(() => false, 1);
            Assert.Equal(before, text.Text);
        }
    }
}
