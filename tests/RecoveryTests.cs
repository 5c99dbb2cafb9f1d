/*
 * Tests the boot-image unpacker and the recovery converter on images built from scratch.
 * MakeFolder lays out the folder UnpackKernel produces, RepackKernel turns it into an image, and
 * Unpack reads an image back into a fresh temp folder for checking. Compiled builds binary file
 * contexts in the sefcontext_compile layout, so conversions can be compared with the plain-text
 * Contexts. Chip choices are answered through Box.Answer, and the "box" collection keeps these
 * tests from running alongside ConsoleTests.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using AmlUnpacker2;
using RecoveryConverterModule;
using Xunit;

namespace Tests
{
    [Collection("box")]
    public class RecoveryTests
    {
        /// <summary>
        /// The plain-text form expected back, whichever form the contexts went in as.
        /// </summary>
        const string Contexts = "/system(/.*)? u:object_r:system_file:s0\n/system/bin/sh -- u:object_r:shell_exec:s0\n";
        readonly AMLogger.Logger log = new AMLogger.Logger();

        static string TempPath()
        {
            // The name is random and nothing is created, so each caller makes a file or a folder
            // from it.
            return Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        }

        // The folder that UnpackKernel writes: a header page, a kernel and a ramdisk.
        static string MakeFolder()
        {
            string folder = TempPath();
            Directory.CreateDirectory(folder + "/ramdisk");
            var header = new byte[2048];
            Encoding.ASCII.GetBytes("ANDROID!").CopyTo(header, 0);
            // A 2048-byte header page holds the Android boot magic and, at offset 36, the page
            // size 2048.
            BitConverter.GetBytes(2048).CopyTo(header, 36);
            File.WriteAllBytes(folder + "/header", header);
            File.WriteAllText(folder + "/kernel", "a kernel");
            // Marked as the input's own so a replaced init.rc is easy to tell apart.
            File.WriteAllText(folder + "/ramdisk/init.rc", "on init # the input's own");
            return folder;
        }

        string MakeImage(string contextsFile, byte[] contexts)
        {
            string folder = MakeFolder();
            File.WriteAllBytes(folder + "/ramdisk/" + contextsFile, contexts);
            Assert.True(new Unpacker(log).RepackKernel(folder, folder + ".img"));
            return folder + ".img";
        }

        string Unpack(string image)
        {
            string folder = TempPath();
            Assert.True(new Unpacker(log).UnpackKernel(image, folder));
            return folder;
        }

        // Contexts as sefcontext_compile writes them, with the compiled regexes as dummy blocks.
        static byte[] Compiled(uint version, string library)
        {
            var bytes = new MemoryStream();
            var writer = new BinaryWriter(bytes);
            // Each string is an int32 length followed by its ASCII bytes.
            Action<string> text = s => { writer.Write(s.Length); writer.Write(Encoding.ASCII.GetBytes(s)); };
            writer.Write(0xf97cff8a);
            writer.Write(version);
            text(library);
            // Only format 5 and later carry the architecture string.
            if (version >= 5)
                text("x86_64");
            // One stem, /system, then a zero byte after it, then a count of two entries.
            writer.Write(1);
            text("/system");
            writer.Write((byte)0);
            writer.Write(2);
            foreach (var entry in new[] { Tuple.Create("/system(/.*)?", "u:object_r:system_file:s0", 0), Tuple.Create("/system/bin/sh", "u:object_r:shell_exec:s0", 0x81ED) })
            {
                // Context and regex each count their terminating NUL in the length.
                text(entry.Item2 + "\0");
                text(entry.Item1 + "\0");
                // Mode, then ints 0 and 1; format 4 and later add one more int.
                writer.Write(entry.Item3);
                writer.Write(0);
                writer.Write(1);
                if (version >= 4)
                    writer.Write(7);
                // A library version starting with "10." gets one dummy block per entry and any
                // other gets two, so the 8.45 library in ConvertContextsReadsPcreFiles gives two.
                for (int blocks = library.StartsWith("10.") ? 1 : 2; blocks > 0; blocks--)
                    text("compiled regex");
            }
            return bytes.ToArray();
        }

        [Theory]
        [InlineData("S905W", "S905w", "file_contexts")]
        [InlineData("S905X19", "S905x/S912", "file_contexts.bin")]
        public void ConvertRecoveryPortsToTheChosenChip(string button, string chip, string contextsFile)
        {
            // file_contexts goes in as text and file_contexts.bin as format 5 with a 10.x library;
            // both must come out as the same text.
            byte[] contexts = contextsFile == "file_contexts" ? Encoding.ASCII.GetBytes(Contexts) : Compiled(5, "10.42 2022-12-11");
            string input = MakeImage(contextsFile, contexts);
            // The chip button is the answer given while the conversion runs.
            using (Box.Answer(button))
                Assert.True(new RecoveryConverter(log).ConvertRecovery(input, input + ".out"));
            string ramdisk = Unpack(input + ".out") + "/ramdisk/";
            // The input's init.rc must be replaced by the chip's placeholder.
            Assert.StartsWith("# Placeholder recovery init for " + chip + " boxes.", File.ReadAllText(ramdisk + "init.rc"));
            Assert.Equal(Contexts, File.ReadAllText(ramdisk + contextsFile));
        }

        [Fact]
        public void ConvertRecoveryRefusesAMissingFileNoChipNoImageAndAnOutputItCannotWrite()
        {
            string input = TempPath(), logs = AppDomain.CurrentDomain.BaseDirectory + "Logs";
            var converter = new RecoveryConverter(log);
            // The input file does not exist yet.
            Assert.False(converter.ConvertRecovery(input, input + ".out"));
            File.WriteAllText(input, "not a boot image");
            // A file that is not an image, with no chip chosen.
            using (Box.Answer(null))
                Assert.False(converter.ConvertRecovery(input, input + ".out"));
            // A chip is chosen, but the input is still not a boot image.
            using (Box.Answer("S905W"))
                Assert.False(converter.ConvertRecovery(input, input + ".out"));
            // An earlier run's output, held open by another program, is not taken for this one's.
            string image = MakeImage("file_contexts", Encoding.ASCII.GetBytes(Contexts));
            File.WriteAllText(image + ".out", "an earlier run's output");
            // This stream allows only FileShare.Read, so while it is open the converter cannot
            // open the output for writing.
            using (new FileStream(image + ".out", FileMode.Open, FileAccess.Read, FileShare.Read))
            using (Box.Answer("S905W"))
                Assert.False(converter.ConvertRecovery(image, image + ".out"));
            // Joins every AMLogger_* file in Logs, so each message is found whichever file holds
            // it.
            string logged = string.Concat(Directory.GetFiles(logs, "AMLogger_*").Select(File.ReadAllText));
            Assert.Contains("[ERROR] : Failed to find target recovery", logged);
            Assert.Contains("[ERROR] : Processor type not supported", logged);
            Assert.Contains("[ERROR] : Failed to extract ramdisk", logged);
        }

        [Fact]
        public void UnpackKernelRefusesARamdiskItCannotRead()
        {
            string image = TempPath();
            byte[] bytes = new byte[3 * 2048];
            Encoding.ASCII.GetBytes("ANDROID!").CopyTo(bytes, 0);
            // Offset 16 gives a ramdisk size of 100, so the ramdisk is 100 zero bytes that cannot
            // be read.
            BitConverter.GetBytes(100).CopyTo(bytes, 16);
            BitConverter.GetBytes(2048).CopyTo(bytes, 36);
            File.WriteAllBytes(image, bytes);
            Assert.False(new Unpacker(log).UnpackKernel(image, TempPath()));
        }

        [Fact]
        public void RepackThenUnpackGivesBackTheSameFiles()
        {
            string folder = MakeFolder();
            // A second stage and a nested ramdisk folder must both survive the round trip.
            File.WriteAllText(folder + "/second", "a second stage");
            Directory.CreateDirectory(folder + "/ramdisk/sbin");
            File.WriteAllText(folder + "/ramdisk/sbin/recovery", "a recovery binary");
            Assert.True(new Unpacker(log).RepackKernel(folder, folder + ".img"));
            string unpacked = Unpack(folder + ".img");
            foreach (string file in new[] { "kernel", "second", "ramdisk/init.rc", "ramdisk/sbin/recovery" })
                Assert.Equal(File.ReadAllText(folder + "/" + file), File.ReadAllText(unpacked + "/" + file));
        }

        [Fact]
        public void ConvertContextsReadsPcreFiles()
        {
            string compiled = TempPath(), text = TempPath();
            // Format 4 with an 8.x library has no architecture string and two blocks per entry.
            File.WriteAllBytes(compiled, Compiled(4, "8.45 2021-06-15"));
            new Unpacker(log).ConvertContexts(compiled, text);
            Assert.Equal(Contexts, File.ReadAllText(text));
        }
    }
}
