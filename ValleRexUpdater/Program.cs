/*
 * Finishes pending updates in the program's folder tree: for each file X.upd found there, it waits
 * for X to be unlocked, deletes X and renames X.upd to X, but it skips ValleRexUpdater.exe.upd. An
 * edendebug.txt file beside the executable, or an attached debugger, keeps the console visible and
 * pauses before exit. An edennoupdate.txt file turns the run into a dry run that logs each file
 * but deletes and moves nothing. When the first argument is "restart", it starts ValleRex.exe from
 * the same folder after the files are handled. The exit code is 1 only when listing the folder
 * failed.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.IO;
using System.Threading;
using System.Runtime.InteropServices;

namespace ValleRexUpdater
{
    class Program
    {
        /// <summary>
        /// Folder of the running executable; the marker files, the .upd search and the restart all
        /// use it.
        /// </summary>
        static string BasePath;
        static bool m_isDebug = false;
        static bool m_noUpdate = false;

        [DllImport("kernel32.dll")]
        static extern IntPtr GetConsoleWindow();

        [DllImport("user32.dll")]
        static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        const int SW_HIDE = 0;

        static void Main(string[] args)
        {
            BasePath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

            // Errors while checking the marker files are swallowed, so both flags stay false.
            try
            {
                if (File.Exists(Path.Combine(BasePath, "edendebug.txt")))
                    m_isDebug = true;

                if (File.Exists(Path.Combine(BasePath, "edennoupdate.txt")))
                    m_noUpdate = true;
            }
            catch { }

            try
            {
                // The console is hidden only outside debug mode; the WriteLine output below is
                // still written but not seen.
                if (!IsDebug)
                {
                    var handle = GetConsoleWindow();
                    ShowWindow(handle, SW_HIDE);
                }
            }
            catch { }

            Console.WriteLine("AutoUpdater - Started");

            // This becomes 1 only when the folder listing throws; a failure on one file is logged
            // and the loop goes on, so the exit code stays 0.
            int err = 0;

            try
            {
                var files = Directory.GetFiles(BasePath, "*.upd", SearchOption.AllDirectories);

                foreach (var tempFile in files)
                {
                    try
                    {
                        if(Path.GetFileName(tempFile) == "ValleRexUpdater.exe.upd")
                        {
                            continue;
                        }

                        // Cuts the four characters of ".upd", so "plugins/a.dll.upd" targets
                        // "plugins/a.dll".
                        var fileName = tempFile.Substring(0, tempFile.Length - 4);

                        if (File.Exists(fileName))
                        {
                            var fi = new FileInfo(fileName);
                            var rets = 0;

                            // At most 10 waits of 500 ms, about 5 seconds; the delete is then
                            // tried anyway, and if it throws, the per-file catch logs it and
                            // leaves the .upd file in place.
                            while (IsFileLocked(fi) && rets < 10)
                            {
                                Thread.Sleep(500);
                                rets++;
                                Console.WriteLine(string.Format("AutoUpdater - Delete Target [{0}] - Attempt [{1}/10]", fileName, rets));
                            }

                            // In a dry run the target is kept, so the check below reports "Error
                            // File Exists" for it.
                            if (!NoUpdate)
                                fi.Delete();
                        }

                        // Checked again so the move happens only once the target is gone.
                        if (!File.Exists(fileName))
                        {
                            if (!NoUpdate)
                                File.Move(tempFile, fileName);

                            Console.WriteLine(string.Format("AutoUpdater - Success [{0}]", fileName));
                        }
                        else
                        {
                            Console.WriteLine(string.Format("AutoUpdater - Error File Exists [{0}]", fileName));
                        }
                    }
                    catch(Exception e)
                    {
                        Console.WriteLine(string.Format("AutoUpdater - File Error [{0}]\n{1}", tempFile, e.ToString()));
                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("AutoUpdater - Error:\n" + e.ToString());

                err = 1;
            }

            if (IsDebug)
            {
                // On failure it waits for a key; otherwise it pauses 2 seconds so the output can
                // be read.
                if (err != 0)
                {
                    Console.WriteLine("Press a Key...");
                    Console.ReadKey();
                }
                else
                    Thread.Sleep(2000);
            }

            if(args.Length > 0 && args[0] == "restart")
            {
                Process.Start(new ProcessStartInfo()
                { WorkingDirectory = BasePath, Arguments = "restart", FileName = "ValleRex.exe" });
                Thread.Sleep(500);
            }

            Environment.Exit(err);
        }

        public static bool IsDebug
        { get { return Debugger.IsAttached || m_isDebug; } }

        public static bool NoUpdate
        { get { return m_noUpdate; } }

        /// <summary>
        /// Counts a file as locked when opening it for exclusive read-write throws an IOException,
        /// whatever the cause; other exception types are not caught here and reach the per-file
        /// catch in Main.
        /// </summary>
        private static bool IsFileLocked(FileInfo file)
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
                // Closes the test stream so the check itself doesn't hold the file when the caller
                // deletes it.
                if (stream != null)
                    stream.Close();
            }

            //file is not locked
            return false;
        }
    }
}
