using System;
using System.Diagnostics;
using System.IO;
using ValleRex.Properties;

namespace ValleRex
{
    /// <summary>
    /// The game folder (that of the game.dll chosen in the settings), the arguments that a link
    /// or the debug panel fills in, and the running game.
    /// </summary>
    static class GameDll
    {
        public static class Arguments
        {
            public static string Host;
            public static ushort Port;
            public static string Account;
            public static string Pass;
            public static FileInfo Path;
            public static bool Ready;
        }

        /// <summary>
        /// Held while Patcher.Patches and Patcher.Reads are changed or applied.
        /// </summary>
        public static readonly object PatchLock = new object();
        public static string BasePath;
        public static Process Proc;
        public static bool Running = false;

        public static bool IsPathValid => !string.IsNullOrEmpty(BasePath) && File.Exists(Path.Combine(BasePath, "game.dll"));

        /// <summary>
        /// Takes the game folder again from the game.dll kept in the settings, and forgets it when
        /// that file is gone.
        /// </summary>
        public static void CheckPath()
        {
            try
            {
                BasePath = File.Exists(Settings.Default.Path) ? Path.GetDirectoryName(Settings.Default.Path) : null;
            }
            catch (Exception ex) { Logger.Error("Check Game Path Error", ex, true); }
        }

        public static bool IsRunning()
        {
            try
            {
                return Running && Proc != null && !Proc.HasExited;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Starts game.dll in its folder with "host port account password" as its command line,
        /// applies the stored patches once it waits for input, and tells the main window when it
        /// starts and when it exits.
        /// </summary>
        public static bool Start(bool debug)
        {
            try
            {
                string commandLine = $"{Arguments.Host} {Arguments.Port} {Arguments.Account} {Arguments.Pass}";
                Process proc = Process.Start(new ProcessStartInfo
                {
                    FileName = Arguments.Path.FullName,
                    WorkingDirectory = Arguments.Path.DirectoryName,
                    Arguments = commandLine,
                    UseShellExecute = false
                });

                Proc = proc;
                Running = true;
                proc.EnableRaisingEvents = true;
                proc.Exited += (s, e) =>
                {
                    Proc = null;
                    Running = false;
                    MainWindow.Instance.GameClosed();
                };

                try { proc.WaitForInputIdle(10 * 1000); } catch { }
                lock (PatchLock)
                {
                    foreach (Patcher.Patch patch in Patcher.Patches.Values)
                    {
                        if (!PatchLive(patch))
                            Logger.Warn($"Patch [{patch.Name}] not applied");
                    }
                }

                MainWindow.Instance.GameStarted(debug);
                return true;
            }
            catch (Exception ex)
            {
                Logger.Error("Game Start Error", ex, true);
            }
            return false;
        }

        /// <summary>
        /// Writes the patch's bytes into the running game at game.dll's base plus its offset.
        /// </summary>
        public static bool PatchLive(Patcher.Patch patch)
        {
            try
            {
                if (IsRunning())
                {
                    IntPtr address = Proc.MainModule.BaseAddress + patch.Offset;
                    UIntPtr size = (UIntPtr)patch.Bytes.Length;
                    WinAPI.VirtualProtectEx(Proc.Handle, address, size, WinAPI.PAGE_EXECUTE_READWRITE, out uint oldProtect);
                    bool success = WinAPI.WriteProcessMemory(Proc.Handle, address, patch.Bytes, patch.Bytes.Length, out IntPtr written);
                    WinAPI.VirtualProtectEx(Proc.Handle, address, size, oldProtect, out oldProtect);
                    return success && (int)written == patch.Bytes.Length;
                }
            }
            catch (Exception ex)
            {
                Logger.Error($"Patch Live Error [{patch.Name}]", ex, true);
            }
            return false;
        }

        /// <summary>
        /// Reads the entry's length of bytes from the running game at game.dll's base plus its
        /// offset; data is null when that fails.
        /// </summary>
        public static bool ReadLive(Patcher.Read read, out byte[] data)
        {
            data = null;
            try
            {
                if (IsRunning())
                {
                    byte[] buffer = new byte[read.Length];
                    if (WinAPI.ReadProcessMemory(Proc.Handle, Proc.MainModule.BaseAddress + read.Offset, buffer, buffer.Length, out IntPtr count) && (int)count == buffer.Length)
                    {
                        data = buffer;
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error($"Read Live Error [{read.Name}]", ex, true);
            }
            return false;
        }

        public static void BringToFront()
        {
            try
            {
                if (IsRunning())
                    WinAPI.SetForegroundWindow(Proc.MainWindowHandle);
            }
            catch (Exception ex) { Logger.Error("Game Bring To Front Error", ex, true); }
        }

        /// <summary>
        /// The official client patcher in the game folder, or null.
        /// </summary>
        public static string GetCamelotExe()
        {
            return GetGameFile("camelot.exe");
        }

        /// <summary>
        /// The client's patch manifest in the game folder, or null.
        /// </summary>
        public static string GetMftMyp()
        {
            return GetGameFile("mft.myp");
        }

        /// <summary>
        /// Deletes mft.myp, so that camelot.exe checks the whole client again.
        /// </summary>
        public static void DeleteManifest()
        {
            try
            {
                string file = GetMftMyp();
                if (file != null)
                    File.Delete(file);
            }
            catch (Exception ex) { Logger.Error("Delete Manifest Error", ex, true); }
        }

        private static string GetGameFile(string name)
        {
            if (!IsPathValid)
                return null;
            string path = Path.Combine(BasePath, name);
            return File.Exists(path) ? path : null;
        }
    }
}
