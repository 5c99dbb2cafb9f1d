// Stand-in for Amlogic's USB tool update.exe (no package can be had): answers scan mptool,
// bulkcmd and partition against the stand-in box in the folder "device" beside it.
using System;
using System.IO;
using System.Linq;

namespace Stubs
{
    static class Program
    {
        static int Main(string[] args)
        {
            string verb = args.Length > 0 ? args[0] : "";
            bool ready = Device.Plugged && Device.Mode == "amlogic";
            if (verb == "scan")
            {
                if (ready)
                    Console.WriteLine("[dev0] -port usb1 vid_1b8e&pid_c003 box0.USB: the stand-in box, plugged in and in Amlogic USB burning mode");
                return 0;
            }
            if ((verb == "bulkcmd" && args.Length == 2) || (verb == "partition" && args.Length == 4))
            {
                if (!ready || (verb == "partition" && args[1] != "dev0"))
                    return Error("no device in Amlogic USB mode");
                return verb == "bulkcmd" ? BulkCmd(args[1].Split(new char[0], StringSplitOptions.RemoveEmptyEntries)) : Partition(args[2], args[3]);
            }
            return Error("usage: update scan mptool | bulkcmd \"<command>\" | partition dev<N> <partition> <file>");
        }

        static int Error(string line)
        {
            Console.WriteLine("ERR: " + line);
            return 1;
        }

        static int BulkCmd(string[] words)
        {
            var env = Device.Env();
            string command = words.Length > 0 ? words[0] : "";
            if (command == "printenv")
            {
                int rc = 0;
                foreach (string name in words.Length > 1 ? words.Skip(1) : env.Keys)
                {
                    if (env.ContainsKey(name))
                        Console.WriteLine(name + "=" + env[name]);
                    else
                    {
                        Console.WriteLine("## Error: \"" + name + "\" not defined");
                        rc = 1;
                    }
                }
                return rc;
            }
            if (command == "setenv" && words.Length > 1)
            {
                if (words.Length > 2)
                    env[words[1]] = string.Join(" ", words.Skip(2));
                else
                    env.Remove(words[1]);
                // The change is written to the env file at once, whereas in u-boot setenv changes
                // only the environment in memory until saveenv.
                Device.SaveEnv(env);
                return 0;
            }
            if (command == "fastboot")
            {
                Device.Mode = "fastboot";
                Console.WriteLine("Started fastboot");
                return 0;
            }
            Console.WriteLine("Unknown command '" + command + "' - try 'help'");
            return 1;
        }

        static int Partition(string name, string file)
        {
            if (!File.Exists(file))
                return Error("file not found: " + file);
            File.Copy(file, Device.Partition(name), true);
            Console.WriteLine("Burned " + new FileInfo(file).Length + " bytes into partition " + name);
            return 0;
        }
    }
}
