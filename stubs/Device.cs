// Stand-in for the Amlogic TV box (a device that can't be had here), shared by the stand-in
// update.exe and the stand-in fastboot side of the box.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Stubs
{
    /// <summary>
    /// The box is the folder "device" beside the stand-in tools: plugged in while it exists.
    /// "env" holds its u-boot environment as name=value lines, "mode" is amlogic or fastboot,
    /// and each partition written is a file "name.img".
    /// </summary>
    static class Device
    {
        // The tools are started as "...bin\\update.exe", which Mono's BaseDirectory does not split.
        public static readonly string Folder = Path.Combine(Path.GetDirectoryName(typeof(Device).Assembly.Location.Replace('\\', '/')), "device");
        static readonly string EnvFile = Path.Combine(Folder, "env"), ModeFile = Path.Combine(Folder, "mode");

        public static bool Plugged { get { return Directory.Exists(Folder); } }

        public static string Mode
        {
            get { return File.Exists(ModeFile) ? File.ReadAllText(ModeFile).Trim() : "amlogic"; }
            set { File.WriteAllText(ModeFile, value); }
        }

        public static SortedDictionary<string, string> Env()
        {
            var env = new SortedDictionary<string, string>(StringComparer.Ordinal);
            if (File.Exists(EnvFile))
                foreach (string line in File.ReadAllLines(EnvFile).Where(l => l.Contains("=")))
                    env[line.Substring(0, line.IndexOf('='))] = line.Substring(line.IndexOf('=') + 1);
            return env;
        }

        public static void SaveEnv(SortedDictionary<string, string> env)
        {
            File.WriteAllLines(EnvFile, env.Select(v => v.Key + "=" + v.Value));
        }

        public static string Partition(string name)
        {
            return Path.Combine(Folder, name + ".img");
        }
    }
}
