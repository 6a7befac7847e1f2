using System;
using System.IO;
using Xunit;

// The launcher keeps its folders and settings in static fields, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ValleRex.Tests
{
    static class Folders
    {
        public static string Create()
        {
            string path = Path.Combine(Path.GetTempPath(), "vallerex-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }

        public static string Write(string folder, string name, string text)
        {
            string path = Path.Combine(folder, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }
    }
}
