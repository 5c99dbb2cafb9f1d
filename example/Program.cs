/*
 * Dispatches a command-line verb to one library: end-of-line conversion of a file, listing Amlogic
 * USB devices, burning a partition, watching for plug events, or converting a recovery image. A
 * matching verb prints its result and returns 0. A verb that doesn't match, or has the wrong
 * argument count, falls through to the usage line and returns 1.
 */
using System;
using System.Threading;
using System.Windows.Forms;

namespace Example
{
    /// <summary>
    /// Plays the host's part for the libraries: one verb per job.
    /// </summary>
    static class Program
    {
        const string Usage = "usage: example eol unix|dos|formfeed|none FILE | devices | burn DEVICE PARTITION FILE | watch | recovery IN OUT";

        [STAThread]
        static int Main(string[] args)
        {
            string verb = args.Length > 0 ? args[0] : "";
            if (verb == "eol" && args.Length == 3)
            {
                var eol = new EOLUtil.EOLUtil();
                // An unknown mode matches no case and drops out of this block to the usage line,
                // so it returns 1.
                switch (args[1])
                {
                    case "unix": eol.ConvertToUnix(args[2]); return 0;
                    case "dos": eol.ConvertToDos(args[2]); return 0;
                    case "formfeed": eol.ConvertToFormFeed(args[2]); return 0;
                    case "none": eol.ConvertToNone(args[2]); return 0;
                }
            }
            if (verb == "devices" && args.Length == 1)
            {
                var api = new AMLApi.AMLogicUSBApi();
                Console.WriteLine("Devices: " + api.Devices());
                Console.WriteLine("Scan: " + api.Scan);
                return 0;
            }
            if (verb == "burn" && args.Length == 4)
            {
                // int.Parse throws FormatException when DEVICE isn't a decimal number, so a bad
                // index ends the program with an exception rather than the usage line.
                Console.WriteLine(new AMLApi.AMLogicUSBApi().BurnPartition(int.Parse(args[1]), args[2], args[3]));
                return 0;
            }
            if (verb == "watch" && args.Length == 1)
            {
                var api = new AMLApi.AMLogicUSBApi();
                api.DeviceAdded += (s, e) => Console.WriteLine("DeviceAdded");
                api.DeviceRemoved += (s, e) => Console.WriteLine("DeviceRemoved");
                Console.WriteLine("Watching, Enter ends.");
                // The API's polling timer ticks while messages are pumped, until Enter is read.
                var enter = new Thread(() => Console.ReadLine());
                // Console.ReadLine blocks, so it runs on its own thread and leaves the STA main
                // thread free; the loop below spins without sleeping until that thread ends.
                enter.Start();
                while (enter.IsAlive)
                    Application.DoEvents();
                return 0;
            }
            if (verb == "recovery" && args.Length == 3)
            {
                // Each run builds its own Logger, whose file is named by the minute it starts.
                var converter = new RecoveryConverterModule.RecoveryConverter(new AMLogger.Logger());
                Console.WriteLine(converter.ConvertRecovery(args[1], args[2]));
                return 0;
            }
            Console.WriteLine(Usage);
            return 1;
        }
    }
}
