/*
 * Checks each EOLUtil conversion in place: Convert writes a text with CRLF, LF and form-feed
 * breaks to a temp file, applies the conversion to that file and returns what is read back.
 */
using System.IO;
using Xunit;

namespace Tests
{
    public class EOLUtilTests
    {
        /// <summary>
        /// One line break of each kind, so every conversion must handle all three.
        /// </summary>
        const string Mixed = "a\r\nb\nc\fd";

        static string Convert(System.Action<EOLUtil.EOLUtil, string> conversion)
        {
            string file = Path.GetTempFileName();
            File.WriteAllText(file, Mixed);
            conversion(new EOLUtil.EOLUtil(), file);
            string text = File.ReadAllText(file);
            File.Delete(file);
            return text;
        }

        [Fact]
        public void ConvertToUnix() { Assert.Equal("a\nb\nc\nd", Convert((e, f) => e.ConvertToUnix(f))); }

        [Fact]
        public void ConvertToDos() { Assert.Equal("a\r\nb\r\nc\r\nd", Convert((e, f) => e.ConvertToDos(f))); }

        [Fact]
        public void ConvertToFormFeed() { Assert.Equal("a\fb\fc\fd", Convert((e, f) => e.ConvertToFormFeed(f))); }

        [Fact]
        public void ConvertToNone() { Assert.Equal("abcd", Convert((e, f) => e.ConvertToNone(f))); }
    }
}
