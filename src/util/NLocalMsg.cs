using System;
using System.IO;
using System.Reflection;

namespace dradaria.agent.framework.util
{
    /// <summary>
    /// Localised message texts from the NLocalMsg.txt resource: one "CODE=part 1|part 2" line per
    /// message code.
    /// </summary>
    public static class NLocalMsg
    {
        private const string LINE_SEPARATOR = "|||||";

        /// <summary>
        /// Part number part (1 = title, 2 = description) of the message under code; an unknown
        /// code gives the code itself.
        /// </summary>
        public static string Get_Exception_String(string code, int part)
        {
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("NLocalMsg.txt"))
            using (StreamReader reader = new StreamReader(stream))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    if (line.StartsWith(code + "="))
                    {
                        return line.Substring(code.Length + 1).Split('|')[part - 1];
                    }
                }
            }
            return code;
        }

        /// <summary>
        /// Joins the lines of a multiline text with the delivery's line separator.
        /// </summary>
        public static string Get_MultilineException_String(string text)
        {
            return text.Replace("\r\n", LINE_SEPARATOR).Replace("\n", LINE_SEPARATOR);
        }
    }
}
