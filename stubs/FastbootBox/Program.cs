// Stand-in for the fastboot side of the Amlogic box (a device that can't be had here): speaks
// fastboot's TCP protocol on 127.0.0.1 against the stand-in box in the folder "device" beside it.
// Debian's fastboot reaches it with ANDROID_SERIAL=tcp:127.0.0.1:<port>.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Stubs
{
    static class Program
    {
        static void Main(string[] args)
        {
            var listener = new TcpListener(IPAddress.Loopback, args.Length > 0 ? int.Parse(args[0]) : 5554);
            listener.Start();
            while (true)
                using (TcpClient client = listener.AcceptTcpClient())
                    try
                    {
                        Serve(client.GetStream());
                    }
                    catch (IOException)
                    {
                    }
        }

        // Answers only while the box is plugged in and in fastboot mode; otherwise the
        // connection is closed and fastboot goes on waiting.
        static void Serve(Stream stream)
        {
            if (!Device.Plugged || Device.Mode != "fastboot" || Read(stream, 4) != "FB01")
                return;
            stream.Write(Encoding.ASCII.GetBytes("FB01"), 0, 4);
            byte[] data = null;
            string command;
            while ((command = Receive(stream)) != null)
            {
                string arg = command.Substring(command.IndexOf(':') + 1);
                if (command == "getvar:all")
                {
                    foreach (var v in Device.Env())
                        Send(stream, "INFO" + v.Key + ": " + v.Value);
                    Send(stream, "OKAY");
                }
                else if (command.StartsWith("getvar:"))
                {
                    string value;
                    Send(stream, "OKAY" + (Device.Env().TryGetValue(arg, out value) ? value : ""));
                }
                else if (command.StartsWith("download:"))
                {
                    int size = Convert.ToInt32(arg, 16);
                    Send(stream, "DATA" + size.ToString("x8"));
                    var received = new MemoryStream();
                    while (received.Length < size)
                    {
                        byte[] part = ReceiveBytes(stream);
                        if (part == null)
                            return;
                        received.Write(part, 0, part.Length);
                    }
                    data = received.ToArray();
                    Send(stream, "OKAY");
                }
                else if (command.StartsWith("flash:") && data != null)
                {
                    File.WriteAllBytes(Device.Partition(arg), data);
                    Send(stream, "OKAY");
                }
                else if (command.StartsWith("erase:"))
                {
                    File.Delete(Device.Partition(arg));
                    Send(stream, "OKAY");
                }
                else if (command == "reboot")
                {
                    // Reboot here only sets the mode file back to amlogic and keeps serving this
                    // connection, whereas a real box restarts and the connection drops.
                    Device.Mode = "amlogic";
                    Send(stream, "OKAY");
                }
                else
                    Send(stream, "FAIL" + (command.StartsWith("flash:") ? "no data downloaded" : "unknown command"));
            }
        }

        static byte[] ReadBytes(Stream stream, long count)
        {
            var buffer = new byte[count];
            for (int at = 0, n; at < count; at += n)
                if ((n = stream.Read(buffer, at, (int)count - at)) == 0)
                    return null;
            return buffer;
        }

        static string Read(Stream stream, int count)
        {
            byte[] bytes = ReadBytes(stream, count);
            return bytes == null ? null : Encoding.ASCII.GetString(bytes);
        }

        // Every message is an 8-byte big-endian length followed by that many bytes.
        static byte[] ReceiveBytes(Stream stream)
        {
            byte[] head = ReadBytes(stream, 8);
            if (head == null)
                return null;
            long length = 0;
            foreach (byte b in head)
                length = (length << 8) | b;
            return ReadBytes(stream, length);
        }

        static string Receive(Stream stream)
        {
            byte[] bytes = ReceiveBytes(stream);
            return bytes == null ? null : Encoding.ASCII.GetString(bytes);
        }

        static void Send(Stream stream, string message)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(message);
            byte[] head = BitConverter.GetBytes((long)bytes.Length);
            Array.Reverse(head);
            stream.Write(head, 0, 8);
            stream.Write(bytes, 0, bytes.Length);
        }
    }
}
