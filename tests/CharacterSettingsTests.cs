/*
 * Checks CharacterSettings.Copy, which copies chosen sections from one character .ini file into
 * another, with the first flag selecting [Panels] and the second [Quickbar].
 */
using System.IO;
using Xunit;

namespace ValleRex.Tests
{
    public class CharacterSettingsTests
    {
        /// <summary>
        /// Only the source has [Quickbar], so the second test shows how a section the target lacks
        /// is added.
        /// </summary>
        private const string Source = "[Panels]\r\nchat=1\r\n[Quickbar]\r\nslot1=45\r\n[Main]\r\nname=Source\r\n";
        private const string Target = "[Panels]\r\nchat=0\r\n[Main]\r\nname=Target\r\n";

        [Fact]
        public void PanelsOnlyReplaceTheTargetsPanels()
        {
            string folder = Folders.Create();
            string source = Folders.Write(folder, "Source-41.ini", Source);
            string target = Folders.Write(folder, "Target-41.ini", Target);

            Assert.True(CharacterSettings.Copy(source, target, true, false));

            // Only [Panels] changes: the target's [Main] stays and the source's [Quickbar] isn't
            // copied.
            Assert.Equal("[Panels]\r\nchat=1\r\n[Main]\r\nname=Target\r\n", File.ReadAllText(target));
        }

        [Fact]
        public void QuickbarsOnlyAreAddedAfterTheTargetsSections()
        {
            string folder = Folders.Create();
            string source = Folders.Write(folder, "Source-41.ini", Source);
            string target = Folders.Write(folder, "Target-41.ini", Target);

            Assert.True(CharacterSettings.Copy(source, target, false, true));

            // The missing section is appended after the target's existing ones, not at its
            // position in the source.
            Assert.Equal("[Panels]\r\nchat=0\r\n[Main]\r\nname=Target\r\n[Quickbar]\r\nslot1=45\r\n", File.ReadAllText(target));
        }

        [Fact]
        public void TheSameFileTwiceIsRefused()
        {
            string source = Folders.Write(Folders.Create(), "Source-41.ini", Source);

            // Copying a file onto itself returns false and leaves the file unchanged.
            Assert.False(CharacterSettings.Copy(source, source, true, true));

            Assert.Equal(Source, File.ReadAllText(source));
        }
    }
}
