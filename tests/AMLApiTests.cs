using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using AMLApi;
using Xunit;

namespace Tests
{
    [Collection("box")]
    public class AMLApiTests
    {
        static readonly AMLogicUSBApi Api = new AMLogicUSBApi();
        const string Listed = "[dev0] -port usb1 vid_1b8e&pid_c003 box0.USB: the stand-in box, plugged in and in Amlogic USB burning mode";

        [Fact]
        public void DevicesListsTheBoxAndNothingOnceUnpluggedOrWithoutTheTool()
        {
            // Devices gives each listed line followed by ';', while Scan gives the tool's output
            // as printed.
            Assert.Equal(Listed + ";", Api.Devices());
            Assert.Equal(Listed + "\n", Api.Scan);
            Box.Unplug();
            try { Assert.Equal("", Api.Devices()); }
            finally { Box.Plug(); }
            // With update.exe moved aside the process can't start; finally moves it back so later
            // tests find it.
            File.Move(Box.Bin + "update.exe", Box.Bin + "update.moved");
            // The tool's start error comes back as the output.
            try { Assert.Equal("", Api.Devices()); Assert.Contains("update.exe", Api.Scan); }
            finally { File.Move(Box.Bin + "update.moved", Box.Bin + "update.exe"); }
        }

        [Fact]
        public void AwaitConnectionReturnsOnceTheBoxIsPluggedIn()
        {
            Box.Unplug();
            // Box.Later uses a Windows Forms timer, so Plug only runs if messages are pumped on
            // this thread while AwaitConnection waits.
            Box.Later(Box.Plug);
            Api.AwaitConnection();
            Assert.True(Directory.Exists(Box.Bin + "device"));
        }

        [Fact]
        public void BurnPartitionWritesTheFileIntoThePartition()
        {
            string file = Path.GetTempFileName();
            File.WriteAllBytes(file, Enumerable.Range(0, 3000).Select(i => (byte)i).ToArray());
            int answered = Box.Answered;
            using (Box.Answer(null))
                Assert.Contains("Burned 3000 bytes", Api.BurnPartition(0, "boot", file));
            // Answer(null) closes any dialog that opens during the burn, so an unchanged Answered
            // count shows the burn opened none.
            Assert.Equal(answered, Box.Answered);
            Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(Box.Bin + "device/boot.img"));
        }

        [Fact]
        public void BurnsWaitForEachOtherWhileThePollingScans()
        {
            string busy = Path.GetTempFileName() + ".busy", tool = busy + ".sh";
            // On partition the script prints "overlap" if the marker exists, holds the marker for
            // 2 seconds and then prints "burned", so an exact "burned\n" from both burns shows
            // they didn't run at once.
            File.WriteAllText(tool, "#!/bin/sh\nif [ \"$1\" = partition ]; then [ -e " + busy + " ] && echo overlap; touch " + busy + "; sleep 2; rm " + busy + "; echo burned; fi\n");
            Process.Start("chmod", "+x " + tool).WaitForExit();
            var api = new AMLogicUSBApi();
            api.UpdatePath = tool;
            string second = null;
            // Box.Later starts this thread 500 ms in, during the first burn's 2-second sleep.
            var other = new Thread(() => second = api.BurnPartition(0, "b", tool));
            // The second burn is asked for while the first runs and the polling's scans come and go.
            using (Box.Later(other.Start))
                Assert.Equal("burned\n", api.BurnPartition(0, "a", tool));
            Box.PumpUntil(() => second != null);
            Assert.Equal("burned\n", second);
            api.Dispose();
        }

        [Fact]
        public void PollingRaisesDeviceRemovedAndDeviceAdded()
        {
            // A new instance, so that the polling starts from the API's own first baseline.
            var api = new AMLogicUSBApi();
            bool added = false, removed = false;
            api.DeviceAdded += (s, e) => added = true;
            api.DeviceRemoved += (s, e) => removed = true;
            Box.Unplug();
            // PumpUntil gives up after 30 seconds without failing; the final Assert catches an
            // event that never came.
            Box.PumpUntil(() => removed);
            // Clearing added after the unplug means only an event raised by plugging back in ends
            // the next wait.
            added = false;
            Box.Plug();
            Box.PumpUntil(() => added);
            Assert.True(removed && added);
        }

        [Fact]
        public void LoggerAppendsToTheLogFile()
        {
            Api.Logger("a line for the log");
            // Any file in Logs may hold the line, so the check doesn't depend on the file's name.
            Assert.Contains(Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory + "Logs"), f => File.ReadAllText(f).Contains("a line for the log\n"));
        }

        [Fact]
        public void UpdatePathPointsTheCallsAtAnotherTool()
        {
            string tool = Path.GetTempFileName();
            // More output than a pipe holds comes before the listed line.
            File.WriteAllText(tool, "#!/bin/sh\ntimeout 10 sh -c \"printf '%100000s\\n' ''; echo 'other -port x other.USB'\"\n");
            Process.Start("chmod", "+x " + tool).WaitForExit();
            var api = new AMLogicUSBApi();
            api.UpdatePath = tool;
            // printf writes 100000 spaces first; if the pipe weren't drained while the tool runs,
            // timeout would kill it after 10 seconds before the echo.
            Assert.Equal("other -port x other.USB;", api.Devices());
            api.UpdatePath = tool + ".missing";
            // A path to a file that doesn't exist leaves UpdatePath at the previous tool, so
            // Devices still runs that tool.
            Assert.Equal(tool, api.UpdatePath);
            Assert.Equal("other -port x other.USB;", api.Devices());
        }
    }
}
