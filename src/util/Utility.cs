/*
 * Stateless helpers that turn raw inputs into values the agent uses: time and text conversions,
 * lookups that fail loudly or quietly on absent input, a regex test, and late-bound calls by
 * member name. No call shares state with another, so they can be used in any order.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using dradaria.agent.framework.exception;

namespace dradaria.agent.framework.util
{
    public static class Utility
    {
        public static bool Is64BitWindows()
        {
            // Reports the operating system's bitness, not the process's, so a 32-bit process on a
            // 64-bit OS still gets true.
            return Environment.Is64BitOperatingSystem;
        }

        /// <summary>
        /// Unix seconds to a UTC time.
        /// </summary>
        public static DateTime UnixTimeToDateTime(int seconds)
        {
            // Example: 86400 gives the epoch plus one day, and negative values count back from the
            // epoch.
            return new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(seconds);
        }

        public static string Base64DecodeUTF8(string encoded)
        {
            // Text that is not valid Base64 throws FormatException. Bytes that are not valid UTF-8
            // become replacement characters instead of failing.
            return Encoding.UTF8.GetString(Convert.FromBase64String(encoded));
        }

        /// <summary>
        /// The parameter's text; a parameter that was not given throws MissingParameterException.
        /// </summary>
        public static string ExtractParameter(Hashtable parameters, string name)
        {
            // A key that is present but holds null counts as missing too, so callers never get
            // null back.
            if (!parameters.Contains(name) || parameters[name] == null)
            {
                throw new MissingParameterException(String.Format("Missing parameter {0}.", name));
            }
            return parameters[name].ToString();
        }

        /// <summary>
        /// Reads key=value lines; a missing file gives no settings.
        /// </summary>
        public static Dictionary<string, string> ReadSettings(string path)
        {
            Dictionary<string, string> settings = new Dictionary<string, string>();
            if (File.Exists(path))
            {
                foreach (string line in File.ReadAllLines(path))
                {
                    // Only the first '=' splits the line, so "a=b=c" gives key a and value "b=c".
                    int separator = line.IndexOf('=');
                    // Skips lines with no '=' and lines that start with '=' (an empty key).
                    if (separator > 0)
                    {
                        // Assigning through the indexer means a repeated key keeps the last line's
                        // value instead of throwing.
                        settings[line.Substring(0, separator).Trim()] = line.Substring(separator + 1).Trim();
                    }
                }
            }
            return settings;
        }
    }

    public static class RegexCommand
    {
        public static bool Search(string text, string pattern, bool ignoreCase)
        {
            // pattern is a .NET regular expression, not a plain substring, and an invalid pattern
            // throws ArgumentException.
            return Regex.IsMatch(text, pattern, ignoreCase ? RegexOptions.IgnoreCase : RegexOptions.None);
        }
    }

    public static class ReflectionHelper
    {
        /// <summary>
        /// Calls the public instance method name without arguments.
        /// </summary>
        public static object InvokeMember(object target, string name)
        {
            return InvokeMember(target, name, BindingFlags.InvokeMethod, null);
        }

        public static object InvokeMember(object target, string name, BindingFlags flags)
        {
            return InvokeMember(target, name, flags, null);
        }

        public static object InvokeMember(object target, string name, BindingFlags flags, object[] args)
        {
            // Public and Instance are always added, so callers pass only the action flag, such as
            // GetProperty to read a property. Static and non-public members are not reached, and a
            // null target throws at GetType.
            return target.GetType().InvokeMember(name, flags | BindingFlags.Public | BindingFlags.Instance, null, target, args);
        }
    }
}
