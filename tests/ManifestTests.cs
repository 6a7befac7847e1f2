/*
 * Tests the manifest patching code against a stub HTTP server that the PatchServer fixture starts
 * once per test class on a free loopback port, after writing the patch folder it serves and
 * storing its manifest URL in the process-wide Settings.Default. Each test then downloads the
 * manifest, points Program.BasePath or GameDll.BasePath at its own temporary folder, and checks
 * which files the Check and Patch calls fetch or replace.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using ValleRex.Properties;
using Xunit;

namespace ValleRex.Tests
{
    /// <summary>
    /// Starts stubs/DrasarioServer, built with the solution, on a free loopback port, serving a
    /// patch folder, and points the ManifestUrl setting at it.
    /// </summary>
    public sealed class PatchServer : IDisposable
    {
        public readonly string Folder = Folders.Create();
        private readonly Process _server;

        public PatchServer()
        {
            Folders.Write(Folder, "launcher/current.dll", "current");
            Folders.Write(Folder, "launcher/outdated.dll", "new");
            Folders.Write(Folder, "launcher/ValleRexUpdater.exe", "updater 2");
            Folders.Write(Folder, "game/data/map.mpk", "new map");
            Folders.Write(Folder, "mft.myp", "client 2");

            string output = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ".."));
            // With the tests built to <x>/bin/Debug/net10.0/, output is <x>/bin/Debug, so the
            // server is looked for three levels above it under stubs, in a folder with the same
            // configuration name, Debug.
            string server = Path.GetFullPath(Path.Combine(output, "..", "..", "..", "stubs", "DrasarioServer", "bin", Path.GetFileName(output), "net10.0", "DrasarioServer.dll"));
            int port = FreePort();
            _server = Process.Start(new ProcessStartInfo("dotnet", $"\"{server}\" \"{Folder}\" {port}") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardInput = true });
            // Blocks until the server prints its first line, so no manifest request is sent before
            // it is listening.
            Assert.StartsWith("DrasarioServer listening", _server.StandardOutput.ReadLine());
            Settings.Default["ManifestUrl"] = $"http://127.0.0.1:{port}/manifest";
        }

        /// <summary>
        /// Port 0 lets the system pick an unused loopback port, which is released at once so the
        /// server can bind it, or, in DownloadFailsWhenNothingListens, so that nothing is listening
        /// on it.
        /// </summary>
        public static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose()
        {
            _server.Kill();
            _server.Dispose();
        }
    }

    /// <summary>
    /// xUnit shares one PatchServer across the class, but this constructor, and so
    /// Manifest.Download, runs before each test.
    /// </summary>
    public class ManifestTests : IClassFixture<PatchServer>
    {
        private readonly PatchServer _server;

        public ManifestTests(PatchServer server)
        {
            _server = server;
            Assert.True(Manifest.Download());
        }

        [Fact]
        public void OnlyTheOutdatedLauncherFileIsFetchedAsUpd()
        {
            string launcher = Folders.Create();
            Folders.Write(launcher, "current.dll", "current");
            Folders.Write(launcher, "outdated.dll", "old");
            Folders.Write(launcher, "ValleRexUpdater.exe", "updater 2");
            Program.BasePath = launcher;

            // Only outdated.dll differs from the served copy ("old" against "new"), so updated is
            // true and the new content goes to outdated.dll.upd, while the file itself is left as
            // it was.
            Manifest.PatchLauncherFiles(Manifest.CheckLauncherFiles(false), out bool updated, out bool updater);

            Assert.True(updated);
            Assert.False(updater);
            Assert.Equal("new", File.ReadAllText(Path.Combine(launcher, "outdated.dll.upd")));
            Assert.Equal("old", File.ReadAllText(Path.Combine(launcher, "outdated.dll")));
            Assert.False(File.Exists(Path.Combine(launcher, "current.dll.upd")));
            Assert.False(File.Exists(Path.Combine(launcher, "ValleRexUpdater.exe.upd")));
        }

        [Fact]
        public void ANewUpdaterIsMovedIntoPlaceByTheLauncher()
        {
            string launcher = Folders.Create();
            Folders.Write(launcher, "current.dll", "current");
            Folders.Write(launcher, "outdated.dll", "new");
            Folders.Write(launcher, "ValleRexUpdater.exe", "updater 1");
            Program.BasePath = launcher;

            // Only the updater differs here ("updater 1" against "updater 2"), which sets updater
            // rather than updated.
            Manifest.PatchLauncherFiles(Manifest.CheckLauncherFiles(false), out bool updated, out bool updater);
            Assert.True(updater);
            Assert.False(updated);

            Program.UpdateTheUpdater();

            Assert.Equal("updater 2", File.ReadAllText(Path.Combine(launcher, "ValleRexUpdater.exe")));
            Assert.False(File.Exists(Path.Combine(launcher, "ValleRexUpdater.exe.upd")));
        }

        [Fact]
        public void AnOutdatedGameFileIsReplaced()
        {
            string game = Folders.Create();
            Folders.Write(game, "game.dll", "");
            string map = Folders.Write(game, "data/map.mpk", "old map");
            GameDll.BasePath = game;

            // A game file is replaced in place rather than staged as .upd, so a second check finds
            // nothing left to patch.
            Manifest.PatchGameFiles(Manifest.CheckGameFiles(false));

            Assert.Equal("new map", File.ReadAllText(map));
            Assert.Empty(Manifest.CheckGameFiles(false));
        }

        [Fact]
        public void OnlyAnOldClientManifestNeedsALiveUpdate()
        {
            string folder = Folders.Create();

            Assert.True(Manifest.NeedLiveUpdate(Folders.Write(folder, "old.myp", "client 1")));
            Assert.False(Manifest.NeedLiveUpdate(Path.Combine(_server.Folder, "mft.myp")));
        }

        [Fact]
        public void DownloadFailsWhenNothingListens()
        {
            // The setting is saved and restored in finally because later tests rely on it pointing
            // at the running server.
            object url = Settings.Default["ManifestUrl"];
            Settings.Default["ManifestUrl"] = $"http://127.0.0.1:{PatchServer.FreePort()}/manifest";
            try
            {
                Assert.False(Manifest.Download());
            }
            finally
            {
                Settings.Default["ManifestUrl"] = url;
            }
        }
    }
}
