using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

// The display and the stand-in box are shared, so the tests run one at a time, on one thread.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// The tests that use the program's folder run in a domain whose base folder ends with a
    /// separator as the program's does (the test host's under Mono does not, and the code
    /// appends "bin\\update.exe" to it).
    /// </summary>
    [CollectionDefinition("box")]
    public class ProgramFolder : ICollectionFixture<ProgramFolder>
    {
        public ProgramFolder()
        {
            var setup = (AppDomainSetup)typeof(AppDomain).GetProperty("SetupInformationNoCopy", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(AppDomain.CurrentDomain);
            if (!setup.ApplicationBase.EndsWith("/"))
                setup.ApplicationBase += "/";
        }
    }

    /// <summary>
    /// Plugs and unplugs the stand-in box that the build puts in bin/device, and pumps messages.
    /// </summary>
    static class Box
    {
        public static string Bin { get { return AppDomain.CurrentDomain.BaseDirectory + "bin/"; } }

        public static void Unplug()
        {
            if (Directory.Exists(Bin + "device"))
                Directory.Move(Bin + "device", Bin + "unplugged");
        }

        public static void Plug()
        {
            if (Directory.Exists(Bin + "unplugged"))
                Directory.Move(Bin + "unplugged", Bin + "device");
        }

        public static void PumpUntil(Func<bool> done, int seconds = 30)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!done() && DateTime.Now < end)
                Application.DoEvents();
        }

        /// <summary>
        /// Runs the action a moment later, while messages are pumped.
        /// </summary>
        public static Timer Later(Action action)
        {
            var timer = new Timer { Interval = 500 };
            timer.Tick += (s, e) => { timer.Stop(); action(); };
            timer.Start();
            return timer;
        }

        /// <summary>
        /// Answers the dialogs that open from now on: presses the named button where a dialog has
        /// one and closes the others (a MessageBox shown from a worker thread among them). Answered
        /// counts them.
        /// </summary>
        public static int Answered;

        public static Timer Answer(string button)
        {
            var before = Application.OpenForms.Cast<Form>().ToList();
            var timer = new Timer { Interval = 300 };
            timer.Tick += (s, e) =>
            {
                foreach (Form form in Application.OpenForms.Cast<Form>().Except(before).ToList())
                {
                    Answered++;
                    if (button != null && form.Controls.Find(button, true).Length > 0)
                        ((Button)form.Controls.Find(button, true)[0]).PerformClick();
                    else
                        form.Invoke((Action)form.Close);
                }
            };
            timer.Start();
            return timer;
        }
    }
}
