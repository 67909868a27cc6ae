using System.IO;
using Xunit;
using static AlroTo.Tests.Helpers;

namespace AlroTo.Tests
{
    public class UpdaterTests
    {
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
            Updater.TryDelete(self + ".old");
        }
    }
}
