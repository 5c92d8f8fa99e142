/*
 * Runs ResetLicense.exe twice against a temporary home that holds a stored license under
 * .config/Aurora. The first run must delete the file and exit with 0. The second run, with nothing
 * left to remove, must exit with 1 and print an error.
 */
using System.IO;
using Xunit;

namespace Aurora.Tests
{
    public class ResetLicenseTests
    {
        [Fact]
        public void RemovesTheStoredLicenseThenReportsThatThereIsNone()
        {
            string home = Processes.NewTempDirectory();
            string licenseFile = Path.Combine(home, ".config", "Aurora", "license.dat");
            Directory.CreateDirectory(Path.GetDirectoryName(licenseFile));
            File.WriteAllText(licenseFile, "stored");

            var first = Processes.Run(Processes.Mono("ResetLicense.exe", "", Processes.HomeIn(home)));
            Assert.Equal(0, first.ExitCode);
            Assert.Contains("License successfully removed.", first.Output);
            Assert.False(File.Exists(licenseFile));

            // The same home is reused, so this run sees the state the first run left behind. That
            // missing license is what turns the exit code from 0 to 1.
            var second = Processes.Run(Processes.Mono("ResetLicense.exe", "", Processes.HomeIn(home)));
            Assert.Equal(1, second.ExitCode);
            Assert.Contains("Error while removing license: ", second.Output);
        }
    }
}
