/*
 * Normalizes the line breaks of a text file in place. Each method reads the whole file into a
 * string, closes the reader, applies ordered string replacements, and then overwrites the same
 * path, so the methods share no state and can be called in any order.
 */
using System;
using System.IO;

namespace EOLUtil
{
    public class EOLUtil
    {
        /**
         * Cretae a new EOLUtilty object
         * */
        public EOLUtil()
        {

        }

        /**
         * Convert an input file to unix EOL
         * */
        public void ConvertToUnix(string InputFile)
        {
            StreamReader sr = new StreamReader(InputFile);
            string buff = sr.ReadToEnd();
            // The reader must be closed before the writer below opens the same path, or that open
            // can fail.
            sr.Dispose();

            buff = buff.Replace("\f", "\r\n");
            // Form feeds become CRLF first so this one pass turns them and existing CRLF pairs
            // into LF, e.g. "a\fb\r\nc" becomes "a\nb\nc".
            buff = buff.Replace("\r\n", "\n");

            StreamWriter sw = new StreamWriter(InputFile);
            sw.Write(buff);
            sw.Dispose();
        }

        /**
         * Convert an input file to DOS EOL
         * */
        public void ConvertToDos(string InputFile)
        {
            StreamReader sr = new StreamReader(InputFile);
            string buff = sr.ReadToEnd();
            sr.Dispose();

            buff = buff.Replace("\f", "\n");
            // Collapsing CRLF to LF before expanding stops existing pairs from becoming "\r\r\n",
            // e.g. "a\r\nb\nc" becomes "a\r\nb\r\nc".
            buff = buff.Replace("\r\n", "\n");
            buff = buff.Replace("\n", "\r\n");

            StreamWriter sw = new StreamWriter(InputFile);
            sw.Write(buff);
            sw.Dispose();
        }

        /**
         * Convert an input file to form feed EOL
         * */
        public void ConvertToFormFeed(string InputFile)
        {
            StreamReader sr = new StreamReader(InputFile);
            string buff = sr.ReadToEnd();
            sr.Dispose();

            // CRLF is reduced first so each pair yields one form feed rather than "\r\f".
            buff = buff.Replace("\r\n", "\n");
            buff = buff.Replace("\n", "\f");

            StreamWriter sw = new StreamWriter(InputFile);
            sw.Write(buff);
            sw.Dispose();
        }

        /**
         * Convert an input file to no EOL characters
         * */
        public void ConvertToNone(string InputFile)
        {
            StreamReader sr = new StreamReader(InputFile);
            string buff = sr.ReadToEnd();
            sr.Dispose();

            // Lines are joined with no separator, e.g. "a\r\nb\fc" becomes "abc".
            buff = buff.Replace("\r", "");
            buff = buff.Replace("\n", "");
            buff = buff.Replace("\f", "");

            StreamWriter sw = new StreamWriter(InputFile);
            sw.Write(buff);
            sw.Dispose();
        }
    }
}
