using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace ValleRex
{
    /// <summary>
    /// The Windows calls of the launcher and of the game side, and the process scan that the
    /// launcher service asks for.
    /// </summary>
    public static class WinAPI
    {
        public const int GWL_EXSTYLE = -20;
        public const uint PAGE_EXECUTE_READWRITE = 0x40;

        [StructLayout(LayoutKind.Sequential)]
        public struct Rect
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }

        [DllImport("kernel32.dll")]
        public static extern bool AllocConsole();

        [DllImport("user32.dll")]
        public static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll")]
        public static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        public static extern bool GetWindowRect(IntPtr hWnd, ref Rect lpRect);

        [DllImport("user32.dll")]
        public static extern int GetWindowLong(IntPtr hWnd, int nIndex);

        [DllImport("user32.dll")]
        public static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool CheckRemoteDebuggerPresent(IntPtr hProcess, ref bool isDebuggerPresent);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool ReadProcessMemory(IntPtr hProcess, IntPtr lpBaseAddress, byte[] lpBuffer, int dwSize, out IntPtr lpNumberOfBytesRead);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool WriteProcessMemory(IntPtr hProcess, IntPtr lpBaseAddress, byte[] lpBuffer, int nSize, out IntPtr lpNumberOfBytesWritten);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool VirtualProtectEx(IntPtr hProcess, IntPtr lpAddress, UIntPtr dwSize, uint flNewProtect, out uint lpflOldProtect);

        /// <summary>
        /// The SHA-256 of the machine's Windows installation id (MachineGuid, read from the 64-bit
        /// registry view), or of the machine name where that id can't be read, in lowercase hex.
        /// </summary>
        public static string GetFingerprint()
        {
            string id = Environment.MachineName;
            try
            {
                using (var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                {
                    id = key?.GetValue("MachineGuid") as string ?? id;
                }
            }
            catch (Exception ex) { Logger.Error("Fingerprint Error", ex, false); }

            using (var sha = SHA256.Create())
            {
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(id))).Replace("-", "").ToLowerInvariant();
            }
        }

        /// <summary>
        /// Registers vallerex:// for the current user, so that a link starts this ValleRex.exe with
        /// the link as its first argument.
        /// </summary>
        public static void RegisterURLScheme()
        {
            try
            {
                string exe = Assembly.GetExecutingAssembly().Location;
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\Classes\vallerex"))
                {
                    key.SetValue("", "URL:ValleRex");
                    key.SetValue("URL Protocol", "");
                    using (RegistryKey command = key.CreateSubKey(@"shell\open\command"))
                    {
                        command.SetValue("", "\"" + exe + "\" \"%1\"");
                    }
                }
            }
            catch (Exception ex) { Logger.Error("Register URL Scheme Error", ex, true); }
        }

        public class Proc
        {
            public int Id;
            public string Name;

            public override string ToString() { return Name + ":" + Id; }
        }

        public class Module
        {
            public string Path;

            public override string ToString() { return Path; }
        }

        /// <summary>
        /// Scans the running processes against the launcher service's lists, which hold process
        /// names without ".exe", compared case-insensitively: a process in WHITE_LIST_PROC is
        /// skipped; one in PROC_MODULE_CHECK is listed with its modules; one in BLACK_LIST_PROC, or
        /// whose name or window title holds a word of BLACK_LIST_WORD, is listed without them.
        /// With all, every process is listed with its modules.
        /// </summary>
        public static List<KeyValuePair<Proc, List<Module>>> GetProcsAndModules(bool all)
        {
            var result = new List<KeyValuePair<Proc, List<Module>>>();
            foreach (Process process in Process.GetProcesses())
            {
                try
                {
                    string name = process.ProcessName;
                    Predicate<string> isName = p => string.Equals(p, name, StringComparison.OrdinalIgnoreCase);
                    if (!all && DrasarioWebSocket.WHITE_LIST_PROC.Exists(isName))
                        continue;

                    bool withModules = all || DrasarioWebSocket.PROC_MODULE_CHECK.Exists(isName);
                    if (!withModules && !DrasarioWebSocket.BLACK_LIST_PROC.Exists(isName))
                    {
                        string title = process.MainWindowTitle;
                        if (!DrasarioWebSocket.BLACK_LIST_WORD.Exists(w => w != "" && (name.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0 || title.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0)))
                            continue;
                    }

                    var modules = new List<Module>();
                    if (withModules)
                    {
                        try
                        {
                            foreach (ProcessModule module in process.Modules)
                                modules.Add(new Module { Path = module.FileName });
                        }
                        catch (Exception ex) { Logger.Debug($"Modules of [{name}] not readable: {ex.Message}"); }
                    }
                    result.Add(new KeyValuePair<Proc, List<Module>>(new Proc { Id = process.Id, Name = name }, modules));
                }
                catch (Exception ex) { Logger.Debug($"Process [{process.Id}] not readable: {ex.Message}"); }
                finally { process.Dispose(); }
            }
            return result;
        }
    }
}
