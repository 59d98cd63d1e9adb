using System;
using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace ProXStreamFirmwareUpdateTool.Tests
{
    public class FirmVersionManagerTests
    {
        /// <summary>
        /// Only the third field ranks the versions: drive 170 against bundled 180 gives Newer, and
        /// drive 190 gives Older.
        /// </summary>
        [Theory]
        [InlineData("1.0.180.0", VerCheckResult.Same)]
        [InlineData("1.0.170.0", VerCheckResult.Newer)]
        [InlineData("1.0.190.0", VerCheckResult.Older)]
        [InlineData("2.0.180.0", VerCheckResult.NoSupport)]
        [InlineData("1.1.180.0", VerCheckResult.NoSupport)]
        [InlineData("1.0.180.1", VerCheckResult.NoSupport)]
        [InlineData("1.0.-1.0", VerCheckResult.VerGetError)]
        [InlineData(null, VerCheckResult.VerGetError)]
        public void CompVersionComparesTheDriveWithTheBundledFirmware(string current, VerCheckResult expected)
        {
            var manager = new FirmVersionManager("1.0.180.0");
            // The null case never sets a version, so CompVersion must report VerGetError.
            if (current != null)
                manager.CurrentFirmVer.Version = current;

            Assert.Equal(expected, manager.CompVersion());
        }

        [Fact]
        public async Task GetVersionReadsTheDriveThroughTheVersionReader()
        {
            string drive = Path.GetTempFileName();
            // The reader stub takes the drive's version from this file's first line.
            File.WriteAllText(drive, "1.0.170.0\n");
            Environment.SetEnvironmentVariable("DRIVE_FILE", drive);
            try
            {
                var manager = new FirmVersionManager("1.0.180.0");

                Assert.Equal("1.0.170.0", await manager.GetVersion());
                Assert.True(manager.IsVerGet);
                Assert.Equal(VerCheckResult.Newer, manager.CompVersion());
                // None of these files should be left in the temp directory after the read.
                foreach (string written in new[] { "Pro5FWVersionGetter.exe", "pcie_api_wrapper.dll", "PCIePXsCOM.dll" })
                    Assert.False(File.Exists(Path.Combine(Path.GetTempPath(), written)));
            }
            finally
            {
                // Clearing the variable keeps this drive file from carrying over into other tests.
                Environment.SetEnvironmentVariable("DRIVE_FILE", null);
                File.Delete(drive);
            }
        }
    }
}
