/*
 * Shared plumbing for the launcher tests: fresh temp folders and files, a client folder with
 * StandIn.exe as system/L2.exe, a free loopback port, a shown LauncherForm whose messages Until
 * pumps, and reflection on private members. UpdateServer serves a folder through
 * stubs/update-server.sh. Parallel runs are off because tests share the message loop, port 2106
 * and the AlroTo settings folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AlroTo.Tests
{
    internal static class Helpers
    {
        /// <summary>
        /// Four folders up from the test assembly's folder; StandIn and UpdateServer resolve their
        /// paths from here.
        /// </summary>
        public static readonly string Repo = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(typeof(Helpers).Assembly.Location), "..", "..", "..", ".."));
        public static readonly string StandIn = Path.Combine(Repo, "stubs", "bin", "Release", "net48", "StandIn.exe");

        public static string Folder()
        {
            // The GUID makes each folder new and empty, and nothing here removes it afterwards.
            var path = Path.Combine(Path.GetTempPath(), "alroto-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }

        public static string Write(string folder, string path, string text)
        {
            var file = Path.Combine(folder, path);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, text);
            return file;
        }

        /// <summary>A client folder as the launcher finds it: system/L2.exe, the stand-in.</summary>
        public static string Client()
        {
            var client = Folder();
            Directory.CreateDirectory(Path.Combine(client, "system"));
            File.Copy(StandIn, Path.Combine(client, "system", "L2.exe"));
            return client;
        }

        public static int FreePort()
        {
            // Port 0 lets the system pick an unused port. Stopping the listener frees it, so the
            // caller can bind it or, as NoServer does, find nothing listening there.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>Makes and shows the launcher as Program does, with its message loop's context.</summary>
        public static LauncherForm Show(params string[] args)
        {
            // With this context installed, work the form posts back to its thread runs here during
            // Until's DoEvents calls.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            var form = new LauncherForm(args);
            form.Show();
            return form;
        }

        /// <summary>Pumps the window's messages until done holds, for 20 seconds at most.</summary>
        public static void Until(Func<bool> done)
        {
            var end = DateTime.Now.AddSeconds(20);
            // The final Assert calls done once more, so a condition met just after the deadline
            // still passes, and one never met fails the test.
            while (!done() && DateTime.Now < end) { Application.DoEvents(); Thread.Sleep(10); }
            Assert.True(done());
        }

        public static T Field<T>(object target, string name)
        {
            // GetField returns null for an unknown name, so the call then throws; the cast must
            // match the field's type.
            return (T)target.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(target);
        }

        public static void Call(object target, string name, params object[] args)
        {
            target.GetType().GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(target, args);
        }
    }

    /// <summary>The stand-in update server of stubs/ serving a folder on a free loopback port.</summary>
    internal sealed class UpdateServer : IDisposable
    {
        public readonly string Folder = Helpers.Folder(), Url;
        private readonly Process _server;

        public UpdateServer(params string[] files)
        {
            // The arguments alternate path and content, so an odd count throws when files[i + 1]
            // runs past the end.
            for (int i = 0; i < files.Length; i += 2) Helpers.Write(Folder, files[i], files[i + 1]);
            int port = Helpers.FreePort();
            Url = "http://127.0.0.1:" + port + "/";
            _server = Process.Start(new ProcessStartInfo("bash", "\"" + Path.Combine(Helpers.Repo, "stubs", "update-server.sh") + "\" \"" + Folder + "\" " + port) { UseShellExecute = false, RedirectStandardError = true });
            // Reading standard error as it arrives keeps the script from blocking on a full pipe.
            _server.BeginErrorReadLine();
            // A refused connection throws SocketException and counts as not ready, so requests
            // wait until the script listens.
            Helpers.Until(() => { try { using (new TcpClient("127.0.0.1", port)) return true; } catch (SocketException) { return false; } });
        }

        public void Dispose()
        {
            _server.Kill();
            _server.WaitForExit();
        }
    }
}
