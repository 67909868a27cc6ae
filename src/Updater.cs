/*
 * Reads what the update URL publishes: the server news (news.json, else news.txt), and files.txt,
 * the client's files as sha256sum lists them. Run downloads each listed file that is missing or
 * differs and swaps it in; when that file is the running launcher, the old copy is renamed to .old
 * and Run returns null so the caller restarts it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;

namespace AlroTo
{
    internal sealed class Updater
    {
        private readonly string _updateUrl, _clientDir, _selfPath;

        /// <summary>
        /// Called from the worker thread with the current file's fraction, the whole run's fraction
        /// and a status line.
        /// </summary>
        public Action<double, double, string> Progress = delegate { };

        public Updater(string updateUrl, string clientDir, string selfPath)
        {
            _updateUrl = updateUrl; _clientDir = clientDir; _selfPath = selfPath;
        }

        public List<NewsPost> FetchNewsPosts()
        {
            using (var json = new MemoryStream(Download("news.json")))
                return (List<NewsPost>)new DataContractJsonSerializer(typeof(List<NewsPost>)).ReadObject(json);
        }

        public string FetchNews()
        {
            return Encoding.UTF8.GetString(Download("news.txt"));
        }

        private byte[] Download(string path)
        {
            using (var web = new WebClient()) return web.DownloadData(_updateUrl + path);
        }

        public string Run()
        {
            Progress(0, 0, "Checking files...");
            string[] lines = Encoding.UTF8.GetString(Download("files.txt")).Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
            int updated = 0;
            bool self = false;
            for (int i = 0; i < lines.Length; i++)
            {
                // sha256sum prints the digest, a space, a mode character and the path.
                string hash = lines[i].Substring(0, 64), name = lines[i].Substring(66).TrimEnd('\r');
                string local = Path.GetFullPath(Path.Combine(_clientDir, name));
                Progress(0, (double)i / lines.Length, "Checking " + name + "...");
                if (File.Exists(local) && Sha256(local) == hash) continue;
                Directory.CreateDirectory(Path.GetDirectoryName(local));
                Fetch(name, local + ".new", i, lines.Length);
                if (string.Equals(local, _selfPath, StringComparison.OrdinalIgnoreCase))
                {
                    // A running executable can be renamed but not overwritten.
                    TryDelete(_selfPath + ".old");
                    File.Move(_selfPath, _selfPath + ".old");
                    self = true;
                }
                else if (File.Exists(local)) File.Delete(local);
                File.Move(local + ".new", local);
                updated++;
            }
            Progress(1, 1, "");
            if (self) return null;
            return updated == 0 ? "All files are up to date." : "Updated " + updated + " of " + lines.Length + " files. Ready to play.";
        }

        private void Fetch(string name, string target, int index, int count)
        {
            using (var web = new WebClient())
            using (var source = web.OpenRead(_updateUrl + name))
            using (var file = File.Create(target))
            {
                long length, read = 0;
                long.TryParse(web.ResponseHeaders[HttpResponseHeader.ContentLength], out length);
                var buffer = new byte[65536];
                for (int n; (n = source.Read(buffer, 0, buffer.Length)) > 0; )
                {
                    file.Write(buffer, 0, n);
                    read += n;
                    double fraction = length > 0 ? Math.Min(1, (double)read / length) : 0;
                    Progress(fraction, (index + fraction) / count, "Downloading " + name + "...");
                }
            }
        }

        private static string Sha256(string path)
        {
            using (var sha = SHA256.Create()) using (var file = File.OpenRead(path))
                return BitConverter.ToString(sha.ComputeHash(file)).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// Deletes the file, ignoring one that is missing or still locked.
        /// </summary>
        public static void TryDelete(string path)
        {
            try { File.Delete(path); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }
}
