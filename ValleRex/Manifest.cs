using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using ValleRex.Properties;

namespace ValleRex
{
    /// <summary>
    /// The patch manifest, read from the address in the ManifestUrl setting. It is plain text, one
    /// entry a line, "kind hash path": kind "launcher" for a file beside ValleRex.exe, "game" for a
    /// file in the game folder, and "mft" for the client's current mft.myp, which has no path. The
    /// hash is GetFileHash's, and each file is served at "kind/path" beside the manifest.
    /// </summary>
    static class Manifest
    {
        private static readonly Dictionary<string, string> LauncherFiles = new Dictionary<string, string>();
        private static readonly Dictionary<string, string> GameFiles = new Dictionary<string, string>();
        private static string MftHash;
        private static Uri ManifestUri;

        /// <summary>
        /// The file's SHA-256 in lowercase hex.
        /// </summary>
        public static string GetFileHash(string path)
        {
            using (SHA256 sha = SHA256.Create())
            using (FileStream stream = File.OpenRead(path))
            {
                return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
            }
        }

        public static bool Download()
        {
            try
            {
                Uri uri = new Uri(Settings.Default.ManifestUrl);
                string text;
                using (DrasarioWebClient wc = new DrasarioWebClient())
                {
                    text = wc.DownloadString(uri);
                }

                LauncherFiles.Clear();
                GameFiles.Clear();
                MftHash = null;
                ManifestUri = uri;
                foreach (string line in text.Split('\n'))
                {
                    string[] fields = line.Trim().Split(new[] { ' ' }, 3);
                    if (fields.Length == 3 && fields[0] == "launcher")
                        LauncherFiles[fields[2]] = fields[1];
                    else if (fields.Length == 3 && fields[0] == "game")
                        GameFiles[fields[2]] = fields[1];
                    else if (fields.Length >= 2 && fields[0] == "mft")
                        MftHash = fields[1];
                }
                return true;
            }
            catch (Exception ex)
            {
                Logger.Error("Manifest Download Error", ex, true);
            }
            return false;
        }

        /// <summary>
        /// The launcher files that are missing or differ from the manifest; with force, all of them.
        /// </summary>
        public static List<string> CheckLauncherFiles(bool force)
        {
            return CheckFiles(LauncherFiles, Program.BasePath, force);
        }

        /// <summary>
        /// The game files that are missing or differ from the manifest; with force, all of them.
        /// </summary>
        public static List<string> CheckGameFiles(bool force)
        {
            return GameDll.IsPathValid ? CheckFiles(GameFiles, GameDll.BasePath, force) : new List<string>();
        }

        /// <summary>
        /// Writes each file as "name.upd" beside the launcher, for ValleRexUpdater and
        /// Program.UpdateTheUpdater to move into place: updater tells that ValleRexUpdater itself
        /// came, updated that anything else did.
        /// </summary>
        public static void PatchLauncherFiles(List<string> files, out bool updated, out bool updater)
        {
            updated = false;
            updater = false;
            foreach (string file in files)
            {
                if (!DownloadFile("launcher", file, Path.Combine(Program.BasePath, file + ".upd")))
                    continue;

                if (file == "ValleRexUpdater.exe" || file == "ValleRexUpdater.pdb")
                    updater = true;
                else
                    updated = true;
            }
        }

        /// <summary>
        /// Replaces each file in the game folder.
        /// </summary>
        public static void PatchGameFiles(List<string> files)
        {
            foreach (string file in files)
                DownloadFile("game", file, Path.Combine(GameDll.BasePath, file));
        }

        /// <summary>
        /// True when the client's mft.myp differs from the manifest's.
        /// </summary>
        public static bool NeedLiveUpdate(string file)
        {
            try
            {
                return MftHash != null && GetFileHash(file) != MftHash;
            }
            catch (Exception ex)
            {
                Logger.Error("Manifest Live Update Check Error", ex, true);
            }
            return false;
        }

        public static bool CustomUIExists()
        {
            return GameDll.IsPathValid && Directory.Exists(Path.Combine(GameDll.BasePath, "ui", "custom"));
        }

        private static List<string> CheckFiles(Dictionary<string, string> files, string folder, bool force)
        {
            List<string> outdated = new List<string>();
            foreach (KeyValuePair<string, string> file in files)
            {
                try
                {
                    string path = Path.Combine(folder, file.Key);
                    if (force || !File.Exists(path) || GetFileHash(path) != file.Value)
                        outdated.Add(file.Key);
                }
                catch (Exception ex)
                {
                    Logger.Error(string.Format("Manifest Check File Error [{0}]", file.Key), ex, true);
                }
            }
            return outdated;
        }

        private static bool DownloadFile(string kind, string file, string path)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                using (DrasarioWebClient wc = new DrasarioWebClient())
                {
                    wc.DownloadFile(new Uri(ManifestUri, kind + "/" + file), path);
                }
                Logger.Info(string.Format("Manifest Downloaded [{0}]", path));
                return true;
            }
            catch (Exception ex)
            {
                Logger.Error(string.Format("Manifest Download File Error [{0}]", file), ex, true);
            }
            return false;
        }
    }
}
