/*
 * Applies a saved WIDTHxHEIGHT preference from local app data to the client. It rewrites the
 * viewport size and fullscreen keys in the [Video] section of Option.ini, then marks the client
 * executables as DPI-unaware in the per-user compatibility layers. Apply calls the three string
 * helpers in that order. A missing or out-of-range preference changes nothing at all. A missing
 * section or key throws before Option.ini is written.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace AlroTo
{
    internal static class ClientDisplayOptions
    {
        public static void Apply(string system)
        {
            var preference = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AlroTo", "client-display.txt");
            int width, height;
            if (!File.Exists(preference) || !TryParseSize(File.ReadAllText(preference), out width, out height)) return;
            var path = Path.Combine(system, "Option.ini");
            // Code page 28591 is ISO-8859-1, which maps every byte to one char and back, so
            // non-ASCII bytes in the ini survive the round trip unchanged.
            var encoding = Encoding.GetEncoding(28591);
            var original = encoding.GetString(File.ReadAllBytes(path));
            var updated = UpdateVideoOptions(original, width, height);
            // Skipping the write when nothing changed leaves the file untouched on repeat
            // launches.
            if (updated != original)
            {
                // The new content goes to a uniquely named file beside the target and is swapped
                // in with File.Replace; the finally removes that file if the write or replace
                // failed.
                var update = path + ".display-" + Guid.NewGuid().ToString("N");
                try { File.WriteAllBytes(update, encoding.GetBytes(updated)); File.Replace(update, path, null); }
                finally { if (File.Exists(update)) File.Delete(update); }
            }
            using (var layers = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows NT\CurrentVersion\AppCompatFlags\Layers"))
            {
                foreach (var executable in new[] { "L2.exe", "L2.bin" })
                {
                    // Compatibility layers are keyed by the executable's full path, so the value
                    // name must be absolute.
                    var fullPath = Path.GetFullPath(Path.Combine(system, executable));
                    if (!File.Exists(fullPath)) continue;
                    var current = layers.GetValue(fullPath) as string;
                    var flags = SystemScalingFlags(current);
                    if (flags != current) layers.SetValue(fullPath, flags, RegistryValueKind.String);
                }
            }
        }

        /// <summary>
        /// Example: "1920X1080" gives 1920 and 1080; "1920 x 1080" fails because NumberStyles.None
        /// rejects spaces and signs.
        /// </summary>
        public static bool TryParseSize(string text, out int width, out int height)
        {
            width = height = 0;
            var parts = (text ?? "").Trim().ToLowerInvariant().Split('x');
            return parts.Length == 2 && int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out width) && int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out height) && width >= 640 && width <= 7680 && height >= 480 && height <= 4320;
        }

        /// <summary>
        /// Drops "~" and any existing DPI mode, keeps other flags in order, and appends DPIUNAWARE;
        /// "~ RUNASADMIN HIGHDPIAWARE" becomes "~ RUNASADMIN DPIUNAWARE", and null becomes "~
        /// DPIUNAWARE".
        /// </summary>
        public static string SystemScalingFlags(string current)
        {
            var dpi = new[] { "~", "DPIUNAWARE", "HIGHDPIAWARE", "GDIDPISCALING", "DPIUNAWAREDISABLED" };
            var existing = Regex.Split((current ?? "").Replace("\0", " ").Trim(), @"\s+").Where(flag => flag.Length > 0 && !dpi.Contains(flag, StringComparer.OrdinalIgnoreCase)).ToArray();
            return "~ " + string.Join(" ", existing.Concat(new[] { "DPIUNAWARE" }).ToArray());
        }

        /// <summary>
        /// The section runs from its header to the next line starting with "[" or to the end of the
        /// text, and only that span is edited. Example: "  GamePlayViewportX = 800" becomes "
        /// GamePlayViewportX = 1920", keeping indentation and spacing.
        /// </summary>
        public static string UpdateVideoOptions(string text, int width, int height)
        {
            var section = Regex.Match(text, @"^\[Video\][ \t]*\r?$", RegexOptions.Multiline | RegexOptions.IgnoreCase);
            if (!section.Success) throw new InvalidDataException("Option.ini has no Video settings section.");
            // The start falls just after the header text, so the header's line break stays in the
            // body.
            var sectionStart = section.Index + section.Length;
            var next = Regex.Match(text.Substring(sectionStart), @"^\[", RegexOptions.Multiline);
            var sectionEnd = next.Success ? sectionStart + next.Index : text.Length;
            var body = text.Substring(sectionStart, sectionEnd - sectionStart);
            var keys = new[] { "GamePlayViewportX", "GamePlayViewportY", "StartupFullScreen" };
            var values = new[] { width.ToString(CultureInfo.InvariantCulture), height.ToString(CultureInfo.InvariantCulture), "False" };
            for (var i = 0; i < keys.Length; i++)
            {
                // The value match stops before any carriage return, so CRLF line endings are
                // preserved; every matching line in the section is rewritten.
                var pattern = @"^([ \t]*" + keys[i] + @"[ \t]*=[ \t]*)[^\r\n]*";
                if (!Regex.IsMatch(body, pattern, RegexOptions.Multiline | RegexOptions.IgnoreCase)) throw new InvalidDataException("Missing " + keys[i] + " in Option.ini.");
                var value = values[i];
                // A literal "$1" replacement would be parsed as a group reference.
                body = Regex.Replace(body, pattern, match => match.Groups[1].Value + value, RegexOptions.Multiline | RegexOptions.IgnoreCase);
            }
            return text.Substring(0, sectionStart) + body + text.Substring(sectionEnd);
        }
    }
}
