/*
 * Checks CustomUI in a temporary game folder: Apply unpacks customui.dat into the ui folder, moves
 * the old ui/custom to ui/custom.bak and deletes the archive, and it refuses an archive whose
 * entries would land outside ui. SetUICustomInSettings is checked against a user.dat under a
 * redirected config folder.
 */
using System;
using System.IO;
using System.IO.Compression;
using Xunit;

namespace ValleRex.Tests
{
    public class CustomUITests
    {
        /// <summary>
        /// GameDll.BasePath is static, so every test sets it to its own fresh folder before calling
        /// CustomUI.
        /// </summary>
        private static string GameFolder()
        {
            string game = Folders.Create();
            Folders.Write(game, "game.dll", "");
            Folders.Write(game, "ui/custom/old.xml", "old");
            GameDll.BasePath = game;
            return game;
        }

        /// <summary>
        /// Each entry holds its own name as text, so an assert can tell which entry ended up in
        /// which file.
        /// </summary>
        private static void PlaceArchive(string game, params string[] entries)
        {
            using (ZipArchive zip = ZipFile.Open(Path.Combine(game, "customui.dat"), ZipArchiveMode.Create))
            {
                foreach (string entry in entries)
                {
                    using (StreamWriter writer = new StreamWriter(zip.CreateEntry(entry).Open()))
                        writer.Write(entry);
                }
            }
        }

        [Fact]
        public void ApplyReplacesUICustomAndKeepsTheOldOne()
        {
            string game = GameFolder();
            PlaceArchive(game, "custom/new.xml", "custom/Options.exe");

            Assert.True(CustomUI.Apply());

            Assert.Equal("custom/new.xml", File.ReadAllText(Path.Combine(game, "ui", "custom", "new.xml")));
            Assert.False(File.Exists(Path.Combine(game, "ui", "custom", "old.xml")));
            Assert.Equal("old", File.ReadAllText(Path.Combine(game, "ui", "custom.bak", "old.xml")));
            Assert.False(File.Exists(Path.Combine(game, "customui.dat")));
            // GetOptionsChooser resolves to the Options.exe unpacked into ui/custom.
            Assert.Equal(Path.Combine(game, "ui", "custom", "Options.exe"), CustomUI.GetOptionsChooser());
        }

        [Fact]
        public void ApplyRefusesAnEntryOutsideTheUIFolder()
        {
            string game = GameFolder();
            // Resolved under ui, "../escaped.xml" would land in the game folder itself, so the
            // whole Apply fails and nothing is written there.
            PlaceArchive(game, "../escaped.xml");

            Assert.False(CustomUI.Apply());

            Assert.False(File.Exists(Path.Combine(game, "escaped.xml")));
        }

        [Fact]
        public void SetUICustomInSettingsSelectsTheCustomInterface()
        {
            string config = Folders.Create();
            // Setting XDG_CONFIG_HOME moves CharacterSettings.GetBasePath under the temporary
            // folder, which the StartsWith assert confirms.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
            string user = Folders.Write(CharacterSettings.GetBasePath(), "user.dat", "[interface]\nitem1=3\nitem2=5\n[main]\nversion=1409\n");

            CustomUI.SetUICustomInSettings();

            Assert.StartsWith(config, user);
            // Only item1 in [interface] changes, from 3 to 8; the other keys stay and the line
            // endings come back as CRLF.
            Assert.Equal("[interface]\r\nitem1=8\r\nitem2=5\r\n[main]\r\nversion=1409\r\n", File.ReadAllText(user));
        }
    }
}
