using System.IO;
using Xunit;
using static AlroTo.Tests.Helpers;

namespace AlroTo.Tests
{
    public class ClientOptionsTests
    {
        [Fact]
        public void GuardWithOtherBytesIsRefusedAndNotStarted()
        {
            var client = Client();
            Write(client, "protection/AlroToGuard.exe", "not the published guard");
            Assert.Throws<InvalidDataException>(() => ClientProtection.Start(client));
            Assert.False(File.Exists(Path.Combine(client, "L2.exe.log")));
        }

        [Fact]
        public void ClockSpeedTakesOnlyPlainValuesInRange()
        {
            Assert.Equal("-CPUSPEED=2400.5", ClientLaunchOptions.FromClockMhz(" 2400.5\n"));
            foreach (var text in new[] { null, "", "-2400", "2,400", "99", "10001", "fast" })
                Assert.Equal("", ClientLaunchOptions.FromClockMhz(text));
        }

        [Fact]
        public void DisplaySizeTakesOnlyWidthXHeightInRange()
        {
            int width, height;
            Assert.True(ClientDisplayOptions.TryParseSize("1920X1080\n", out width, out height));
            Assert.Equal(1920 * 10000 + 1080, width * 10000 + height);
            foreach (var text in new[] { null, "1920 x 1080", "1920x", "639x480", "640x4321", "+800x600" })
                Assert.False(ClientDisplayOptions.TryParseSize(text, out width, out height));
        }

        [Fact]
        public void ScalingFlagsKeepOtherFlagsAndEndInDpiUnaware()
        {
            Assert.Equal("~ RUNASADMIN DPIUNAWARE", ClientDisplayOptions.SystemScalingFlags("~ RUNASADMIN HIGHDPIAWARE"));
            Assert.Equal("~ DPIUNAWARE", ClientDisplayOptions.SystemScalingFlags(null));
        }

        [Fact]
        public void VideoOptionsAreRewrittenOnlyInTheirSection()
        {
            var ini = "[Game]\nGamePlayViewportX=1\n[video]\n  GamePlayViewportX = 800\r\nGamePlayViewportY=600\nStartupFullScreen=True\n[Sound]\nStartupFullScreen=True\n";
            Assert.Equal("[Game]\nGamePlayViewportX=1\n[video]\n  GamePlayViewportX = 1920\r\nGamePlayViewportY=1080\nStartupFullScreen=False\n[Sound]\nStartupFullScreen=True\n",
                ClientDisplayOptions.UpdateVideoOptions(ini, 1920, 1080));
            Assert.Throws<InvalidDataException>(() => ClientDisplayOptions.UpdateVideoOptions("[Game]\nGamePlayViewportX=800\n", 1920, 1080));
            Assert.Throws<InvalidDataException>(() => ClientDisplayOptions.UpdateVideoOptions("[Video]\nGamePlayViewportX=800\nGamePlayViewportY=600\n", 1920, 1080));
        }
    }
}
