/*
 * Checks Patcher's parsing of patch lines "name,hexoffset,hexbytes" and read lines
 * "name,hexoffset,length", the version read from game.dll, and GameDll's helpers for the game
 * folder and its client files.
 */
using System.IO;
using ValleRex.Properties;
using Xunit;

namespace ValleRex.Tests
{
    public class GameDllTests
    {
        [Fact]
        public void ParsesPatchesAndRefusesMalformedOnes()
        {
            Patcher.Patch patch = Patcher.Parse("nofog,1A2B3C,90eb");
            Assert.Equal("nofog", patch.Name);
            // The offset is plain hex with no prefix, so "1A2B3C" gives 0x1A2B3C.
            Assert.Equal(0x1A2B3C, patch.Offset);
            Assert.Equal(new byte[] { 0x90, 0xEB }, patch.Bytes);

            // Refused in order: a missing field, an empty name, a "0x" prefix, an odd digit count
            // and a non-hex digit.
            Assert.Null(Patcher.Parse("nofog,1A2B3C"));
            Assert.Null(Patcher.Parse(",1A2B3C,90"));
            Assert.Null(Patcher.Parse("nofog,0x1A,90"));
            Assert.Null(Patcher.Parse("nofog,1A,909"));
            Assert.Null(Patcher.Parse("nofog,1A,9G"));
        }

        [Fact]
        public void ParsesReadsAndRefusesMalformedOnes()
        {
            Patcher.Read read = Patcher.ParseRead("health,1A2B00,4");
            Assert.Equal("health", read.Name);
            Assert.Equal(0x1A2B00, read.Offset);
            // The length is decimal, unlike the offset.
            Assert.Equal(4, read.Length);

            // Refused: a fourth field, a non-hex offset, a zero length and a length that isn't a
            // number.
            Assert.Null(Patcher.ParseRead("health,1A2B00,4,2"));
            Assert.Null(Patcher.ParseRead("health,XYZ,4"));
            Assert.Null(Patcher.ParseRead("health,1A2B00,0"));
            Assert.Null(Patcher.ParseRead("health,1A2B00,four"));
        }

        [Fact]
        public void ParseVersionReadsTheBuildOfGameDll()
        {
            string game = Folders.Create();
            // The test assembly is copied in as game.dll, so the expected value depends on that
            // assembly's own build.
            File.Copy(typeof(GameDllTests).Assembly.Location, Path.Combine(game, "game.dll"));
            GameDll.BasePath = game;

            Assert.Equal(1127, Patcher.ParseVersion());
        }

        [Fact]
        public void CheckPathKeepsTheFolderOfAnExistingGameDllOnly()
        {
            string game = Folders.Create();
            // Settings.Default.Path holds the full path of game.dll, and CheckPath keeps only its
            // folder.
            Settings.Default.Path = Folders.Write(game, "game.dll", "");
            GameDll.CheckPath();
            Assert.Equal(game, GameDll.BasePath);
            Assert.True(GameDll.IsPathValid);

            // A game.dll that doesn't exist makes the path invalid; BasePath isn't checked in this
            // case.
            Settings.Default.Path = Path.Combine(Folders.Create(), "game.dll");
            GameDll.CheckPath();
            Assert.False(GameDll.IsPathValid);
        }

        [Fact]
        public void FindsTheClientFilesAndDeletesItsManifest()
        {
            string game = Folders.Create();
            Folders.Write(game, "game.dll", "");
            GameDll.BasePath = game;
            // Both return null until the file exists, then its full path.
            Assert.Null(GameDll.GetCamelotExe());
            Assert.Null(GameDll.GetMftMyp());

            string camelot = Folders.Write(game, "camelot.exe", "");
            string mft = Folders.Write(game, "mft.myp", "");
            Assert.Equal(camelot, GameDll.GetCamelotExe());
            Assert.Equal(mft, GameDll.GetMftMyp());

            GameDll.DeleteManifest();
            Assert.False(File.Exists(mft));
        }
    }
}
