using System;

namespace Example
{
    /// <summary>
    /// Plays the host's part for the libraries: one verb per job.
    /// </summary>
    static class Program
    {
        const string Usage = "usage: example eol unix|dos|formfeed|none FILE";

        [STAThread]
        static int Main(string[] args)
        {
            string verb = args.Length > 0 ? args[0] : "";
            if (verb == "eol" && args.Length == 3)
            {
                var eol = new EOLUtil.EOLUtil();
                switch (args[1])
                {
                    case "unix": eol.ConvertToUnix(args[2]); return 0;
                    case "dos": eol.ConvertToDos(args[2]); return 0;
                    case "formfeed": eol.ConvertToFormFeed(args[2]); return 0;
                    case "none": eol.ConvertToNone(args[2]); return 0;
                }
            }
            Console.WriteLine(Usage);
            return 1;
        }
    }
}
