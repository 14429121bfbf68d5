using System.IO;
using GalmeZo.Tests.Environment;
using Xunit;

namespace GalmeZo.Tests.Output
{
    /// <summary>
    /// JSON that the program prints and reads back itself: the environment jobs run the program
    /// with -j on each server and parse what it prints.
    /// </summary>
    [Collection("Program")]
    public class OutputJobTests
    {
        [Fact]
        public void CheckEnvironment_TakesAServerWithoutDependenciesAsUpToDate()
        {
            using var trial = new EnvironmentTrial();
            Directory.Delete(Path.Combine(trial.WebPath("SHARED1"), "Indiv"), true);

            // With its only package ignored and no indiv directory, -gd -j on SHARED1 prints "[]".
            var (exitCode, output) = trial.Run("-chkenv", trial.EnvironmentFile("Application Update"), trial.NewLicence, "-s", trial.Feed, "-ipkg", "GalmeZo.Exe");

            Assert.Equal(0, exitCode);
            Assert.Contains("Server: SHARED1 (Type: SharedApplication), Available: True, Up to date: True", output);
        }
    }
}
