/*
 * Checks the guard executable's SHA-256 against a hex digest embedded as a resource and starts it
 * only if they match, passing the client folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;

namespace AlroTo
{
    internal static class ClientProtection
    {
        public static void Start(string client)
        {
            string expected;
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("AlroTo.GuardSha256"))
                using (var reader = new StreamReader(stream)) expected = reader.ReadToEnd().Trim();
            var guard = Path.Combine(client, "protection", "AlroToGuard.exe");
            using (var sha = SHA256.Create()) using (var file = new FileStream(guard, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // The hash is formatted as lowercase hex without dashes to compare with the
                // trimmed resource text.
                if (BitConverter.ToString(sha.ComputeHash(file)).Replace("-", "").ToLowerInvariant() != expected) throw new InvalidDataException("Client protection is missing or damaged. Use Check files before playing.");
                // A trailing backslash would escape the closing quote under Windows argument
                // parsing, so it is trimmed.
                Process.Start(new ProcessStartInfo(guard) { Arguments = "\"" + client.TrimEnd('\\') + "\"", WorkingDirectory = client, UseShellExecute = true });
            }
        }
    }
}
