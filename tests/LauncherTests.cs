/*
 * End-to-end checks of LauncherForm, Updater and the option parsers, run on temp folders, a local
 * update server and copies of StandIn.exe. Form tests pass --client, --server and --update-url,
 * then pump messages with Until until a private field such as _status shows the expected text, and
 * then close the form. Renaming those fields breaks the tests.
 */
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
    public class LauncherTests
    {
        /// <summary>
        /// The port is found free and released at once, so requests to this URL are expected to be
        /// refused.
        /// </summary>
        private static readonly string NoServer = "http://127.0.0.1:" + FreePort() + "/";

        /// <summary>
        /// A press and a release at the same point, sent through the protected handlers, make a
        /// full click there.
        /// </summary>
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
            // The client folder is empty, so the first two points must do nothing: the form stays
            // open and button 1 stays disabled.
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
            // While this listener holds port 2106, the form must report online; after Stop, a
            // second form must report offline.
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
            // Both news files are served at first; the news.json titles become links, in file
            // order.
            using (var server = new UpdateServer("news.json", "[{\"id\": 7, \"title\": \"Siege\", \"date\": \"2026-12-01\"}, {\"id\": 8, \"title\": \"Patch\", \"date\": \"2026-12-02\"}]", "news.txt", "Plain\r\nnews"))
            {
                var links = Field<List<LinkLabel>>(News(server.Url), "_newsLinks");
                Assert.Equal(new[] { "Siege", "Patch" }, links.ConvertAll(link => link.Text));
                File.Delete(Path.Combine(server.Folder, "news.json"));
                // Without news.json the form falls back to news.txt, and the text's CRLF comes
                // back as LF.
                Assert.Equal("Plain\nnews", Field<string>(News(server.Url), "_news"));
            }
            // With no server at all, the unavailable line shows.
            Assert.StartsWith("News is unavailable", Field<string>(News(NoServer), "_news"));
        }

        [Fact]
        public void UpdateBringsTheClientInLineAndCheckThenDownloadsNothing()
        {
            var client = Client();
            var kept = Write(client, "system/kept.dat", "same");
            // kept.dat matches the served copy, changed.dat differs and data/missing.dat is
            // absent. So two of the three files download, while kept.dat is skipped by its hash
            // and keeps its write time.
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

                // Button 2 checks again; with every hash now matching, nothing downloads.
                Field<List<SkinButton>>(form, "_buttons")[2].Click();
                Until(() => Field<string>(form, "_status") == "All files are up to date.");
                form.Close();
            }
        }

        [Fact]
        public void UpdateServerDownStillLetsThePlayerStart()
        {
            var form = Show("--client=" + Client(), "--server=127.0.0.1", "--update-url=" + NoServer);
            // The failure's reason sits inside the parentheses, and button 1 stays enabled.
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
            // The settings files ask for 1920x1080 and a 2400.5 MHz clock. They live in the real
            // LocalApplicationData\AlroTo folder, so the finally block deletes them.
            var display = Write(settings, "client-display.txt", "1920x1080");
            var clock = Write(settings, "client-clock-mhz.txt", "2400.5");
            try
            {
                // The form is built but never shown, and Play must dispose it.
                var form = new LauncherForm(new[] { "--client=" + client, "--update-url=" + NoServer });
                Call(form, "Play");
                Assert.True(form.IsDisposed);
            }
            finally { File.Delete(display); File.Delete(clock); }
            System.Func<string, string> log = name => File.Exists(Path.Combine(client, name)) ? File.ReadAllText(Path.Combine(client, name)) : "";
            // Both programs run on their own, so the wait covers both log lines.
            Until(() => log("AlroToGuard.exe.log").EndsWith("\n") && log("L2.exe.log").EndsWith("\n"));
            Assert.Equal("AlroToGuard.exe | " + client + " | " + client + "\n", log("AlroToGuard.exe.log"));
            // The guard gets no arguments and runs in the client folder; L2.exe gets -CPUSPEED
            // from the clock file and runs in system.
            Assert.Equal("L2.exe | -CPUSPEED=2400.5 | " + Path.Combine(client, "system") + "\n", log("L2.exe.log"));
            // Only the viewport and StartupFullScreen entries change, and the Sound section is
            // left as it was.
            Assert.Equal("[Video]\r\nGamePlayViewportX=1920\r\nGamePlayViewportY=1080\r\nStartupFullScreen=False\r\n[Sound]\r\nVolume=5\r\n", File.ReadAllText(ini));
            using (var layers = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows NT\CurrentVersion\AppCompatFlags\Layers"))
                Assert.Equal("~ DPIUNAWARE", layers.GetValue(Path.Combine(client, "system", "L2.exe")));
        }

        [Fact]
        public void NewerLauncherReplacesTheRunningOneWhichLeavesAnOldCopy()
        {
            var client = Client();
            var self = Write(client, "AlroTo.exe", "running build");
            using (var server = new UpdateServer("AlroTo.exe", "newer build"))
                Assert.Null(new Updater(server.Url, client, self).Run());
            Assert.Equal("newer build", File.ReadAllText(self));
            Assert.Equal("running build", File.ReadAllText(self + ".old"));
            Updater.TryDelete(self + ".old");
            Assert.False(File.Exists(self + ".old"));
            // A second call on the now missing file must not throw.
            Updater.TryDelete(self + ".old");
        }

        [Fact]
        public void GuardWithOtherBytesIsRefused()
        {
            var client = Client();
            Write(client, "protection/AlroToGuard.exe", "not the published guard");
            Assert.Throws<InvalidDataException>(() => ClientProtection.Start(client));
        }

        [Fact]
        public void PreferencesTakeOnlyPlainValuesInRange()
        {
            // Surrounding whitespace is trimmed. Null, a minus sign, a comma, and values such as
            // 99 and 10001 all give an empty string.
            Assert.Equal("-CPUSPEED=2400.5", ClientLaunchOptions.FromClockMhz(" 2400.5\n"));
            foreach (var text in new[] { null, "-2400", "2,400", "99", "10001" })
                Assert.Equal("", ClientLaunchOptions.FromClockMhz(text));
            int width, height;
            // An upper-case X and a trailing newline pass; inner spaces, a missing height, width
            // 639 and a leading plus sign fail.
            Assert.True(ClientDisplayOptions.TryParseSize("1920X1080\n", out width, out height));
            Assert.Equal(new[] { 1920, 1080 }, new[] { width, height });
            foreach (var text in new[] { "1920 x 1080", "1920x", "639x480", "+800x600" })
                Assert.False(ClientDisplayOptions.TryParseSize(text, out width, out height));
        }

        [Fact]
        public void DisplayOptionsRewriteOnlyTheirOwnEntries()
        {
            // HIGHDPIAWARE becomes DPIUNAWARE, and the other flags keep their places.
            Assert.Equal("~ RUNASADMIN DPIUNAWARE", ClientDisplayOptions.SystemScalingFlags("~ RUNASADMIN HIGHDPIAWARE"));
            var ini = "[Game]\nGamePlayViewportX=1\n[video]\n  GamePlayViewportX = 800\r\nGamePlayViewportY=600\nStartupFullScreen=True\n[Sound]\nStartupFullScreen=True\n";
            // Only entries in the Video section change, and the section name matches in any case.
            // Indentation, spacing, line endings and the same keys in other sections stay as they
            // were.
            Assert.Equal("[Game]\nGamePlayViewportX=1\n[video]\n  GamePlayViewportX = 1920\r\nGamePlayViewportY=1080\nStartupFullScreen=False\n[Sound]\nStartupFullScreen=True\n",
                ClientDisplayOptions.UpdateVideoOptions(ini, 1920, 1080));
            // A missing Video section throws, and so does a Video section without
            // StartupFullScreen.
            Assert.Throws<InvalidDataException>(() => ClientDisplayOptions.UpdateVideoOptions("[Game]\nGamePlayViewportX=800\n", 1920, 1080));
            Assert.Throws<InvalidDataException>(() => ClientDisplayOptions.UpdateVideoOptions("[Video]\nGamePlayViewportX=800\nGamePlayViewportY=600\n", 1920, 1080));
        }
    }
}
