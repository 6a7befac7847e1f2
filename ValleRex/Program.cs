using ValleRex.Properties;
using Microsoft.VisualBasic.ApplicationServices;
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Net;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;

namespace ValleRex
{
    public class Program
    {
        public static readonly Version Version = Assembly.GetExecutingAssembly().GetName().Version;
        public static bool IsARestart = false;
        public static string UIRequest = null;
        public static string UIFloatingMessages = null;
        public static string BasePath;

        private static bool m_isDebug = false;
        private static bool m_isLocal = false;
        private static bool m_noUpdate = false;

        public static bool IsDebug => Debugger.IsAttached || m_isDebug;
        public static bool IsLocal => m_isLocal;
        public static bool NoUpdate => m_noUpdate;

        public static bool Win7TLSPatched = false;
        private const string TlsKey = @"SYSTEM\CurrentControlSet\Control\SecurityProviders\SCHANNEL\Protocols\TLS 1.2\Client";

        [STAThread]
        public static void Main( string[] args )
        {
            RestoreSettings();
            CheckPath();
            CheckDebug();
            CheckTLS();

            ExtractUpdater();
            RotateLogs();
            Logger.Init();
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

            if( args.Length > 0 )
            {
                if( args[0] == "restart" )
                {
                    IsARestart = true;
                }
            }

            var task = Task.Run(() => { UpdateTheUpdater(); });

            SingleInstanceManager instances = new SingleInstanceManager();
            instances.Run( args );
        }

        private static void CheckDebug()
        {
            try
            {
                m_isDebug = File.Exists(Path.Combine(BasePath, "edendebug.txt"));
                m_isLocal = File.Exists(Path.Combine(BasePath, "edenlocal.txt"));
                m_noUpdate = File.Exists(Path.Combine(BasePath, "edennoupdate.txt"));

                if( IsDebug )
                {
                    WinAPI.AllocConsole();
                }
            }
            catch
            {
            }
        }

        private static void CheckPath()
        {
            try
            {
                BasePath = Path.GetDirectoryName( Assembly.GetExecutingAssembly().Location );
                if( !string.IsNullOrEmpty( Settings.Default.Path ) && File.Exists( Settings.Default.Path ) )
                {
                    GameDll.BasePath = Path.GetDirectoryName( Settings.Default.Path );
                }
            }
            catch
            {
            }
        }

        private static void RestoreSettings()
        {
            try
            {
                if( Settings.Default.UpdateSettings == true )
                {
                    Settings.Default.Upgrade();
                    Settings.Default.UpdateSettings = false;
                    Settings.Default.Save();
                }
            }
            catch
            {
            }
        }

        public static void CheckTLS()
        {
            try
            {
                try
                {
					ServicePointManager.Expect100Continue = true;
					ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                }
                catch
                {
                }

                if( Environment.OSVersion.Version.Major == 6 && Environment.OSVersion.Version.Minor == 1 && Settings.Default.Win7TLS && !IsWindows7TlsFixed() )
                {
                    using( RegistryKey subkey = Registry.LocalMachine.CreateSubKey( TlsKey ) )
                        subkey?.SetValue( "DisabledByDefault", 0 );

                    Settings.Default.Win7TLS = false;
                    Settings.Default.Save();
                    Win7TLSPatched = true;
                }
            }
            catch( Exception ex )
            {
                Logger.Error( "Check Win7 TLS Error", ex, true );
            }
        }

        static bool IsWindows7TlsFixed()
        {
            using( RegistryKey key = Registry.LocalMachine.OpenSubKey( TlsKey ) )
                return key != null;
       }

        private static void RotateLogs()
        {
            try
            {
                for( int i = 5; i >= 0; i-- )
                {
                    string sourceFile = Path.Combine(BasePath, "ValleRex.log" + ( i == 0 ? "" : "." + i ));
                    string destFile = Path.Combine(BasePath, "ValleRex.log." + ( i + 1 ));
                    if( File.Exists( sourceFile ) )
                    {
                        if( i == 5 )
                        {
                            File.Delete( sourceFile );
                        }
                        else
                        {
                            File.Move( sourceFile, destFile );
                        }
                    }
                }
            }
            catch( Exception ex )
            {
                Console.WriteLine( "Rotate Logs Error:\n" + ex.Message );
            }
        }

        private static bool ExtractUpdater()
        {
            try
            {
                string exePath = Path.Combine(BasePath, "ValleRexUpdater.exe");
                if( !File.Exists( exePath ) )
                {
                    // source path of the embedded resource
                    using( Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream( "ValleRex.Resources.ValleRexUpdater.exe" ) )
                    {
                        if( s == null )
                        {
                            return false;
                        }

                        byte[] fileBytes = new byte[s.Length];
                        s.Read( fileBytes, 0, fileBytes.Length );
                        File.WriteAllBytes( exePath, fileBytes );
                    }
                }

                return true;
            }
            catch( Exception ex )
            {
                Logger.Error("Extract AutoUpdater Error", ex, true);
            }

            return false;
        }

        public static void UpdateTheUpdater()
        {
            try
            {
                string[] files = new string[] { "ValleRexUpdater.exe", "ValleRexUpdater.pdb" };
                foreach( string f in files )
                {
                    string sourcePath = Path.Combine(BasePath, f + ".upd");
                    if( File.Exists( sourcePath ) )
                    {
                        FileInfo fiSource = new FileInfo(sourcePath);

                        string destPath = Path.Combine(BasePath, f);
                        if( File.Exists( destPath ) )
                        {
                            FileInfo fiDest = new FileInfo(destPath);
                            int i = 0;
                            while( Patcher.IsFileLocked( fiDest ) && i < 10 )
                            {
                                Thread.Sleep( 500 );
                                i++;
                                Logger.Warn(string.Format("Updater - Attempt: [{0}]", i));
                            }

                            if( !IsDebug )
                            {
                                fiDest.Delete();
                            }
                        }

                        if( !File.Exists( destPath ) )
                        {
                            File.Move( sourcePath, destPath );
                            Logger.Info("Updater - Success" );
                        }
                    }
                    else
                    {
                        Logger.Debug(string.Format("Updater [{0}] - No local update available", f));
                    }
                }
            }
            catch( Exception ex )
            {
                Logger.Error( "Updater Error", ex, true );
            }
        }

        private static void CurrentDomain_UnhandledException( object sender, System.UnhandledExceptionEventArgs e )
        {
            try
            {
                Logger.Error("UnhandledException", e.ExceptionObject as Exception, true);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Using Microsoft.VisualBasic.dll to simplify the single instance detection and first instance creation
        /// </summary>
        public class SingleInstanceManager : WindowsFormsApplicationBase
        {
            private App _app;

            public SingleInstanceManager()
            {
                IsSingleInstance = true;
            }

            protected override bool OnStartup( StartupEventArgs eventArgs )
            {
                _app = new App();
                App.Arguments = eventArgs.CommandLine;
                _app.Run();
                return false;
            }

            protected override void OnStartupNextInstance( StartupNextInstanceEventArgs eventArgs )
            {
                base.OnStartupNextInstance( eventArgs );
                App.Arguments = eventArgs.CommandLine;
                _app.Activate();
            }
        }
    }
}
