using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace AmlUnpacker2
{
    /// <summary>
    /// Unpacks and repacks Android boot images, the format of Amlogic recovery images, and turns
    /// compiled SELinux file contexts into their text form.
    /// </summary>
    public class Unpacker
    {
        AMLogger.Logger LogInstance;

        string LogLineHead = "[AML_UNPACKER] : ";

        public Unpacker(AMLogger.Logger logInstance)
        {
            LogInstance = logInstance;
        }

        /// <summary>
        /// Writes the header page as "header", the kernel as "kernel", the second stage (if any) as
        /// "second" and extracts the ramdisk (gzip of a newc cpio archive) into "ramdisk".
        /// </summary>
        public bool UnpackKernel(string inputFile, string outputDirectory)
        {
            LogInstance.Log(LogLineHead + "Unpacking \"" + inputFile + "\"");
            byte[] image = File.ReadAllBytes(inputFile);
            if (image.Length < 48 || Encoding.ASCII.GetString(image, 0, 8) != "ANDROID!")
            {
                LogInstance.Log(LogLineHead + "[ERROR] : Not an Android boot image");
                return false;
            }
            // Header: magic, then kernel size and address, ramdisk size and address, second stage
            // size and address, tags address and page size, each a little-endian uint32.
            int kernelSize = BitConverter.ToInt32(image, 8), ramdiskSize = BitConverter.ToInt32(image, 16);
            int secondSize = BitConverter.ToInt32(image, 24), page = BitConverter.ToInt32(image, 36);
            if (page <= 0 || (long)page + Pad(kernelSize, page) + Pad(ramdiskSize, page) + secondSize > image.Length)
            {
                LogInstance.Log(LogLineHead + "[ERROR] : Boot image header does not fit the file");
                return false;
            }
            Directory.CreateDirectory(outputDirectory);
            File.WriteAllBytes(Path.Combine(outputDirectory, "header"), image.Take(page).ToArray());
            File.WriteAllBytes(Path.Combine(outputDirectory, "kernel"), image.Skip(page).Take(kernelSize).ToArray());
            int ramdiskAt = page + Pad(kernelSize, page);
            if (secondSize > 0)
                File.WriteAllBytes(Path.Combine(outputDirectory, "second"), image.Skip(ramdiskAt + Pad(ramdiskSize, page)).Take(secondSize).ToArray());
            LogInstance.Log(LogLineHead + "Kernel " + kernelSize + ", ramdisk " + ramdiskSize + ", second " + secondSize + " bytes, page " + page);
            try
            {
                var cpio = new MemoryStream();
                using (var gzip = new GZipStream(new MemoryStream(image, ramdiskAt, ramdiskSize), CompressionMode.Decompress))
                    gzip.CopyTo(cpio);
                ExtractCpio(cpio.ToArray(), Path.Combine(outputDirectory, "ramdisk"));
            }
            catch (Exception e)
            {
                LogInstance.Log(LogLineHead + "[ERROR] : Can't read the ramdisk: " + e.Message);
                return false;
            }
            return true;
        }

        void ExtractCpio(byte[] cpio, string directory)
        {
            Directory.CreateDirectory(directory);
            for (int at = 0; ;)
            {
                if (Encoding.ASCII.GetString(cpio, at, 6) != "070701")
                    throw new InvalidDataException("not a newc cpio archive");
                // After the magic come 13 fields of 8 hex digits; mode is the 2nd, file size the 7th
                // and name size (with its NUL) the 12th.
                Func<int, int> field = i => Convert.ToInt32(Encoding.ASCII.GetString(cpio, at + 6 + i * 8, 8), 16);
                int mode = field(1) & 0xF000, size = field(6), nameSize = field(11);
                string name = Encoding.ASCII.GetString(cpio, at + 110, nameSize - 1);
                at = Pad(at + 110 + nameSize, 4);
                if (name == "TRAILER!!!")
                    return;
                string path = Path.Combine(directory, name);
                if (mode == 0x4000)
                    Directory.CreateDirectory(path);
                else if (mode == 0x8000)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    File.WriteAllBytes(path, cpio.Skip(at).Take(size).ToArray());
                }
                else
                    LogInstance.Log(LogLineHead + "Skipped \"" + name + "\", not a directory or a regular file");
                at = Pad(at + size, 4);
            }
        }

        /// <summary>
        /// Builds a boot image from the saved header, kernel, second stage and the ramdisk folder,
        /// with new sizes and id. Overwrites outputFile.
        /// </summary>
        public bool RepackKernel(string inputDirectory, string outputFile)
        {
            try
            {
                byte[] header = File.ReadAllBytes(Path.Combine(inputDirectory, "header"));
                byte[] kernel = File.ReadAllBytes(Path.Combine(inputDirectory, "kernel"));
                byte[] second = File.Exists(Path.Combine(inputDirectory, "second")) ? File.ReadAllBytes(Path.Combine(inputDirectory, "second")) : new byte[0];
                var ramdisk = new MemoryStream();
                using (var gzip = new GZipStream(ramdisk, CompressionMode.Compress))
                {
                    byte[] cpio = Cpio(Path.Combine(inputDirectory, "ramdisk"));
                    gzip.Write(cpio, 0, cpio.Length);
                }
                byte[][] sections = { kernel, ramdisk.ToArray(), second };
                // The id is SHA-1 over each section followed by its size, as mkbootimg makes it.
                using (var sha = SHA1.Create())
                {
                    for (int i = 0; i < 3; i++)
                    {
                        byte[] size = BitConverter.GetBytes(sections[i].Length);
                        Array.Copy(size, 0, header, 8 + i * 8, 4);
                        sha.TransformBlock(sections[i], 0, sections[i].Length, null, 0);
                        sha.TransformBlock(size, 0, 4, null, 0);
                    }
                    sha.TransformFinalBlock(new byte[0], 0, 0);
                    Array.Clear(header, 576, 32);
                    Array.Copy(sha.Hash, 0, header, 576, 20);
                }
                int page = BitConverter.ToInt32(header, 36);
                using (var output = File.Create(outputFile))
                    foreach (byte[] section in new[] { header }.Concat(sections))
                    {
                        output.Write(section, 0, section.Length);
                        output.Write(new byte[Pad(section.Length, page) - section.Length], 0, Pad(section.Length, page) - section.Length);
                    }
                LogInstance.Log(LogLineHead + "Repacked \"" + outputFile + "\"");
                return true;
            }
            catch (Exception e)
            {
                LogInstance.Log(LogLineHead + "[ERROR] : Repack failed: " + e.Message);
                return false;
            }
        }

        // A newc cpio of the folder: names relative, parents before children, directories and
        // files 0755 (the archives keep no modes and init must stay executable), then the trailer.
        static byte[] Cpio(string directory)
        {
            var cpio = new MemoryStream();
            int inode = 1;
            foreach (string name in Directory.GetFileSystemEntries(directory, "*", SearchOption.AllDirectories)
                .Select(p => p.Substring(directory.Length + 1).Replace('\\', '/')).OrderBy(p => p, StringComparer.Ordinal))
            {
                bool isDirectory = Directory.Exists(Path.Combine(directory, name));
                AddEntry(cpio, inode++, isDirectory ? 0x41ED : 0x81ED, name, isDirectory ? new byte[0] : File.ReadAllBytes(Path.Combine(directory, name)));
            }
            AddEntry(cpio, 0, 0, "TRAILER!!!", new byte[0]);
            return cpio.ToArray();
        }

        static void AddEntry(MemoryStream cpio, int inode, int mode, string name, byte[] data)
        {
            int[] fields = { inode, mode, 0, 0, 1, 0, data.Length, 0, 0, 0, 0, name.Length + 1, 0 };
            byte[] head = Encoding.ASCII.GetBytes("070701" + string.Concat(fields.Select(f => f.ToString("X8"))) + name + "\0");
            cpio.Write(head, 0, head.Length);
            cpio.Write(new byte[Pad(head.Length, 4) - head.Length], 0, Pad(head.Length, 4) - head.Length);
            cpio.Write(data, 0, data.Length);
            cpio.Write(new byte[Pad(data.Length, 4) - data.Length], 0, Pad(data.Length, 4) - data.Length);
        }

        static int Pad(int length, int unit)
        {
            return (length + unit - 1) / unit * unit;
        }

        /// <summary>
        /// Turns a compiled file_contexts.bin into text lines "regex [type] context", which any
        /// recovery's libselinux reads. A file that is already text is written out as it is.
        /// </summary>
        public void ConvertContexts(string inputFile, string outputFile)
        {
            byte[] data = File.ReadAllBytes(inputFile);
            if (data.Length < 8 || BitConverter.ToUInt32(data, 0) != 0xf97cff8a)
            {
                File.WriteAllBytes(outputFile, data);
                return;
            }
            var reader = new BinaryReader(new MemoryStream(data));
            reader.ReadUInt32();
            uint version = reader.ReadUInt32();
            string regexVersion = version >= 2 ? ReadString(reader) : "";
            if (version >= 5)
                ReadString(reader);
            for (uint stems = reader.ReadUInt32(); stems > 0; stems--)
                reader.ReadBytes(reader.ReadInt32() + 1);
            var text = new StringBuilder();
            for (uint entries = reader.ReadUInt32(); entries > 0; entries--)
            {
                string context = ReadString(reader), regex = ReadString(reader);
                uint mode = reader.ReadUInt32() & 0xF000;
                reader.ReadBytes(version >= 4 ? 12 : 8);
                // The compiled regex is skipped: PCRE2 (10.x) keeps one block, PCRE two.
                for (int blocks = regexVersion.StartsWith("10.") ? 1 : 2; blocks > 0; blocks--)
                    ReadString(reader);
                string type = mode == 0x8000 ? " --" : mode == 0x4000 ? " -d" : mode == 0x2000 ? " -c" : mode == 0x6000 ? " -b" : mode == 0x1000 ? " -p" : mode == 0xA000 ? " -l" : mode == 0xC000 ? " -s" : "";
                text.Append(regex + type + " " + context + "\n");
            }
            File.WriteAllText(outputFile, text.ToString());
            LogInstance.Log(LogLineHead + "Converted compiled contexts (version " + version + ") to text");
        }

        static string ReadString(BinaryReader reader)
        {
            return Encoding.UTF8.GetString(reader.ReadBytes(reader.ReadInt32())).TrimEnd('\0');
        }
    }
}
