/*
 * Turns an optional clock-speed preference file into a client argument, giving an empty string
 * when the file is absent, unreadable or invalid.
 */
using System.Globalization;
using System;
using System.IO;

namespace AlroTo
{
    internal static class ClientLaunchOptions
    {
        public static string ReadArguments()
        {
            var preference = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AlroTo", "client-clock-mhz.txt");
            try { return File.Exists(preference) ? FromClockMhz(File.ReadAllText(preference)) : ""; }
            catch (IOException) { return ""; }
            catch (UnauthorizedAccessException) { return ""; }
        }

        /// <summary>
        /// Example: "2400.5" gives "-CPUSPEED=2400.5". Signs, separators or values outside
        /// 100–10000 give "".
        /// </summary>
        public static string FromClockMhz(string text)
        {
            decimal mhz;
            if (text == null || !decimal.TryParse(text.Trim(), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out mhz) || mhz < 100 || mhz > 10000) return "";
            return "-CPUSPEED=" + mhz.ToString(CultureInfo.InvariantCulture);
        }
    }
}
