/*
 * Checks that Logger writes ValleRex.log into Program.BasePath.
 */
using System.IO;
using Xunit;

namespace ValleRex.Tests
{
    public class LoggerTests
    {
        [Fact]
        public void TheLogIsWrittenInTheLaunchersFolderThatRotateLogsRotates()
        {
            string launcher = Folders.Create();
            Program.BasePath = launcher;

            Logger.Init();
            Logger.Info("written");
            Logger.Close();
            // Logger's state is static, so it is closed and Source cleared before the file is
            // read.
            Logger.Source = null;

            Assert.Contains("written", File.ReadAllText(Path.Combine(launcher, "ValleRex.log")));
        }
    }
}
