using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;

namespace ValleRex
{
    /// <summary>
    /// The patches and reads that the launcher service sends for the running game, in their text
    /// forms, which hold no '|' because the service joins entries with it.
    /// </summary>
    static class Patcher
    {
        /// <summary>
        /// "name,offset,bytes": the offset from game.dll's base and the bytes to write, both in hex,
        /// for example "nofog,1A2B3C,9090".
        /// </summary>
        public class Patch
        {
            public string Name;
            public int Offset;
            public byte[] Bytes;
        }

        /// <summary>
        /// "name,offset,length": the offset from game.dll's base in hex and the number of bytes to
        /// read, for example "health,1A2B00,4".
        /// </summary>
        public class Read
        {
            public string Name;
            public int Offset;
            public int Length;
        }

        public static Dictionary<string, Patch> Patches = new Dictionary<string, Patch>();
        public static Dictionary<string, Read> Reads = new Dictionary<string, Read>();

        /// <summary>
        /// Null when the entry is malformed: not three fields, no name, an offset or bytes that
        /// aren't hex, or an odd count of hex digits.
        /// </summary>
        public static Patch Parse(string data)
        {
            string[] fields = data.Split(',');
            if (fields.Length != 3 || fields[0] == "" || !TryParseOffset(fields[1], out int offset))
                return null;

            string hex = fields[2];
            if (hex.Length == 0 || hex.Length % 2 != 0)
                return null;

            byte[] bytes = new byte[hex.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
            {
                if (!byte.TryParse(hex.Substring(i * 2, 2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out bytes[i]))
                    return null;
            }

            return new Patch { Name = fields[0], Offset = offset, Bytes = bytes };
        }

        /// <summary>
        /// Null when the entry is malformed: not three fields, no name, an offset that isn't hex,
        /// or a length that isn't a positive number.
        /// </summary>
        public static Read ParseRead(string data)
        {
            string[] fields = data.Split(',');
            if (fields.Length != 3 || fields[0] == "" || !TryParseOffset(fields[1], out int offset)
                || !int.TryParse(fields[2], NumberStyles.None, CultureInfo.InvariantCulture, out int length) || length <= 0)
                return null;

            return new Read { Name = fields[0], Offset = offset, Length = length };
        }

        private static bool TryParseOffset(string text, out int offset)
        {
            return int.TryParse(text, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out offset);
        }

        /// <summary>
        /// The build part of game.dll's file version, for example 1127 for 1.0.1127.0.
        /// </summary>
        public static int ParseVersion()
        {
            return FileVersionInfo.GetVersionInfo(Path.Combine(GameDll.BasePath, "game.dll")).FileBuildPart;
        }

        /// <summary>
        /// The same as ValleRexUpdater's own: the launcher can't load ValleRexUpdater.exe to call
        /// it, because a loaded assembly locks the very file that UpdateTheUpdater replaces.
        /// </summary>
        public static bool IsFileLocked(FileInfo file)
        {
            FileStream stream = null;

            try
            {
                stream = file.Open(FileMode.Open, FileAccess.ReadWrite, FileShare.None);
            }
            catch (IOException)
            {
                //the file is unavailable because it is:
                //still being written to
                //or being processed by another thread
                //or does not exist (has already been processed)
                return true;
            }
            finally
            {
                if (stream != null)
                    stream.Close();
            }

            //file is not locked
            return false;
        }
    }
}
