/*
 * Runs the built ValleRexUpdater.exe as a separate process inside a temporary folder and checks
 * which .upd files it moves over their targets. One test expects every pending update, including
 * one in a subfolder, to replace its target except the updater's own; the other expects an
 * edennoupdate.txt marker to leave everything untouched.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace ValleRex.Tests
{
    public class UpdaterTests
    {
        private static string RunUpdater(string folder)
        {
            string exe = Path.Combine(folder, "ValleRexUpdater.exe");
            // The updater is copied into the folder and started with that folder as its working
            // directory, so it acts on that folder's files.
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ValleRexUpdater.exe"), exe);
            using (Process updater = Process.Start(new ProcessStartInfo(exe) { WorkingDirectory = folder, UseShellExecute = false, RedirectStandardOutput = true }))
            {
                // Output is read to the end before waiting, so a full output pipe cannot stall the
                // child while the test waits for it to exit.
                string output = updater.StandardOutput.ReadToEnd();
                updater.WaitForExit();
                Assert.Equal(0, updater.ExitCode);
                return output;
            }
        }

        [Fact]
        public void ReplacesEachTargetAndLeavesItsOwnUpdateForTheLauncher()
        {
            string folder = Folders.Create();
            Folders.Write(folder, "ValleRex.exe", "old launcher");
            Folders.Write(folder, "ValleRex.exe.upd", "new launcher");
            Folders.Write(folder, "music.mp3.upd", "new music");
            Folders.Write(folder, Path.Combine("Resources", "splash.png.upd"), "new splash");
            Folders.Write(folder, "ValleRexUpdater.exe.upd", "new updater");

            RunUpdater(folder);

            Assert.Equal("new launcher", File.ReadAllText(Path.Combine(folder, "ValleRex.exe")));
            Assert.Equal("new music", File.ReadAllText(Path.Combine(folder, "music.mp3")));
            Assert.Equal("new splash", File.ReadAllText(Path.Combine(folder, "Resources", "splash.png")));
            Assert.False(File.Exists(Path.Combine(folder, "ValleRex.exe.upd")));
            // The updater's own update is left in place for the launcher's UpdateTheUpdater to
            // move, as ManifestTests checks.
            Assert.Equal("new updater", File.ReadAllText(Path.Combine(folder, "ValleRexUpdater.exe.upd")));
        }

        [Fact]
        public void ChangesNothingWhenUpdatesAreTurnedOff()
        {
            string folder = Folders.Create();
            Folders.Write(folder, "edennoupdate.txt", "");
            Folders.Write(folder, "ValleRex.exe", "old launcher");
            Folders.Write(folder, "ValleRex.exe.upd", "new launcher");

            RunUpdater(folder);

            Assert.Equal("old launcher", File.ReadAllText(Path.Combine(folder, "ValleRex.exe")));
            Assert.Equal("new launcher", File.ReadAllText(Path.Combine(folder, "ValleRex.exe.upd")));
        }
    }
}
