/*
 * Downloads a custom UI zip archive into the game folder, installs it under the game's ui
 * directory, refreshes a set of default ini files and marks the custom UI in the user settings
 * file. Download must run before Apply: it saves the archive as customui.dat under
 * GameDll.BasePath, and Apply opens it, extracts it through ExtractArchive and deletes it. Apply
 * moves any existing ui/custom folder to ui/custom.bak before extracting, so one previous version
 * is kept. The public methods log failures through Logger and report them as a false or null
 * result instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Threading;
using System.Threading.Tasks;

namespace ValleRex
{
    class CustomUI
    {
        /// <summary>
        /// Ini files that Apply fetches one by one from the UI server after extraction, each saved
        /// under the same name in GameDll.BasePath.
        /// </summary>
        private static readonly List<string> DefaultInis = new List<string>()
        {
            "default.ini",
            "default800.ini",
            "default1024.ini",
            "default1152.ini",
            "default1280.ini",
            "default1600.ini",
            "default1920.ini",
            "default2560.ini"
        };

        /// <summary>
        /// Blocks the caller until the download ends: the work runs on a pool thread, task.Wait
        /// waits for that thread, and the completion handler wakes it. Returns false when the game
        /// path is invalid or any step sets result to false. Progress is sent to
        /// mainWindow.UpdateFile keyed by url.
        /// </summary>
        public static bool Download( string url, MainWindow mainWindow )
        {
            // Written from the pool thread and from the completion handler, and read only after
            // task.Wait returns.
            bool result = true;
            if( !GameDll.IsPathValid )
            {
                return false;
            }

            var task = Task.Run(() =>
            {
                try
                {
                    using( DrasarioWebClient wc = new DrasarioWebClient() )
                    {
                        int last_percent = 0;
                        wc.DownloadProgressChanged += ( sender, e ) =>
                        {
                            var val = e.ProgressPercentage;
                            // Only changes in percentage reach the window, so repeated events at
                            // one value, e.g. 42 then 42 again, cause a single update.
                            if( val != last_percent )
                            {
                                last_percent = val;
                                mainWindow.UpdateFile( url, val );
                            }
                        };
                        wc.DownloadFileCompleted += ( object sender, System.ComponentModel.AsyncCompletedEventArgs args ) =>
                        {
                            if( args.Error != null || args.Cancelled )
                            {
                                result = false;
                                Logger.Error( string.Format( "CustomUI Download Failed [{0}]", url ), args.Error, true );
                            }
                            // UserState is the lock object p passed to DownloadFileAsync, so this
                            // lock can only be taken once the waiting thread has released it
                            // inside Monitor.Wait.
                            lock( args.UserState )
                            {
                                // releases blocked thread
                                Monitor.Pulse( args.UserState );
                            }
                        };

                        object p = new object();

                        string archivePath = Path.GetFullPath(Path.Combine(GameDll.BasePath, "customui.dat"));
                        // A leftover archive is removed first; if the delete fails, the error is
                        // logged and the download still goes ahead.
                        if( File.Exists( archivePath ) )
                        {
                            try
                            {
                                File.Delete( archivePath );
                            }
                            catch( Exception ex )
                            {
                                Logger.Error( "CustomUI Download File Delete Error", ex, true );
                            }
                        }

                        try
                        {
                            string dir = Path.GetDirectoryName(archivePath);
                            if( !Directory.Exists( dir ) )
                            {
                                Directory.CreateDirectory( dir );
                            }
                        }
                        catch( Exception ex )
                        {
                            Logger.Error( string.Format( "CustomUI Download Create Directory Error [{0}]", archivePath ), ex, true );
                        }

                        try
                        {
                            // An invalid url makes this constructor throw, and the catch below
                            // turns that into a false result.
                            Uri uri = new Uri(url);
                            // The lock is taken before the download starts and held until
                            // Monitor.Wait releases it, so the completion handler cannot pulse
                            // before this thread is waiting.
                            lock( p )
                            {
                                wc.DownloadFileAsync( uri, archivePath, p );

                                // Wait for the lock to be pulsed
                                Monitor.Wait( p );
                            }
                        }
                        catch( Exception ex )
                        {
                            result = false;
                            Logger.Error( string.Format( "CustomUI Download File Error [{0}]", archivePath ), ex, true );
                        }
                    }
                }
                catch( Exception ex )
                {
                    result = false;
                    Logger.Error( "CustomUI Download Error", ex, true );
                }
            });
            task.Wait();

            if( result )
            {
                Logger.Info( string.Format( "Custom UI Downloaded [{0}]", url ) );
            }

            return result;
        }

        /// <summary>
        /// Installs the archive saved by Download. Returns false when the game path is invalid, the
        /// ui folder is missing, or opening or extracting the archive throws. After a successful
        /// extraction it returns true even if refreshing the default ini files fails, since those
        /// errors are only logged.
        /// </summary>
        public static bool Apply()
        {
            try
            {
                if( !GameDll.IsPathValid )
                {
                    return false;
                }

                string uiDir = Path.Combine(GameDll.BasePath, "ui");
                if( !Directory.Exists( uiDir ) )
                {
                    return false;
                }

                string customBak = Path.Combine(uiDir, "custom.bak");
                try
                {
                    // Only one backup is kept, so the previous custom.bak is deleted before the
                    // current custom folder takes its place.
                    if( Directory.Exists( customBak ) )
                    {
                        Directory.Delete( customBak, true );
                    }
                }
                catch( Exception ex )
                {
                    Logger.Error("CustomUI Apply Error Deleting Backup", ex, true);
                }

                string custom = Path.Combine(uiDir, "custom");
                try
                {
                    if( Directory.Exists( custom ) )
                    {
                        Directory.Move( custom, customBak );
                    }
                }
                catch( Exception ex )
                {
                    Logger.Error("CustomUI Apply Error Moving Custom", ex, true);
                }

                // Normally true after the move; if the move failed, the existing folder is left in
                // place.
                if( !Directory.Exists( custom ) )
                {
                    Directory.CreateDirectory( custom );
                }

                string archivePath = Path.Combine(GameDll.BasePath, "customui.dat");
                // Entries are placed relative to the ui folder, not the custom folder.
                using( ZipArchive archive = ZipFile.OpenRead( archivePath ) )
                {
                    ExtractArchive( archive, uiDir );
                }

                try
                {
                    // The archive is discarded once extracted; a failed delete is ignored.
                    File.Delete( archivePath );
                }
                catch
                {
                }

                Logger.Info( "Custom UI Applied" );

                try
                {
                    using( DrasarioWebClient wc = new DrasarioWebClient() )
                    {
                        const string url = "https://ui.game-shard.example/";
                        foreach( string f in DefaultInis )
                        {
                            try
                            {
                                string path = Path.GetFullPath(Path.Combine(GameDll.BasePath, f));
                                // Each ini is first downloaded to one shared temporary file, so a
                                // failed download leaves the existing ini untouched.
                                string tempPath = Path.Combine(GameDll.BasePath, "default.tmp");

                                if( File.Exists( tempPath ) )
                                {
                                    File.Delete( tempPath );
                                }
                                wc.DownloadFile( url + f, tempPath );

                                // The old ini is replaced only when the new download is non-empty;
                                // e.g. a 0-byte temp file keeps the current default1024.ini, and
                                // the temp file stays until the next loop pass deletes it.
                                if( File.Exists( path ) && File.Exists( tempPath ) && new FileInfo( tempPath ).Length > 0 )
                                {
                                    File.Delete( path );
                                }

                                // If no ini existed before, the temp file is moved in whatever its
                                // size.
                                if( !File.Exists( path ) && File.Exists( tempPath ) )
                                {
                                    File.Move( tempPath, path );
                                }
                                Logger.Debug( string.Format( "Custom UI Downloaded Default [{0}]", f ) );
                            }
                            catch( Exception ex )
                            {
                                Logger.Error( string.Format( "Custom UI Download Default [{0}]", f ), ex, true );
                            }
                        }
                    }
                }
                catch( Exception ex )
                {
                    Logger.Error( "Custom UI Download Defaults", ex, true );
                }

                return true;
            }
            catch( Exception ex )
            {
                Logger.Error( "CustomUI Apply Error", ex, true );
            }

            return false;
        }

        /// <summary>
        /// Writes each entry under destDir and refuses any entry whose resolved path leaves it; the
        /// first such entry throws IOException, stopping the extraction with earlier entries
        /// already written.
        /// </summary>
        private static void ExtractArchive( ZipArchive archive, string destDir )
        {
            string root = Path.GetFullPath( destDir );
            if( !root.EndsWith( Path.DirectorySeparatorChar.ToString() ) )
            {
                root += Path.DirectorySeparatorChar;
            }

            foreach( ZipArchiveEntry entry in archive.Entries )
            {
                string dest = Path.GetFullPath( Path.Combine( root, entry.FullName ) );
                // An entry such as ..\x.ini resolves above root and fails this test.
                if( !dest.StartsWith( root, StringComparison.OrdinalIgnoreCase ) )
                {
                    throw new IOException( string.Format( "Archive entry [{0}] is outside [{1}]", entry.FullName, root ) );
                }

                // Entries with an empty Name are directory entries, whose FullName ends in a
                // slash.
                if( string.IsNullOrEmpty( entry.Name ) )
                {
                    Directory.CreateDirectory( dest );
                }
                else
                {
                    Directory.CreateDirectory( Path.GetDirectoryName( dest ) );
                    // This overload does not overwrite, so an existing file at dest throws and
                    // Apply returns false.
                    entry.ExtractToFile( dest );
                }
            }
        }

        /// <summary>
        /// Makes sure user.dat in the character settings folder has item1=8 in its [interface]
        /// section, and creates the file with that section and a [main] section if it is missing.
        /// When the base path is empty, nothing is written.
        /// </summary>
        public static void SetUICustomInSettings()
        {
            try
            {
                string path = CharacterSettings.GetBasePath();
                if( !string.IsNullOrEmpty( path ) )
                {
                    string user = Path.Combine(path, "user.dat");
                    if(!File.Exists(user))
                    {
                        File.WriteAllText( user, "[interface]\r\nitem1=8\r\n[main]\r\nversion=1409" );
                    }
                    else
                    {
                        // Splitting on newline and trimming each line turns CRLF input into plain
                        // lines, which are written back with CRLF. Fully empty pieces are dropped,
                        // while whitespace-only lines come back as blank lines.
                        var lines = File.ReadAllText(user).Split('\n');
                        var section = "";
                        var sb = "";
                        var set = false;
                        foreach( var line in lines )
                        {
                            if( !string.IsNullOrEmpty( line ) )
                            {
                                var l = line.Trim();
                                if( l.StartsWith( "[" ) )
                                {
                                    // An interface section without item1 gets it before the next section.
                                    if( section == "[interface]" && !set )
                                    {
                                        sb += "item1=8\r\n";
                                        set = true;
                                    }
                                    section = l;
                                }
                                else if( section == "[interface]" && l.StartsWith( "item1=" ) )
                                {
                                    // Every item1 line inside [interface] is rewritten in place,
                                    // keeping its position.
                                    l = "item1=8";
                                    set = true;
                                }

                                sb += l + "\r\n";
                            }
                        }

                        // Reached when no [interface] section got item1 before a later header. If
                        // the last section is [interface], item1 is appended to it; otherwise a
                        // new section is added. E.g. a file holding only [main] ends with
                        // [interface] and item1=8.
                        if( !set )
                        {
                            sb += ( section == "[interface]" ? "" : "[interface]\r\n" ) + "item1=8\r\n";
                        }

                        File.WriteAllText( user, sb );
                    }
                }
                Logger.Info( "Custom UI Set in INI File" );
            }
            catch( Exception ex )
            {
                Logger.Error( "Custom UI Update Settings Error", ex, true );
            }
        }

        /// <summary>
        /// Returns the path of the first .exe in ui/custom, or null when the game path is invalid,
        /// the folder is missing or it holds no exe. Which file counts as first follows the order
        /// that Directory.GetFiles returns.
        /// </summary>
        public static string GetOptionsChooser()
        {
            try
            {
                if( GameDll.IsPathValid )
                {
                    string customDir = Path.Combine(GameDll.BasePath, "ui", "custom");
                    if( Directory.Exists( customDir ) )
                    {
                        var exes = Directory.GetFiles(customDir, "*.exe");
                        if( exes.Length > 0 )
                        {
                            return exes[0];
                        }
                    }
                }
            }
            catch( Exception ex )
            {
                Logger.Error( "Custom UI Update Settings Error", ex, true );
            }

            return null;
        }
    }
}
