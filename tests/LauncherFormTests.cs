using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;
using static AlroTo.Tests.Helpers;

namespace AlroTo.Tests
{
    public class LauncherFormTests
    {
        private static readonly string NoServer = "http://127.0.0.1:" + FreePort() + "/";

        private static void Click(Form form, int x, int y)
        {
            Call(form, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, x, y, 0));
            Call(form, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, x, y, 0));
        }

        [Fact]
        public void WithoutClientStartAndCheckAreDisabledAndCancelCloses()
        {
            var form = Show("--client=" + Folder(), "--server=127.0.0.1", "--update-url=" + NoServer);
            Until(() => Field<string>(form, "_status").Contains("client folder"));
            Click(form, 700, 540);
            Click(form, 600, 530);
            Assert.False(form.IsDisposed);
            Assert.False(Field<List<SkinButton>>(form, "_buttons")[1].Enabled());
            Click(form, 600, 570);
            Assert.True(form.IsDisposed);
        }

        private static string ServerState()
        {
            var form = Show("--client=" + Folder(), "--server=127.0.0.1", "--update-url=" + NoServer);
            Until(() => !Field<string>(form, "_serverState").StartsWith("Checking"));
            form.Close();
            return Field<string>(form, "_serverState");
        }

        [Fact]
        public void ServerIsOnlineWhileTheLoginPortListens()
        {
            var login = new TcpListener(IPAddress.Loopback, 2106);
            login.Start();
            try { Assert.Equal("Server online", ServerState()); }
            finally { login.Stop(); }
            Assert.Equal("Server offline", ServerState());
        }

        private static LauncherForm News(string url)
        {
            var form = Show("--client=" + Folder(), "--server=127.0.0.1", "--update-url=" + url);
            Until(() => Field<List<NewsPost>>(form, "_newsPosts").Count > 0 || Field<string>(form, "_news") != "");
            form.Close();
            return form;
        }

        [Fact]
        public void NewsFallsBackFromPostsToTextToTheUnavailableLine()
        {
            using (var server = new UpdateServer("news.json", "[{\"id\": 7, \"title\": \"Siege\", \"date\": \"2026-12-01\"}, {\"id\": 8, \"title\": \"Patch\", \"date\": \"2026-12-02\"}]", "news.txt", "Plain\r\nnews"))
            {
                var links = Field<List<LinkLabel>>(News(server.Url), "_newsLinks");
                Assert.Equal(new[] { "Siege", "Patch" }, links.ConvertAll(link => link.Text));
                File.Delete(Path.Combine(server.Folder, "news.json"));
                Assert.Equal("Plain\nnews", Field<string>(News(server.Url), "_news"));
            }
            Assert.StartsWith("News is unavailable", Field<string>(News(NoServer), "_news"));
        }

        [Fact]
        public void UpdateBringsTheClientInLineAndCheckThenDownloadsNothing()
        {
            var client = Client();
            var kept = Write(client, "system/kept.dat", "same");
            Write(client, "system/changed.dat", "old");
            using (var server = new UpdateServer("system/kept.dat", "same", "system/changed.dat", "new", "data/missing.dat", "added"))
            {
                var form = Show("--client=" + client, "--server=127.0.0.1", "--update-url=" + server.Url);
                var keptTime = File.GetLastWriteTimeUtc(kept);
                Until(() => Field<string>(form, "_status").StartsWith("Updated"));
                Assert.Equal("Updated 2 of 3 files. Ready to play.", Field<string>(form, "_status"));
                Assert.Equal("new", File.ReadAllText(Path.Combine(client, "system", "changed.dat")));
                Assert.Equal("added", File.ReadAllText(Path.Combine(client, "data", "missing.dat")));
                Assert.Equal(keptTime, File.GetLastWriteTimeUtc(kept));
                Assert.Equal(1.0, Field<double>(form, "_total"));

                Field<List<SkinButton>>(form, "_buttons")[2].Click();
                Until(() => Field<string>(form, "_status") == "All files are up to date.");
                form.Close();
            }
        }

        [Fact]
        public void UpdateServerDownStillLetsThePlayerStart()
        {
            var form = Show("--client=" + Client(), "--server=127.0.0.1", "--update-url=" + NoServer);
            Until(() => Field<string>(form, "_status").StartsWith("The update server is not responding ("));
            Assert.EndsWith("). You can still play.", Field<string>(form, "_status"));
            Assert.True(Field<List<SkinButton>>(form, "_buttons")[1].Enabled());
            form.Close();
        }

        [Fact]
        public void PlayAppliesTheDisplayThenStartsTheGuardAndTheClient()
        {
            var client = Client();
            Directory.CreateDirectory(Path.Combine(client, "protection"));
            File.Copy(StandIn, Path.Combine(client, "protection", "AlroToGuard.exe"));
            var ini = Write(client, "system/Option.ini", "[Video]\r\nGamePlayViewportX=800\r\nGamePlayViewportY=600\r\nStartupFullScreen=True\r\n[Sound]\r\nVolume=5\r\n");
            var settings = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "AlroTo");
            var display = Write(settings, "client-display.txt", "1920x1080");
            var clock = Write(settings, "client-clock-mhz.txt", "2400.5");
            try
            {
                var form = new LauncherForm(new[] { "--client=" + client, "--update-url=" + NoServer });
                Call(form, "Play");
                Assert.True(form.IsDisposed);
            }
            finally { File.Delete(display); File.Delete(clock); }
            var guard = Path.Combine(client, "AlroToGuard.exe.log");
            var game = Path.Combine(client, "L2.exe.log");
            Until(() => File.Exists(guard) && File.Exists(game));
            Assert.Equal("AlroToGuard.exe | " + client + " | " + client + "\n", File.ReadAllText(guard));
            Assert.Equal("L2.exe | -CPUSPEED=2400.5 | " + Path.Combine(client, "system") + "\n", File.ReadAllText(game));
            Assert.Equal("[Video]\r\nGamePlayViewportX=1920\r\nGamePlayViewportY=1080\r\nStartupFullScreen=False\r\n[Sound]\r\nVolume=5\r\n", File.ReadAllText(ini));
            using (var layers = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows NT\CurrentVersion\AppCompatFlags\Layers"))
                Assert.Equal("~ DPIUNAWARE", layers.GetValue(Path.Combine(client, "system", "L2.exe")));
        }
    }
}
