/*
 * Runs the launcher's main window: a 500 ms timer drives the restart countdown, auto-hides idle
 * controls, shows or hides the overlay windows as the game gains or loses focus, pumps Discord
 * callbacks and refreshes the ping. Start-up goes from the constructor through the splash media to
 * the fade-in handler, which patches the launcher and then sets Ready. Links handled by
 * NewInstance wait for Ready before downloading a UI or patching and starting the game. The
 * visible grids follow the UIPhase set through ChangeUIPhase. Prompts use one in-window message
 * box whose answer reaches waiting background tasks through a shared TaskCompletionSource, with a
 * semaphore keeping one box at a time.
 */
using Discord;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;

namespace ValleRex
{
    /// <summary>
    /// Logique d'interaction pour MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Set first in the constructor, so static callers can reach the single window.
        /// </summary>
        public static MainWindow Instance;
        /// <summary>
        /// Calls TimerWorker on a thread-pool thread every 500 ms, starting 500 ms after
        /// construction, and is disposed in Quit.
        /// </summary>
        private static System.Threading.Timer MainTimer;
        /// <summary>
        /// Holds the pending answer of the box on screen. OK sets true, while Cancel or a click on
        /// the box sets false. Each Show method installs a new source before filling in the box
        /// text.
        /// </summary>
        private static TaskCompletionSource<bool> MessageBoxCompletionSource;
        /// <summary>
        /// One box shows at a time: ShowMessage and ShowEULA hold this until their box is
        /// answered, and ShowQueue until its box shows, so no box replaces one still waiting.
        /// </summary>
        private static readonly System.Threading.SemaphoreSlim MessageBoxLock = new System.Threading.SemaphoreSlim(1, 1);
        /// <summary>
        /// Created in GameStarted and disposed inside the ClearActivity callback from GameClosed.
        /// Its callbacks only fire when TimerWorker calls RunCallbacks.
        /// </summary>
        private static Discord.Discord _discord;
        private static ActivityManager _activityManager;

        /// <summary>
        /// Cleared by Quit. While it is false, TimerWorker returns at once, so no countdown,
        /// overlay or ping work runs after quitting starts.
        /// </summary>
        public static bool Running = true;
        /// <summary>
        /// Becomes true once the start-up task has finished PatchLauncher. The link handlers
        /// started by NewInstance poll it every 500 ms and act only after it is set.
        /// </summary>
        public static bool Ready = false;
        /// <summary>
        /// Icons loaded once in the constructor, so sound and hover images can be swapped without
        /// reloading. One failed load skips every later Add, so lookups test ContainsKey first.
        /// </summary>
        public static readonly Dictionary<string, BitmapImage> CachedResources = new Dictionary<string, BitmapImage>();
        /// <summary>
        /// Storyboards taken from the window's XAML resources after InitializeComponent. Later code
        /// indexes them directly by name.
        /// </summary>
        private static readonly Dictionary<string, Storyboard> CachedAnimations = new Dictionary<string, Storyboard>();
        /// <summary>
        /// Plays music.mp3 from the program folder. MP_MediaEnded reopens it so it loops while the
        /// game isn't running.
        /// </summary>
        private static readonly MediaPlayer MP = new MediaPlayer();
        private static readonly Uri MP_Uri = new Uri(Path.Combine(Program.BasePath, "music.mp3"));
        /// <summary>
        /// The moment the restart happens. While the phase is Restarting, TimerWorker shows the
        /// seconds left and quits once this time has passed.
        /// </summary>
        private static DateTime? RestartCountDown = null;
        /// <summary>
        /// When the QBinds panel was last shown. GridQBindsClose_MouseDown ignores clicks within
        /// 850 ms of it.
        /// </summary>
        private static DateTime LastGridQBindsVisible = DateTime.MinValue;
        /// <summary>
        /// Refreshed by mouse moves, clicks and key presses. The idle controls hide 5 s after the
        /// last of these.
        /// </summary>
        private static DateTime LastMouseMove = DateTime.UtcNow;
        /// <summary>
        /// Refreshed by each ChangeUIPhase. Auto-hiding waits 2 s after it, and re-showing on input
        /// waits 1.5 s.
        /// </summary>
        private static DateTime LastUIChanged = DateTime.MinValue;
        /// <summary>
        /// Folder paths chosen for the settings copy, empty until picked. The two select handlers
        /// never let them hold the same path.
        /// </summary>
        private static string SelectCharacterSource = "";
        private static string SelectCharacterTarget = "";
        /// <summary>
        /// Toggled by the Up, Down, Left, Right key sequence. It picks the host PingTimeAverage
        /// pings and whether GridPTR or GridSeason shows.
        /// </summary>
        public static bool IsPTR = false;
        /// <summary>
        /// True while the game's main window is in the foreground. It is recomputed each timer
        /// tick, and GameRect holds that window's bounds from the same tick.
        /// </summary>
        public static bool InGame = false;
        public static WinAPI.Rect GameRect = default(WinAPI.Rect);
        private static readonly long DiscordClientID = 0L;
        /// <summary>
        /// Written by ChangeUIPhase. The timer thread reads it to choose between countdown and
        /// auto-hide work, and handlers read it to decide toggles.
        /// </summary>
        public static UIPhase CurrentUIPhase = UIPhase.Starting;
        /// <summary>
        /// Guards KeyStroke and KeyStrokeIndex while a key press updates and scans them.
        /// </summary>
        private static readonly object KeyStrokeLock = new object();
        /// <summary>
        /// Recent key presses, keyed by a rising index and stamped with the press time. Entries
        /// older than 10 s are dropped on the next key.
        /// </summary>
        private static readonly SortedDictionary<int, Tuple<Key, DateTime>> KeyStroke = new SortedDictionary<int, Tuple<Key, DateTime>>();
        private static int KeyStrokeIndex = 0;
        /// <summary>
        /// Eight-key sequence that toggles the debug panel. KeyStrokePTR's four keys toggle IsPTR.
        /// </summary>
        private static readonly List<Key> KeyStrokeDebug = new List<Key>() { Key.Up, Key.Up, Key.Down, Key.Down, Key.Left, Key.Left, Key.Right, Key.Right };
        private static readonly List<Key> KeyStrokePTR = new List<Key>() { Key.Up, Key.Down, Key.Left, Key.Right };
        /// <summary>
        /// Time of the last Ctrl+V that was acted on. Pastes within 2.5 s of it are ignored.
        /// </summary>
        private static DateTime LastPaste = DateTime.MinValue;
        /// <summary>
        /// Set by the debug login, so the next Login answer is skipped once and the flag cleared,
        /// while ButtonDebuglogin starts the game itself.
        /// </summary>
        public static bool IsDebugModeLogin = false;

        /// <summary>
        /// Screen states shown by ChangeUIPhase. Starting and Playing have no case there, so
        /// switching to them changes nothing on screen.
        /// </summary>
        public enum UIPhase
        {
            Starting = 0,
            PatchingLauncher = 1,
            Restarting = 2,
            PatchingGame = 3,
            ShowMessage = 4,
            DownloadingCustomUI = 5,
            Connecting = 6,
            StartingGame = 7,
            Playing = 8,
            QBinds = 9,
            IdleVisible = 10,
            IdleHidden = 11
        }

        /// <summary>
        /// Classe principale de l'UI du Launcher
        /// </summary>
        public MainWindow()
        {
            // Set before anything else, so Instance is valid for any later start-up step.
            Instance = this;

            // A failed image load is logged and skips the remaining entries. Later lookups test
            // ContainsKey, so a missing icon stays blank instead of throwing.
            try
            {
                CachedResources.Add("sound_on", new BitmapImage(new Uri("pack://application:,,,/Resources/sound_on.png")) { CreateOptions = BitmapCreateOptions.IgnoreColorProfile });
                CachedResources.Add("sound_off", new BitmapImage(new Uri("pack://application:,,,/Resources/sound_off.png")) { CreateOptions = BitmapCreateOptions.IgnoreColorProfile });
                CachedResources.Add("sound_on_hover", new BitmapImage(new Uri("pack://application:,,,/Resources/sound_on_hover.png")) { CreateOptions = BitmapCreateOptions.IgnoreColorProfile });
                CachedResources.Add("sound_off_hover", new BitmapImage(new Uri("pack://application:,,,/Resources/sound_off_hover.png")) { CreateOptions = BitmapCreateOptions.IgnoreColorProfile });
                CachedResources.Add("uitool_hover", new BitmapImage(new Uri("pack://application:,,,/Resources/uitool_hover.png")) { CreateOptions = BitmapCreateOptions.IgnoreColorProfile });
                CachedResources.Add("spl_0", new BitmapImage(new Uri("pack://application:,,,/Resources/spl_0.png")) { CreateOptions = BitmapCreateOptions.IgnoreColorProfile });
                CachedResources.Add("spl_100", new BitmapImage(new Uri("pack://application:,,,/Resources/spl_100.png")) { CreateOptions = BitmapCreateOptions.IgnoreColorProfile });
                CachedResources.Add("spl_200", new BitmapImage(new Uri("pack://application:,,,/Resources/spl_200.png")) { CreateOptions = BitmapCreateOptions.IgnoreColorProfile });
                CachedResources.Add("spl_300", new BitmapImage(new Uri("pack://application:,,,/Resources/spl_300.png")) { CreateOptions = BitmapCreateOptions.IgnoreColorProfile });
                CachedResources.Add("spl_400", new BitmapImage(new Uri("pack://application:,,,/Resources/spl_400.png")) { CreateOptions = BitmapCreateOptions.IgnoreColorProfile });
            }
            catch (Exception e) { Logger.Error($"Caching Images Error", e); }

            // Must run before TryFindResource and any use of named elements, since both come from
            // the XAML.
            InitializeComponent();

            CachedAnimations.Add("AnimateClickPath", (Storyboard)this.TryFindResource("AnimateClickPath"));
            CachedAnimations.Add("AnimateQBindsArrow", (Storyboard)this.TryFindResource("AnimateQBindsArrow"));
            CachedAnimations.Add("AnimateWindowFadeIn", (Storyboard)this.TryFindResource("AnimateWindowFadeIn"));

            // The saved Sound setting picks the "on" or "off" icon and its hover twin. For
            // example, Sound false gives the keys sound_off and sound_off_hover.
            if (CachedResources.ContainsKey($"sound_{(Properties.Settings.Default.Sound == true ? "on" : "off")}"))
                ImageSound.Source = CachedResources[$"sound_{(Properties.Settings.Default.Sound == true ? "on" : "off")}"];

            if (CachedResources.ContainsKey($"sound_{(Properties.Settings.Default.Sound == true ? "on" : "off")}_hover"))
                ImageSoundHover.Source = CachedResources[$"sound_{(Properties.Settings.Default.Sound == true ? "on" : "off")}_hover"];

            LabelVersion.Content = $"v{Program.Version.Major}.{Program.Version.Minor}.{Program.Version.Build}";
            // The debug panel fields start from saved settings, and their change handlers save
            // each edit back.
            TextBoxDebugHost.Text = Properties.Settings.Default.DH;
            TextBoxDebugPort.Text = Properties.Settings.Default.DP.ToString();
            TextBoxDebugAccount.Text = Properties.Settings.Default.DA;
            TextBoxDebugPass.Password = Properties.Settings.Default.DC;

            MainTimer = new System.Threading.Timer(TimerWorker, null, 500, 500);

            var isVideoLoaded = false;
            try
            {
                // When a Software\Wine registry key exists, a PNG under Resources replaces the
                // splash video.
                var path_splash = Path.Combine(Program.BasePath, "splash.mp4");
                if (IsRunningOnLinux())
                    path_splash = Path.Combine(Program.BasePath, "Resources", "splash.png");

                if (File.Exists(path_splash))
                {
                    MediaElementSplash.Source = new Uri(path_splash);
                    isVideoLoaded = true;
                }
            }
            catch (Exception e) { Logger.Error($"MediaElement Error", e); }

            // With no splash file, the MediaOpened handler is called directly so the fade-in and
            // music still start. IsMediaOpened turns any later real MediaOpened into a no-op.
            if (!isVideoLoaded) MediaElementSplash_MediaOpened(null, null);
            // Both handlers are attached before PlaySound first opens the file.
            MP.MediaEnded += MP_MediaEnded;
            MP.MediaOpened += MP_MediaOpened;

            // Handles the first launch's command-line link the same way as a later pasted one.
            NewInstance();
        }

        private void MP_MediaOpened(object? sender, EventArgs e)
        {
            try
            {
                // Runs each time the file opens, which includes every loop reopen in
                // MP_MediaEnded.
                MP.Volume = 0.25;
            }
            catch { }
        }

        private void MP_MediaEnded(object? sender, EventArgs e)
        {
            try
            {
                // Loops the music by reopening and playing the file, which is skipped while the
                // game is running.
                if (!GameDll.Running)
                {
                    MP.Open(MP_Uri);
                    MP.Play();
                }
            }
            catch (Exception err) { Logger.Error($"MediaPlayer Loop Error", err); }
        }

        public void NewInstance()
        {
            // Topmost is raised while the link is handled and dropped at the end, bringing the
            // window forward. Dispatcher.Invoke lets this run from any thread.
            this.Dispatcher.Invoke(() => { this.Topmost = true; return true; });

            // Force new instance to use only the first argument cause if you copy/past a bunch of launchers:// links all in one shot they get messed up
            var arg = "";
            if (App.Arguments.Count > 0)
            {
                arg = App.Arguments[0];
                arg = arg.Replace("vallerex://", "");
                if (arg.EndsWith("/")) arg = arg.Substring(0, arg.Length - 1);
            }

            if (Program.IsDebug)
            {
                Logger.Debug($"Started");
                foreach (var a in App.Arguments)
                    Logger.Debug($"Args: [{a}]");
            }

            // An argument of "restart" skips all link handling.
            if (arg != "restart")
            {
                // Both requests are cleared before parsing, so a value left from an earlier link
                // isn't acted on again.
                Program.UIRequest = null;
                Program.UIFloatingMessages = null;

                // Without a valid game folder no link is parsed, and the user is only told to pick
                // the folder.
                if (!GameDll.IsPathValid)
                {
                    Task.Run(async () =>
                    {
                        ChangeUIPhase(UIPhase.ShowMessage);
                        await ShowMessage("Game Path Error", "You need to select your game folder by clicking in the top left corner first.", true);
                        ChangeUIPhase(UIPhase.IdleVisible);
                    });
                }
                else
                {
                    // After a successful parse, one action runs, chosen in this order: a UI
                    // download, then a floating-messages download, then patching and starting the
                    // game. Each waits on a pool thread until Ready is set, so start-up patching
                    // finishes first.
                    if (Scheme.Parse(arg))
                    {
                        if (!String.IsNullOrEmpty(Program.UIRequest))
                        {
                            Task.Run(() =>
                            {
                                while (!Ready) Task.Delay(500).Wait();
                                DownloadUI();
                            });
                        }
                        else if (!String.IsNullOrEmpty(Program.UIFloatingMessages))
                        {
                            Task.Run(() =>
                            {
                                while (!Ready) Task.Delay(500).Wait();
                                DownloadUIFloatingMessages();
                            });
                        }
                        else if (GameDll.Arguments.Ready)
                        {
                            Task.Run(() =>
                            {
                                while (!Ready) Task.Delay(500).Wait();
                                PatchGame();
                            });
                        }
                    }
                }
            }

            this.Dispatcher.Invoke(() => { this.Topmost = false; return true; });
        }

        /// <summary>
        /// Runs on a thread-pool thread every 500 ms, so every UI write here goes through
        /// Dispatcher.Invoke.
        /// </summary>
        private void TimerWorker(object? state)
        {
            if (!Running) return;

            switch (CurrentUIPhase)
            {
                case UIPhase.Restarting:
                    {
                        // Ceiling rounds the remaining time up, so 2.3 s left shows "3". With the
                        // 4.9 s set in PatchLauncher, the first tick shows 5, and Quit runs on the
                        // first tick after the deadline.
                        var countdown = (int)Math.Ceiling(RestartCountDown!.Value.Subtract(DateTime.UtcNow).TotalSeconds);
                        if (countdown <= 0)
                        {
                            RestartCountDown = null;
                            // Passes restart as true unless this launcher was itself started as a
                            // restart.
                            Quit(Program.IsARestart ? false : true);
                        }
                        else
                        {
                            this.Dispatcher.Invoke(new Action(() => { LabelRestartCountdown.Content = countdown.ToString(); }));
                        }
                    }
                    break;

                case UIPhase.IdleVisible:
                    {
                        // Hides the controls only when the EULA is accepted, there has been no
                        // input for 5 s, the phase has not changed for 2 s, and the ping label is
                        // not hovered.
                        if (Properties.Settings.Default.EULA && LastMouseMove.AddSeconds(5) < DateTime.UtcNow && LastUIChanged.AddSeconds(2) < DateTime.UtcNow && !ShowPing)
                            ChangeUIPhase(UIPhase.IdleHidden);
                    }
                    break;

                default:
                    break;
            }

            try
            {
                // Compares the foreground window with the game's main window to decide overlay
                // visibility, and records the game window's bounds in GameRect.
                if (GameDll.Running && GameDll.Proc != null)
                {
                    IntPtr hWnd = WinAPI.GetForegroundWindow();
                    InGame = hWnd == GameDll.Proc.MainWindowHandle;
                    WinAPI.Rect rect = new ();
                    _ = WinAPI.GetWindowRect(GameDll.Proc.MainWindowHandle, ref rect);
                    GameRect = rect;

                    lock (UIWindowBase.LockWindows)
                    {
                        // When the foreground window is one of the overlay windows, every overlay
                        // is left as it is, so clicking into an overlay doesn't hide the others.
                        var notingame = false;
                        foreach (var keypair in UIWindowBase.Windows)
                        {
                            var window = keypair.Value;
                            if (window == null || window.Handle == IntPtr.Zero || hWnd != window.Handle)
                                continue;

                            notingame = true;
                            break;
                        }

                        if (!notingame)
                        {
                            foreach (var keypair in UIWindowBase.Windows)
                            {
                                var window = keypair.Value;
                                if (window == null)
                                    continue;

                                // Overlays hide when the game loses focus, except one being
                                // dragged, and reappear when it regains focus. Only windows whose
                                // state differs are changed.
                                var visible = window.Visibility == Visibility.Visible;
                                if (!InGame && visible && !window.IsDragging)
                                    this.Dispatcher.Invoke(new Action(() => { window.Visibility = Visibility.Hidden; }));
                                else if (InGame && !visible)
                                    this.Dispatcher.Invoke(new Action(() => { window.Visibility = Visibility.Visible; }));


                            }
                        }
                    }
                }
                else InGame = false;
            }
            catch { }

            try
            {
                // Discord SDK callbacks, including the activity results, only run inside
                // RunCallbacks, so this tick drives them.
                _discord?.RunCallbacks();
            }
            catch { }

            try
            {
                // Refreshes the average while the version label is hovered. PingRunning stops a
                // second run from starting while one is in progress.
                if (ShowPing && !PingRunning)
                    PingTimeAverage(8);
            }
            catch { }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Centers the window on the primary screen.
            Left = SystemParameters.PrimaryScreenWidth / 2 - Width / 2;
            Top = SystemParameters.PrimaryScreenHeight / 2 - Height / 2;
        }

        /// <summary>
        /// Runs on the start-up pool thread and blocks until done, including while the
        /// outdated-client question waits for an answer. Ready is set only after it returns.
        /// </summary>
        public void PatchLauncher()
        {
            ChangeUIPhase(UIPhase.PatchingLauncher);
            // The error box is not awaited, so this method returns at once and start-up goes on to
            // set Ready.
            if (!Manifest.Download())
            {
                Task.Run(async () =>
                {
                    ChangeUIPhase(UIPhase.ShowMessage);
                    await ShowMessage("Connectivity Error", $"Unable to connect to server, please check your Internet connectivity and your antivirus/firewall rules concerning Avalore Launcher.", true);
                    ChangeUIPhase(UIPhase.IdleVisible);
                });
            }
            else
            {
                // UpdateFile with 0 blanks the percent label, and with 100 shows "100%". These two
                // calls frame the patch progress.
                var to_update = Manifest.CheckLauncherFiles(false);

                UpdateFile("", 0);
                Manifest.PatchLauncherFiles(to_update, out bool updated, out bool updater);
                UpdateFile("", 100);

                // The updater flag reports that the updater program itself was patched, so it is
                // refreshed before any restart.
                if (updater) Program.UpdateTheUpdater();

                // A patched launcher restarts through the countdown unless Program.NoUpdate is
                // set. Otherwise start-up goes on to the client version check.
                if (updated && !Program.NoUpdate)
                {
                    RestartCountDown = DateTime.UtcNow.AddSeconds(4.9);
                    ChangeUIPhase(UIPhase.Restarting);
                }
                else
                {
                    ChangeUIPhase(UIPhase.IdleVisible);

                    // The live-update check runs only when the manifest file is found and updates
                    // are allowed. Accepting deletes the game manifest, then starts the client's
                    // own executable from its folder.
                    var file = GameDll.GetMftMyp();
                    if (!string.IsNullOrEmpty(file) && Manifest.NeedLiveUpdate(file) && !Program.NoUpdate)
                    {
                        // Wait() holds this thread until the user answers, so Ready stays false
                        // meanwhile.
                        Task.Run(async () =>
                        {
                            ChangeUIPhase(UIPhase.ShowMessage);
                            if (await ShowMessage("Client Update", $"Your game client is outdated!\nTo avoid any problem update it now.", false))
                            {
                                var camelot = GameDll.GetCamelotExe();
                                if (!string.IsNullOrEmpty(camelot))
                                {
                                    try
                                    {
                                        GameDll.DeleteManifest();
                                        Process.Start(new ProcessStartInfo
                                        {
                                            WorkingDirectory = Path.GetDirectoryName(camelot),
                                            UseShellExecute = true,
                                            FileName = camelot
                                        });
                                    }
                                    catch (Exception e) { Logger.Error($"Official Update Error", e); }
                                }
                            }
                            ChangeUIPhase(UIPhase.IdleVisible);
                        }).Wait();
                    }
                }
            }
        }

        /// <summary>
        /// Runs on a pool thread from NewInstance once Ready is set. It patches game files and
        /// installs the default custom UI when none exists. It then opens the service connection if
        /// the link carried login arguments.
        /// </summary>
        public void PatchGame()
        {
            ChangeUIPhase(UIPhase.PatchingGame);
            if (!Manifest.Download())
            {
                Task.Run(async () =>
                {
                    ChangeUIPhase(UIPhase.ShowMessage);
                    await ShowMessage("Connectivity Error", $"Unable to connect to server, please check your Internet connectivity and your antivirus/firewall rules concerning Avalore Launcher.", true);
                    ChangeUIPhase(UIPhase.IdleVisible);
                });
            }
            else
            {
                var to_update = Manifest.CheckGameFiles(false);

                UpdateFile("", 0);
                Manifest.PatchGameFiles(to_update);
                UpdateFile("", 100);

                // The default UI is fetched only when no custom UI exists, so a UI the user
                // already has is kept.
                if (!Manifest.CustomUIExists() && CustomUI.Download("https://ui.gameshard.example/DefaultUI.zip", this))
                {
                    CustomUI.Apply();

                    // With no options chooser in the custom UI, the tool icon is dimmed with a No
                    // cursor and no hover image. Otherwise it is enabled with its hover image.
                    if (string.IsNullOrEmpty(CustomUI.GetOptionsChooser()))
                    {
                        this.Dispatcher.Invoke(new Action(() =>
                        {
                            GridIconUITool.Opacity = 0.5;
                            GridIconUITool.Cursor = Cursors.No;
                            ImageUIToolHover.Source = null;
                        }));
                    }
                    else
                    {
                        this.Dispatcher.Invoke(new Action(() =>
                        {
                            GridIconUITool.Opacity = 1.0;
                            GridIconUITool.Cursor = Cursors.Hand;

                            if (CachedResources.ContainsKey("uitool_hover"))
                                ImageUIToolHover.Source = CachedResources["uitool_hover"];
                        }));
                    }

                    CustomUI.SetUICustomInSettings();
                }

                // After a successful open the phase stays StartingGame. Login, when answered with
                // code "1", is what starts the game.
                if (GameDll.Arguments.Ready)
                {
                    ChangeUIPhase(UIPhase.StartingGame);
                    var reason = DrasarioWebSocket.Start(false);
                    // Any reason other than "open" shows a message. Unknown reasons fall through
                    // the default case to the connectivity text.
                    if (reason != "open")
                    {
                        Task.Run(async () =>
                        {
                            ChangeUIPhase(UIPhase.ShowMessage);
                            var res = false;
                            switch (reason)
                            {
                                case "timeout":
                                default:
                                    res = await ShowMessage("Connectivity Error", $"Unable to connect to the service, please check your Internet connectivity and your antivirus/firewall rules concerning Avalore Launcher.", true);
                                    break;
                                case "banned":
                                    res = await ShowMessage("Account Banned", $"The account you are trying to login\nis banned from Avalore.", true);
                                    break;
                                case "full":
                                    res = await ShowMessage("Server Full", $"The maximum amount of players has been reached,\nplease try again in a few minutes.", true);
                                    break;
                                case "closed":
                                    res = await ShowMessage("Server Closed", $"The server is currently restarting,\nplease try again in one minute.", true);
                                    break;
                            }
                            ChangeUIPhase(UIPhase.IdleVisible);
                        });
                    }
                }
                else ChangeUIPhase(UIPhase.IdleVisible);
            }
        }

        /// <summary>
        /// Handles the server's login answer. Code "1" means accepted or queued, and any other code
        /// is a refusal with a reason word.
        /// </summary>
        public void Login(string code, string reason)
        {
            // Answers are ignored unless login arguments are ready.
            if (!GameDll.Arguments.Ready)
                return;

            // A debug login skips exactly one answer here, because ButtonDebuglogin starts the
            // game itself.
            if (IsDebugModeLogin)
            {
                IsDebugModeLogin = false;
                return;
            }

            if (code == "1")
            {
                // Queue reasons are split on ';', so "queue;12;300" shows "12  /  300". With only
                // "queue;12" there is no total, and just "12" shows.
                if(reason.StartsWith("queue"))
                {
                    var params_str = reason.Split(';');
                    var position = "";
                    var total = "";
                    if (params_str.Length >= 2) position = params_str[1];
                    if (params_str.Length >= 3) total = params_str[2];

                    Task.Run(async () =>
                    {
                        ChangeUIPhase(UIPhase.ShowMessage);
                        await ShowQueue("Login Queue", "\n\nYour position in the queue\n\n" + position + ((total != "") ? "  /  " + total : ""));
                        ChangeUIPhase(UIPhase.IdleVisible);
                    });
                }
                else
                {
                    // On acceptance, any box still shown, such as the queue box, is closed through
                    // the box's click handler, which answers false before the game starts.
                    if (CurrentUIPhase == UIPhase.ShowMessage)
                        this.Dispatcher.Invoke(new Action(() => { GridMessageBox_MouseDown(null!, null!); }));

                    GameDll.Start(false);
                }
            }
            else
            {
                // Unknown reason words leave msg empty, so the box shows without the Reason line.
                var msg = "";
                switch (reason)
                {
                    case "closed":
                        msg = "The game server is currently closed";
                        break;
                    case "disabled":
                        msg = "Your account is disabled";
                        break;
                    case "staff":
                        msg = "Access is restricted to staff";
                        break;
                    case "toomany":
                        msg = "Too many players connected";
                        break;
                    case "bad":
                        msg = "Wrong login token";
                        break;
                    case "banned":
                        msg = "Your account is banned";
                        break;
                    case "error":
                        msg = "An error occurred";
                        break;
                    case "launcher":
                        msg = "Launcher is not the latest version";
                        break;
                }

                Task.Run(async () =>
                {
                    ChangeUIPhase(UIPhase.ShowMessage);
                    await ShowMessage("Account Error", $"You are currently not allowed to connect to the server." + ((msg != "") ? "\nReason: [" + msg + "]" : ""), true);
                    ChangeUIPhase(UIPhase.IdleVisible);
                });
            }
        }

        /// <summary>
        /// Shows the same queue box as Login. Each call waits for the box lock before replacing the
        /// text.
        /// </summary>
        public void UpdateQueue(string position, string total)
        {
            Task.Run(async () =>
            {
                ChangeUIPhase(UIPhase.ShowMessage);
                await ShowQueue("Login Queue", "\n\nYour position in the queue\n\n" + position + ((total != "") ? "  /  " + total : ""));
                ChangeUIPhase(UIPhase.IdleVisible);
            });
        }

        /// <summary>
        /// Asks before downloading the UI named by Program.UIRequest. The name shown is the last
        /// path part without its extension, so a URL ending "MyUI.zip" shows [MyUI]. Declining
        /// skips the download and returns to IdleVisible.
        /// </summary>
        public void DownloadUI()
        {
            ChangeUIPhase(UIPhase.ShowMessage);

            var filename = Path.GetFileNameWithoutExtension(Program.UIRequest);
            Task.Run(async () =>
            {
                if (await ShowMessage("Download Custom User Interface", $"You are about to download a Custom User Interface named [{filename}]\nDo you accept?", false))
                {
                    ChangeUIPhase(UIPhase.DownloadingCustomUI);

                    if (CustomUI.Download(Program.UIRequest, this))
                    {
                        CustomUI.Apply();

                        if (string.IsNullOrEmpty(CustomUI.GetOptionsChooser()))
                        {
                            this.Dispatcher.Invoke(new Action(() =>
                            {
                                GridIconUITool.Opacity = 0.5;
                                GridIconUITool.Cursor = Cursors.No;
                                ImageUIToolHover.Source = null;
                            }));
                        }
                        else
                        {
                            this.Dispatcher.Invoke(new Action(() =>
                            {
                                GridIconUITool.Opacity = 1.0;
                                GridIconUITool.Cursor = Cursors.Hand;

                                if (CachedResources.ContainsKey("uitool_hover"))
                                    ImageUIToolHover.Source = CachedResources["uitool_hover"];
                            }));
                        }
                    }
                }

                ChangeUIPhase(UIPhase.IdleVisible);
            });
        }

        /// <summary>
        /// Only a file named ui_floatingmessages.xaml, in any letter case, is accepted. Any other
        /// name returns without a prompt.
        /// </summary>
        public void DownloadUIFloatingMessages()
        {
            var filename = Scheme.GetFileNameFromUrl(Program.UIFloatingMessages!);
            var washidden = false;

            if (filename.ToLower() != "ui_floatingmessages.xaml")
                return;

            // If the launcher is hidden because the game runs, it is shown for the prompt and
            // hidden 500 ms after, and the game is brought back to the front.
            this.Dispatcher.Invoke(() =>
            {
                if (Visibility != Visibility.Visible)
                {
                    washidden = true;
                    ShowInTaskbar = true;
                    Show();
                }

                ChangeUIPhase(UIPhase.ShowMessage);

                Task.Run(async () =>
                {
                    if (await ShowMessage("Download Custom User Interface", $"You are about to download a Launcher UI Element named [{filename}]\nDo you accept?", false))
                    {
                        var opened = false;
                        // An open floating-messages window is deactivated before the download. It
                        // is reactivated 500 ms after a successful download, so it returns once
                        // the new file is in place.
                        if (UIWindowBase.Windows.TryGetValue(typeof(UIFloatingMessages), out var window) && window != null)
                        {
                            opened = true;

                            Dispatcher.Invoke(new Action(() =>
                            {
                                UIWindowBase.Active<UIFloatingMessages>(false);
                            }));
                        }


                        ChangeUIPhase(UIPhase.DownloadingCustomUI);
                        if(UIWindowBase.Download(Program.UIFloatingMessages!, this))
                        {
                            Logger.Info($"Download Launcher UI Element [{filename}] : Success");
                            if (opened)
                            {
                                await Task.Delay(500);
                                Dispatcher.Invoke(new Action(() =>
                                {
                                    UIWindowBase.Active<UIFloatingMessages>(true);
                                }));
                            }
                        }
                    }

                    ChangeUIPhase(UIPhase.IdleVisible);

                    if (washidden)
                    {
                        await Task.Delay(500);
                        Dispatcher.Invoke(new Action(() =>
                        {
                            ShowInTaskbar = false;
                            Hide();

                            if (GameDll.Running)
                                GameDll.BringToFront();
                        }));
                    }
                });
            });
        }

        /// <summary>
        /// Callable from any thread. The phase and time are written directly, then the visibility
        /// changes run synchronously on the UI thread through Dispatcher.Invoke.
        /// </summary>
        public void ChangeUIPhase(UIPhase phase)
        {
            LastUIChanged = DateTime.UtcNow;
            CurrentUIPhase = phase;
            Logger.Debug($"UIPhase [{phase.ToString()}]");

            this.Dispatcher.Invoke(() =>
            {
                switch (CurrentUIPhase)
                {
                    case UIPhase.PatchingLauncher:
                        GridControls.Visibility = Visibility.Visible;
                        GridPlay.Visibility = Visibility.Hidden;
                        LabelPercent.Content = "";
                        LabelPercent.Visibility = Visibility.Visible;
                        LabelFile.Content = "";
                        LabelFile.Visibility = Visibility.Visible;
                        break;

                    case UIPhase.Restarting:
                        GridControls.Visibility = Visibility.Visible;
                        LabelRestartCountdown.Content = "";
                        GridUpdateAvailable.Visibility = Visibility.Visible;
                        GridPlay.Visibility = Visibility.Hidden;
                        LabelPercent.Visibility = Visibility.Hidden;
                        LabelFile.Visibility = Visibility.Hidden;
                        break;

                    case UIPhase.ShowMessage:
                        // A null cursor restores the default pointer that IdleHidden set to None.
                        ValleRexMainWindow.Cursor = null;
                        GridQBinds.Visibility = Visibility.Hidden;
                        GridMessageBox.Visibility = Visibility.Visible;
                        GridPlay.Visibility = Visibility.Hidden;
                        LabelPercent.Visibility = Visibility.Hidden;
                        LabelFile.Visibility = Visibility.Hidden;
                        GridControls.Visibility = Visibility.Visible;
                        break;

                    case UIPhase.DownloadingCustomUI:
                        GridControls.Visibility = Visibility.Visible;
                        GridPlay.Visibility = Visibility.Hidden;
                        LabelPercent.Content = "";
                        LabelPercent.Visibility = Visibility.Visible;
                        LabelFile.Content = "";
                        LabelFile.Visibility = Visibility.Visible;
                        break;

                    case UIPhase.PatchingGame:
                        GridControls.Visibility = Visibility.Visible;
                        GridPlay.Visibility = Visibility.Hidden;
                        LabelPercent.Content = "";
                        LabelPercent.Visibility = Visibility.Visible;
                        LabelFile.Content = "";
                        LabelFile.Visibility = Visibility.Visible;
                        break;

                    case UIPhase.Connecting:
                        ValleRexMainWindow.Cursor = null;
                        LabelAction.Visibility = Visibility.Visible;
                        break;

                    case UIPhase.StartingGame:
                        ValleRexMainWindow.Cursor = null;
                        GridControls.Visibility = Visibility.Visible;
                        GridPlay.Visibility = Visibility.Hidden;
                        LabelPercent.Visibility = Visibility.Hidden;
                        LabelFile.Visibility = Visibility.Hidden;
                        break;

                    // QBinds shows the character panel over whatever is visible. The arrow
                    // animates only once both folders are chosen.
                    case UIPhase.QBinds:
                        GridControls.Visibility = Visibility.Visible;
                        LastGridQBindsVisible = DateTime.UtcNow;
                        GridQBinds.Visibility = Visibility.Visible;

                        if(!String.IsNullOrEmpty(SelectCharacterSource) && !String.IsNullOrEmpty(SelectCharacterTarget))
                            CachedAnimations["AnimateQBindsArrow"].Begin();
                        break;

                    case UIPhase.IdleVisible:
                        ValleRexMainWindow.Cursor = null;
                        LabelAction.Visibility = Visibility.Hidden;
                        GridControls.Visibility = Visibility.Visible;

                        // Play shows once the EULA is accepted and a game folder is chosen. Without
                        // a folder, Play is hidden and the blinking "Click here" hint replaces the
                        // path label.
                        if (GameDll.IsPathValid)
                        {
                            if (Properties.Settings.Default.EULA)
                                GridPlay.Visibility = Visibility.Visible;

                            CachedAnimations["AnimateClickPath"].Stop();
                            GridClickPath.Visibility = Visibility.Hidden;
                            LabelPath.Visibility = Visibility.Visible;
                        }
                        else
                        {
                            GridPlay.Visibility = Visibility.Hidden;

                            CachedAnimations["AnimateClickPath"].Begin();
                            GridClickPath.Visibility = Visibility.Visible;
                            LabelPath.Visibility = Visibility.Hidden;
                        }

                        LabelPercent.Visibility = Visibility.Hidden;
                        LabelFile.Visibility = Visibility.Hidden;
                        CachedAnimations["AnimateQBindsArrow"].Stop();
                        GridQBinds.Visibility = Visibility.Hidden;
                        break;

                    case UIPhase.IdleHidden:
                        CachedAnimations["AnimateClickPath"].Stop();
                        CachedAnimations["AnimateQBindsArrow"].Stop();
                        GridControls.Visibility = Visibility.Hidden;
                        // Hides the mouse pointer along with the controls. A later mouse move,
                        // click or key restores it through IdleVisible.
                        ValleRexMainWindow.Cursor = Cursors.None;
                        LabelAction.Visibility = Visibility.Hidden;
                        break;
                }

                return true;
            });
        }

        /// <summary>
        /// Any click counts as activity, and a left press drags the window.
        /// </summary>
        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            LastMouseMove = DateTime.UtcNow;
            try
            {
                if (e.ChangedButton == MouseButton.Left && e.ButtonState == MouseButtonState.Pressed)
                    DragMove();

                // If the controls are hidden while the phase still reads IdleVisible, IdleVisible
                // is applied again to show them.
                if (CurrentUIPhase == UIPhase.IdleVisible && GridControls.Visibility != Visibility.Visible)
                    ChangeUIPhase(UIPhase.IdleVisible);
            }
            catch (Exception err) { Logger.Error($"Window Drag Error", err); }
        }

        /// <summary>
        /// Seeking to 1 ms after the end restarts the splash video, making it loop.
        /// </summary>
        private void MediaElement_MediaEnded(object sender, RoutedEventArgs e)
        {
            try
            {
                (sender as MediaElement)!.Position = TimeSpan.FromMilliseconds(1);
            }
            catch (Exception err) { Logger.Error($"MediaElement Loop Error", err); }
        }

        /// <summary>
        /// An empty file name and a percent of 0 blank their labels, and a null file shows empty.
        /// For example, ("", 0) clears both, and ("x.dat", 45) shows "x.dat" and "45%".
        /// </summary>
        public void UpdateFile(string file, int percent)
        {
            try
            {
                this.Dispatcher.Invoke(() =>
                {
                    LabelFile.Content = file ?? "";
                    LabelPercent.Content = percent != 0 ? $"{percent}%" : "";
                    return true;
                });
            }
            catch { }
        }

        /// <summary>
        /// Starts the splash on the UI thread from a pool task, so the caller returns at once.
        /// </summary>
        private void PlayVideo()
        {
            Task.Run(() =>
            {
                try
                {
                    this.Dispatcher.Invoke(() =>
                    {
                        try
                        {
                            MediaElementSplash.Play();
                        }
                        catch (Exception e) { Logger.Error($"MediaElement Play Error", e); }
                    });
                }
                catch (Exception e) { Logger.Error($"MediaElement Task Error", e); }
            });
        }

        /// <summary>
        /// Opens and starts the music only when sound is on and no Software\Wine registry key is
        /// found. The open raises MP_MediaOpened, which sets the volume.
        /// </summary>
        private void PlaySound()
        {
            Task.Run(() =>
            {
                try
                {
                    this.Dispatcher.Invoke(() =>
                    {
                        try
                        {
                            if (Properties.Settings.Default.Sound && !IsRunningOnLinux())
                            {
                                MP.Open(MP_Uri);
                                MP.Play();
                            }
                        }
                        catch (Exception e) { Logger.Error($"MediaPlayer Play Error", e); }
                    });
                }
                catch (Exception e) { Logger.Error($"MediaPlayer Task Error", e); }
            });
        }

        /// <summary>
        /// Each icon grid holds its base image at child 0 and its hover image at child 1. Hovering
        /// shows the hover image and puts the button's purpose in the version label.
        /// </summary>
        private void ButtonIcon_MouseEnter(object sender, MouseEventArgs e)
        {
            try
            {
                ((sender as Grid)?.Children[1] as Image)!.Visibility = Visibility.Visible;

                switch (((sender as Grid)?.Children[0] as Image)!.Name)
                {
                    case "ImageQBind":
                        LabelVersion.Content = "Character Settings";
                        break;

                    case "ImageUITool":
                        LabelVersion.Content = "UI Configuration Tool";
                        break;

                    case "ImageOfficialUpdate":
                        LabelVersion.Content = "Official Client Update";
                        break;

                    case "ImageSound":
                        LabelVersion.Content = "Mute / Unmute";
                        break;

                    case "ImageQuit":
                        LabelVersion.Content = "Quit";
                        break;
                }
            }
            catch { }
        }

        /// <summary>
        /// Hides the hover image and restores the version text.
        /// </summary>
        private void ButtonIcon_MouseLeave(object sender, MouseEventArgs e)
        {
            try
            {
                ((sender as Grid)?.Children[1] as Image)!.Visibility = Visibility.Hidden;
                LabelVersion.Content = $"v{Program.Version.Major}.{Program.Version.Minor}.{Program.Version.Build}";
            }
            catch { }
        }

        /// <summary>
        /// The dialog accepts only a file named game.dll. The folder holding it becomes the game
        /// path, and the full file path is saved in settings.
        /// </summary>
        private void ButtonPath_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                var dlg = new Microsoft.Win32.OpenFileDialog
                {
                    FileName = "game.dll",
                    DefaultExt = ".dll",
                    Filter = "DAoC|game.dll"
                };

                if (GameDll.IsPathValid)
                    dlg.InitialDirectory = GameDll.BasePath;

                var dlg_result = dlg.ShowDialog();
                if (dlg_result.HasValue && dlg_result.Value)
                {
                    GameDll.BasePath = Path.GetDirectoryName(dlg.FileName);
                    Properties.Settings.Default.Path = dlg.FileName;
                    Properties.Settings.Default.Save();

                    this.Dispatcher.Invoke(new Action(() =>
                    {
                        LabelPath.Content = GameDll.BasePath;
                        // Applying IdleVisible again swaps the blinking hint for the path label,
                        // and shows Play if the EULA is accepted.
                        ChangeUIPhase(UIPhase.IdleVisible);
                    }));
                }
            }
            catch (Exception err) { Logger.Error($"Change Path Error", err); }
        }

        /// <summary>
        /// Flips and saves the sound setting, then swaps both icons to match.
        /// </summary>
        private void ButtonSound_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                Properties.Settings.Default.Sound = !Properties.Settings.Default.Sound;
                Properties.Settings.Default.Save();

                if (CachedResources.ContainsKey($"sound_{(Properties.Settings.Default.Sound == true ? "on" : "off")}"))
                    ImageSound.Source = CachedResources[$"sound_{(Properties.Settings.Default.Sound == true ? "on" : "off")}"];

                if (CachedResources.ContainsKey($"sound_{(Properties.Settings.Default.Sound == true ? "on" : "off")}_hover"))
                    ImageSoundHover.Source = CachedResources[$"sound_{(Properties.Settings.Default.Sound == true ? "on" : "off")}_hover"];

                // Pause keeps the position, so turning sound back on resumes the track instead of
                // restarting it. After a muted start the music was never opened: PlaySound opens it.
                if (Properties.Settings.Default.Sound) { if (MP.Source == null) PlaySound(); else MP.Play(); } else MP.Pause();
            }
            catch (Exception err) { Logger.Error($"Change Sound Error", err); }
        }

        /// <summary>
        /// The same icon opens and closes the character panel.
        /// </summary>
        private void ButtonQBind_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (CurrentUIPhase != UIPhase.QBinds)
                    ChangeUIPhase(UIPhase.QBinds);
                else ChangeUIPhase(UIPhase.IdleVisible);
            }
            catch { }
        }

        private void ButtonQuit_MouseDown(object sender, MouseButtonEventArgs e)
        {
            Quit(false);
        }

        /// <summary>
        /// Opens the character settings folder in the shell. Nothing happens when no folder path is
        /// known.
        /// </summary>
        private void ButtonOpenCharacters_Click(object sender, RoutedEventArgs e)
        {
            var path = CharacterSettings.GetBasePath();
            if (string.IsNullOrEmpty(path))
                return;

            Process.Start(new ProcessStartInfo
            {
                FileName = path,
                UseShellExecute = true,
                Verb = "open"
            });
        }

        /// <summary>
        /// Stops timer work, closes the service connection and starts ValleRexUpdater.exe from the
        /// program folder, with "restart" as the argument when asked. A failed updater start is
        /// logged, and the window still closes.
        /// </summary>
        public void Quit(bool restart)
        {
            Running = false;
            try
            {
                DrasarioWebSocket.Close();

                // With Program.IsDebug the updater starts through the shell with a window.
                // Otherwise it starts directly with no window.
                Process.Start(new ProcessStartInfo
                {
                    WorkingDirectory = Program.BasePath,
                    Arguments = restart ? "restart" : "",
                    CreateNoWindow = !Program.IsDebug,
                    UseShellExecute = Program.IsDebug,
                    FileName = "ValleRexUpdater.exe"
                });
            }
            catch (Exception e) { Logger.Error($"Quit Start Updater Error", e); }

            this.Dispatcher.Invoke(new Action(() =>
            {
                // Iterates over a copy of the window list, so the loop doesn't depend on the
                // dictionary staying unchanged while windows close. A close that throws is
                // skipped.
                foreach (var window in new List<Window?>(UIWindowBase.Windows.Values))
                {
                    try { window?.Close(); }
                    catch { continue; }
                }

                try { MainTimer?.Dispose(); } catch { }
                try { MediaElementSplash?.Stop(); } catch { }
                try { MP?.Stop(); } catch { }

                // Hides the window first, waits 500 ms on the UI thread, then closes it.
                Hide();
                System.Threading.Thread.Sleep(500);
                Close();
            }));
        }

        /// <summary>
        /// Pauses the splash and music and hides the launcher unless debug is set. It then
        /// publishes a Discord activity from a pool task. NoRequireDiscord lets the client be
        /// created without a running Discord, and a ResultException is logged at debug level only.
        /// </summary>
        public void GameStarted(bool debug = false)
        {
            this.Dispatcher.Invoke(() =>
            {
                try
                {
                    try { MediaElementSplash?.Pause(); } catch { }
                    try { MP?.Pause(); } catch { }

                    if (!debug)
                    {
                        ShowInTaskbar = false;
                        Hide();
                    }

                    Task.Run(() =>
                    {
                        try
                        {
                            // Discord RPC
                            _discord = new Discord.Discord(DiscordClientID, (UInt64)CreateFlags.NoRequireDiscord);
                            if (_discord != null)
                            {
                                _discord.SetLogHook(LogLevel.Debug, (level, message) =>
                                {
                                    Logger.Debug($"Discord Log [{level}] {message}");
                                });

                                _activityManager = _discord.GetActivityManager();
                                if (_activityManager != null)
                                {
                                    var activity = new Discord.Activity
                                    {
                                        Type = ActivityType.Playing,
                                        Instance = true,
                                        Assets =
                                        {
                                            LargeText = "Dark Age of Camelot - Avalore Freeshard",
                                            SmallText = "Dark Age of Camelot - Avalore Freeshard",
                                            LargeImage = "edenlogo1024bg",
                                            SmallImage = "edenlogo512bg"
                                        },
                                        Details = "https://gameshard.example",
                                        State = "Dark Age of Camelot Freeshard"
                                    };

                                    // The result callback runs later, from RunCallbacks on the
                                    // timer thread.
                                    _activityManager.UpdateActivity(activity, (result) =>
                                    {
                                        Logger.Debug($"Discord Update Activity {result}");
                                    });
                                }
                            }
                        }
                        catch (ResultException e) { Logger.Debug($"Discord could not set activity: {e}"); }
                        catch (Exception e1) { Logger.Error($"Discord SetActivity {e1}"); }
                    });
                }
                catch { }

                return true;
            });

            Logger.Debug($"Game Started");
        }

        /// <summary>
        /// Clears the Discord activity and shows the launcher again at IdleVisible. It resumes the
        /// splash and, if sound is on, the music.
        /// </summary>
        public void GameClosed()
        {
            this.Dispatcher.Invoke(() =>
            {
                try
                {
                    Task.Run(() =>
                    {
                        // Discord RPC
                        try
                        {
                            _activityManager?.ClearActivity((result) =>
                            {
                                Logger.Debug($"Discord Clear Activity {result}");
                                // Runs inside RunCallbacks, so the client is disposed only after
                                // the clear has completed.
                                _discord!.Dispose();
                                _discord = null!;
                            });
                        }
                        catch (Exception e) { Logger.Error($"Discord ClearActivity {e}"); }
                    });
                    
                    // Show UI
                    Show();
                    ChangeUIPhase(UIPhase.IdleVisible);
                    try { MediaElementSplash?.Play(); } catch { }

                    if (Properties.Settings.Default.Sound) try { MP?.Play(); } catch { }

                    // Turning Topmost on and then off raises the window without pinning it above
                    // others.
                    ShowInTaskbar = true;
                    Topmost = true;
                    Topmost = false;
                }
                catch { }

                return true;
            });

            Logger.Debug($"Game Closed");
        }

        /// <summary>
        /// Connects with Start(true) on a pool thread. On "open" it opens
        /// DrasarioWebSocket.OAuthURL with the shell, if set, and returns to IdleVisible after 2 s.
        /// Other reasons show the matching message.
        /// </summary>
        private void ButtonPlay_MouseDown(object sender, MouseButtonEventArgs e)
        {
            LabelAction.Content = "Connecting...";
            IsDebugModeLogin = false;
            ChangeUIPhase(UIPhase.Connecting);
            Task.Run(() =>
            {
                var reason = DrasarioWebSocket.Start(true);

                if (reason != "open")
                {
                    Task.Run(async () =>
                    {
                        // Clears "Connecting..." before the error box appears.
                        this.Dispatcher.Invoke(new Action(() => { LabelAction.Content = ""; }));
                        ChangeUIPhase(UIPhase.ShowMessage);
                        var res = false;
                        switch (reason)
                        {
                            case "timeout":
                            default:
                                res = await ShowMessage("Connectivity Error", $"Unable to connect to the service, please check your Internet connectivity and your antivirus/firewall rules concerning Avalore Launcher.", true);
                                break;
                            case "banned":
                                res = await ShowMessage("Account Banned", $"The account you are trying to login\nis banned from Avalore.", true);
                                break;
                            case "full":
                                res = await ShowMessage("Server Full", $"The maximum amount of players has been reached,\nplease try again in a few minutes.", true);
                                break;
                            case "closed":
                                res = await ShowMessage("Server Closed", $"The server is currently restarting,\nplease try again in one minute.", true);
                                break;
                        }
                        ChangeUIPhase(UIPhase.IdleVisible);
                    });
                }
                else
                {
                    if (!String.IsNullOrEmpty(DrasarioWebSocket.OAuthURL))
                        Process.Start(DrasarioWebSocket.OAuthURL);

                    Task.Delay(2000).Wait();
                    ChangeUIPhase(UIPhase.IdleVisible);
                }
            });
        }

        /// <summary>
        /// Opens the site in the default browser from a pool task, and ignores any failure.
        /// </summary>
        private void LabelVersion_MouseDown(object sender, MouseButtonEventArgs e)
        {
            Task.Run(() =>
            {
                try
                {
                    Process.Start("https://gameshard.example");
                }
                catch { }
            });
        }

        /// <summary>
        /// Marks clicks as handled, so they stop bubbling to parent MouseDown handlers.
        /// </summary>
        private void GroupBox_MouseDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
        }

        /// <summary>
        /// Ignores clicks within 850 ms of the panel being shown.
        /// </summary>
        private void GridQBindsClose_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (LastGridQBindsVisible.AddMilliseconds(850) < DateTime.UtcNow)
                ChangeUIPhase(UIPhase.IdleVisible);
        }

        /// <summary>
        /// Picks the source folder. Its label shows the folder name up to the first '-', so
        /// "Alpha-7" shows "Alpha". A folder equal to the target is ignored, but any pick still
        /// enables the target button.
        /// </summary>
        private void ButtonSelectCharacterSource_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                e.Handled = true;

                var path = CharacterSettings.OpenFolder();
                if(path != null)
                {
                    ButtonSelectCharacterTarget.IsEnabled = true;
                    
                    if (path != SelectCharacterTarget)
                    {
                        SelectCharacterSource = path;
                        var charname = Path.GetFileName(SelectCharacterSource);
                        charname = charname.Split('-')[0];
                        LabelSelectCharacterSource.Text = charname;
                    }
                }

                // The arrow animates once both folders are set.
                if (!String.IsNullOrEmpty(SelectCharacterSource) && !String.IsNullOrEmpty(SelectCharacterTarget))
                    CachedAnimations["AnimateQBindsArrow"].Begin();
            }
            catch (Exception err) { Logger.Error($"Select Character Source Error", err); }
        }

        /// <summary>
        /// A cancelled pick or a folder equal to the source leaves the target unchanged. Copy is
        /// enabled only here, once both folders are set.
        /// </summary>
        private void ButtonSelectCharacterTarget_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                e.Handled = true;
                var path = CharacterSettings.OpenFolder();
                if (path != null && path != SelectCharacterSource)
                {
                    SelectCharacterTarget = path;
                    var charname = Path.GetFileName(SelectCharacterTarget);
                    charname = charname.Split('-')[0];
                    LabelSelectCharacterTarget.Text = charname;
                }

                if (!String.IsNullOrEmpty(SelectCharacterSource) && !String.IsNullOrEmpty(SelectCharacterTarget))
                {
                    CachedAnimations["AnimateQBindsArrow"].Begin();
                    ButtonCopyCharacters.IsEnabled = true;
                }
            }
            catch (Exception err) { Logger.Error($"Select Character Target Error", err); }
        }

        /// <summary>
        /// Copies panels and quickbars as the check boxes say. Only success shows a message, while
        /// a false result just returns to IdleVisible.
        /// </summary>
        private void ButtonCopyCharacters_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true;

            var source = SelectCharacterSource;
            var target = SelectCharacterTarget;

            if (CharacterSettings.Copy(source, target, CheckBoxCopyPanels.IsChecked == true, CheckBoxCopyQuickbars.IsChecked == true))
            {
                Task.Run(async () =>
                {
                    ChangeUIPhase(UIPhase.ShowMessage);
                    await ShowMessage("Success", $"Settings successfully copied from {Path.GetFileName(SelectCharacterSource)} to {Path.GetFileName(SelectCharacterTarget)}", true);
                    ChangeUIPhase(UIPhase.IdleVisible);
                });
            }
            else ChangeUIPhase(UIPhase.IdleVisible);
        }

        /// <summary>
        /// Waits for the box lock and installs a new completion source. It fills the box on the UI
        /// thread and returns the answer: OK gives true, Cancel or a click on the box gives false.
        /// The lock is released after the answer, even if awaiting throws.
        /// </summary>
        public async Task<bool> ShowMessage(string header, string message, bool ok_only = false)
        {
            await MessageBoxLock.WaitAsync();
            var source = MessageBoxCompletionSource = new TaskCompletionSource<bool>();

            this.Dispatcher.Invoke(() =>
            {
                ButtonMessageBoxOKOnly.Visibility = ok_only ? Visibility.Visible : Visibility.Hidden;
                ButtonMessageBoxOK.Visibility = ok_only ? Visibility.Hidden : Visibility.Visible;
                ButtonMessageBoxCancel.Visibility = ok_only ? Visibility.Hidden : Visibility.Visible;

                TextBlockMessageBoxHeader.Text = header.ToUpper();
                // Converts "\n" to Environment.NewLine, so "A\nB" shows on two lines.
                TextBlockMessageBox.Text = message.Replace("\n", Environment.NewLine);
                GridMessageBox.Visibility = Visibility.Visible;

                return true;
            });

            try { return await source.Task; } finally { MessageBoxLock.Release(); }
        }

        /// <summary>
        /// Shows the box with no buttons and releases the lock as soon as it is visible. A later
        /// box can then replace the text and the completion source while this call waits on the
        /// source it created.
        /// </summary>
        public async Task<bool> ShowQueue(string header, string message)
        {
            await MessageBoxLock.WaitAsync();
            var source = MessageBoxCompletionSource = new TaskCompletionSource<bool>();

            this.Dispatcher.Invoke(() =>
            {
                ButtonMessageBoxOKOnly.Visibility = Visibility.Hidden;
                ButtonMessageBoxOK.Visibility = Visibility.Hidden;
                ButtonMessageBoxCancel.Visibility = Visibility.Hidden;

                TextBlockMessageBoxHeader.Text = header.ToUpper();
                TextBlockMessageBox.Text = message.Replace("\n", Environment.NewLine);
                GridMessageBox.Visibility = Visibility.Visible;

                return true;
            });

            MessageBoxLock.Release();
            return await source.Task;
        }

        /// <summary>
        /// Shows the EULA text with a hyperlink appended as an inline. OK accepts and Cancel
        /// declines, and the lock is held until the answer.
        /// </summary>
        public async Task<bool> ShowEULA()
        {
            await MessageBoxLock.WaitAsync();
            var source = MessageBoxCompletionSource = new TaskCompletionSource<bool>();

            this.Dispatcher.Invoke(() =>
            {
                ButtonMessageBoxOKOnly.Visibility = Visibility.Hidden;
                ButtonMessageBoxOK.Visibility = Visibility.Visible;
                ButtonMessageBoxCancel.Visibility = Visibility.Visible;

                TextBlockMessageBoxHeader.Text = "EULA";
                TextBlockMessageBox.Text = "By accessing our game you agree to our End User License Agreements\n".Replace("\n", Environment.NewLine);

                var hyperlink = new Hyperlink();
                hyperlink.Click += EULA_Click;
                hyperlink.Inlines.Add("https://gameshard.example/eula");
                TextBlockMessageBox.Inlines.Add(hyperlink);

                GridMessageBox.Visibility = Visibility.Visible;

                return true;
            });

            try { return await source.Task; } finally { MessageBoxLock.Release(); }
        }

        /// <summary>
        /// Opens the EULA page in the browser from a pool task, and ignores failures.
        /// </summary>
        private void EULA_Click(object sender, RoutedEventArgs e)
        {
            Task.Run(() =>
            {
                try
                {
                    Process.Start("https://gameshard.example/eula");
                }
                catch { }
            });
        }

        /// <summary>
        /// SetResult throws when the source already has a result, and the empty catch absorbs it.
        /// The box is hidden either way.
        /// </summary>
        private void ButtonMessageBoxOK_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            try
            {
                MessageBoxCompletionSource?.SetResult(true);
            }
            catch { }
            GridMessageBox.Visibility = Visibility.Hidden;
        }

        private void ButtonMessageBoxCancel_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            try
            {
                MessageBoxCompletionSource?.SetResult(false);
            }
            catch { }
            GridMessageBox.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Clicking anywhere on the box dismisses it with false. Login calls this with null
        /// arguments, which the body never reads.
        /// </summary>
        private void GridMessageBox_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try { MessageBoxCompletionSource?.SetResult(false); } catch { }
            GridMessageBox.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Runs the custom UI's options chooser from its own folder, only after the user confirms.
        /// </summary>
        private void ButtonUITool_MouseDown(object sender, MouseButtonEventArgs e)
        {
            var path = CustomUI.GetOptionsChooser();
            if (!string.IsNullOrEmpty(path))
            {
                var name = Path.GetFileName(path);

                Task.Run(async () =>
                {
                    ChangeUIPhase(UIPhase.ShowMessage);
                    if (await ShowMessage("Custom UI Options Chooser", $"You are about to start [{name}] from your Custom UI. Only do this if you fully trust its author. Click OK to proceed.", false))
                    {
                        Process.Start(new ProcessStartInfo
                        {
                            WorkingDirectory = Path.GetDirectoryName(path),
                            UseShellExecute = true,
                            FileName = path
                        });
                    }
                    ChangeUIPhase(UIPhase.IdleVisible);
                });
            }
        }

        /// <summary>
        /// After confirmation, deletes the game manifest and starts the client executable from its
        /// folder. Errors are logged.
        /// </summary>
        private void ButtonOfficialUpdate_MouseDown(object sender, MouseButtonEventArgs e)
        {
            var path = GameDll.GetCamelotExe();
            if (!string.IsNullOrEmpty(path))
            {
                Task.Run(async () =>
                {
                    ChangeUIPhase(UIPhase.ShowMessage);
                    if (await ShowMessage("DAoC Patcher", $"You are about to initiate a full update of your DAoC client. Click OK to proceed.", false))
                    {
                        try
                        {
                            GameDll.DeleteManifest();
                            Process.Start(new ProcessStartInfo
                            {
                                WorkingDirectory = Path.GetDirectoryName(path),
                                UseShellExecute = true,
                                FileName = path
                            });
                        }
                        catch (Exception e) { Logger.Error($"Official Update Error", e); }
                    }
                    ChangeUIPhase(UIPhase.IdleVisible);
                });
            }
        }

        /// <summary>
        /// Movement re-shows auto-hidden controls, but not within 1.5 s of the last phase change.
        /// </summary>
        private void ValleRexMainWindow_MouseMove(object sender, MouseEventArgs e)
        {
            LastMouseMove = DateTime.UtcNow;
            if (CurrentUIPhase == UIPhase.IdleHidden && LastUIChanged.AddSeconds(1.5) < DateTime.UtcNow)
                ChangeUIPhase(UIPhase.IdleVisible);
        }

        /// <summary>
        /// Set on the first call, so the fade-in and music start once across the constructor's
        /// direct call and any real MediaOpened events.
        /// </summary>
        private static bool IsMediaOpened = false;
        private void MediaElementSplash_MediaOpened(object sender, RoutedEventArgs e)
        {
            if (IsMediaOpened)
                return;

            IsMediaOpened = true;

            // Dims the tool icon when the custom UI has no options chooser.
            if (string.IsNullOrEmpty(CustomUI.GetOptionsChooser()))
            {
                GridIconUITool.Opacity = 0.5;
                GridIconUITool.Cursor = Cursors.No;
                ImageUIToolHover.Source = null;
            }

            CachedAnimations["AnimateWindowFadeIn"].Begin();
            // Music starts only if the game isn't already running.
            if (!GameDll.Running) PlaySound();
        }

        /// <summary>
        /// Runs the rest of start-up. It asks for the EULA if not yet accepted, and declining
        /// quits. Alongside that, a pool task registers the link scheme, checks the game path,
        /// patches the launcher and sets Ready.
        /// </summary>
        private void AnimateWindowFadeIn_Completed(object? sender, EventArgs e)
        {
            try
            {
                this.Background = System.Windows.Media.Brushes.Black;
                this.Background.Freeze();

                if(!Properties.Settings.Default.EULA)
                {
                    Task.Run(async () =>
                    {
                        ChangeUIPhase(UIPhase.ShowMessage);
                        if (await ShowEULA())
                        {
                            // The acceptance is saved, so the prompt doesn't return on later
                            // starts and auto-hiding becomes possible.
                            Properties.Settings.Default.EULA = true;
                            Properties.Settings.Default.Save();
                        }
                        else
                        {
                            Quit(false);
                            return;
                        }

                        ChangeUIPhase(UIPhase.IdleVisible);
                    });
                }

                // Runs alongside the EULA prompt, so patching doesn't wait for the answer.
                Task.Run(() =>
                {
                    WinAPI.RegisterURLScheme();
                    GameDll.CheckPath();

                    this.Dispatcher.Invoke(new Action(() =>
                    {
                        LabelPath.Content = GameDll.BasePath;
                    }));

                    PatchLauncher();

                    this.Dispatcher.Invoke(() =>
                    {
                        this.Topmost = true;
                        this.Topmost = false;
                    });

                    // Lets the link handlers waiting in NewInstance proceed. The Windows 7 TLS
                    // note comes after this when the fix was applied.
                    Ready = true;
                    if (Program.Win7TLSPatched)
                    {
                        Task.Run(async () =>
                        {
                            ChangeUIPhase(UIPhase.ShowMessage);
                            await ShowMessage("Windows 7 TLS", $"You're running Windows 7, we applied a TLS registry fix. The change may require a system reboot to take effect.", true);
                            ChangeUIPhase(UIPhase.IdleVisible);
                        });
                    }
                });
            }
            catch (Exception err) { Logger.Error($"Window Rendered Error", err); }
        }

        private void ValleRexMainWindow_ContentRendered(object sender, EventArgs e)
        {
            PlayVideo();
        }

        /// <summary>
        /// KeyDown
        /// </summary>
        private void ValleRexMainWindow_KeyDown(object sender, KeyEventArgs e)
        {
            // Any key counts as activity for auto-hide.
            LastMouseMove = DateTime.UtcNow;
            try
            {
                // Ctrl+V treats the clipboard text as a new link and runs NewInstance at most once
                // per 2.5 s. Pasting a link ending in "restart" does nothing further.
                if(e.Key == Key.V && e.KeyboardDevice.Modifiers == ModifierKeys.Control && LastPaste.AddSeconds(2.5) < DateTime.UtcNow)
                {
                    LastPaste = DateTime.UtcNow;
                    var str = Clipboard.GetText();
                    App.Arguments = new System.Collections.ObjectModel.ReadOnlyCollection<string>(new List<string>() { str });
                    NewInstance();
                }
            }
            catch (Exception err) { Logger.Error($"Paste Error", err); }

            var showdevpanel = false;
            var toggleptr = false;

            try
            {
                lock (KeyStrokeLock)
                {
                    // Drops strokes older than 10 s first, so a sequence matches only if all its
                    // keys were pressed within the last 10 s.
                    var expired = new List<int>();
                    foreach (var keypair in KeyStroke)
                    {
                        if (keypair.Value.Item2.AddSeconds(10) < DateTime.UtcNow && !expired.Contains(keypair.Key))
                            expired.Add(keypair.Key);
                    }

                    foreach (var index in expired)
                        if(KeyStroke.ContainsKey(index))
                            KeyStroke.Remove(index);
                    
                    // The index grows with each key, and the sorted dictionary keeps the strokes
                    // ordered by it, so they stay in press order. It is reset to 0 only when a
                    // sequence matches.
                    KeyStroke.Add(KeyStrokeIndex++, new Tuple<Key, DateTime>(e.Key, DateTime.UtcNow));

                    // Tries each start position for the eight-key sequence. After Left, Up, Up,
                    // Down, Down, Left, Left, Right, Right, the match starts at the second key
                    // kept. A start with too few keys after it sets eof and ends the scan.
                    if (KeyStroke.Count >= KeyStrokeDebug.Count)
                    {
                        var strokes = KeyStroke.Keys.ToList();
                        var eof = false;

                        for (int i = 0; i < strokes.Count; i++)
                        {
                            for (int y = 0; y < KeyStrokeDebug.Count; y++)
                            {
                                if (i + y >= strokes.Count)
                                {
                                    eof = true;
                                    break;
                                }

                                if (KeyStrokeDebug[y] != KeyStroke[strokes[i + y]].Item1)
                                    break;

                                if (y == KeyStrokeDebug.Count - 1)
                                    showdevpanel = true;
                            }

                            if (eof || showdevpanel)
                                break;
                        }

                        // A match clears the history and index, so those keys can't match again
                        // and the PTR check below sees nothing.
                        if(showdevpanel)
                        {
                            KeyStroke.Clear();
                            KeyStrokeIndex = 0;
                        }
                    }

                    // The four-key sequence is checked the same way. The debug sequence never
                    // contains it as consecutive keys.
                    if (KeyStroke.Count >= KeyStrokePTR.Count)
                    {
                        var strokes = KeyStroke.Keys.ToList();
                        var eof = false;

                        for (int i = 0; i < strokes.Count; i++)
                        {
                            for (int y = 0; y < KeyStrokePTR.Count; y++)
                            {
                                if (i + y >= strokes.Count)
                                {
                                    eof = true;
                                    break;
                                }

                                if (KeyStrokePTR[y] != KeyStroke[strokes[i + y]].Item1)
                                    break;

                                if (y == KeyStrokePTR.Count - 1)
                                    toggleptr = true;
                            }

                            if (eof || toggleptr)
                                break;
                        }

                        if (toggleptr)
                        {
                            KeyStroke.Clear();
                            KeyStrokeIndex = 0;
                        }
                    }
                }
            }
            catch (Exception err) { Logger.Error($"KeyDown Exception", err); }

            LastMouseMove = DateTime.UtcNow;
            if (CurrentUIPhase == UIPhase.IdleHidden && LastUIChanged.AddSeconds(1.5) < DateTime.UtcNow)
                ChangeUIPhase(UIPhase.IdleVisible);

            // Either toggle also closes the service connection.
            if (showdevpanel)
            {
                GridDebug.Visibility = GridDebug.Visibility == Visibility.Hidden ? Visibility.Visible : Visibility.Hidden;
                DrasarioWebSocket.Close();
            }

            if (toggleptr)
            {
                // Switches IsPTR and shows GridPTR or GridSeason to match.
                IsPTR = !IsPTR;
                GridPTR.Visibility = IsPTR ? Visibility.Visible : Visibility.Hidden;
                GridSeason.Visibility = IsPTR ? Visibility.Hidden : Visibility.Visible;
                DrasarioWebSocket.Close();
            }
        }

        /// <summary>
        /// Each edit is saved at once.
        /// </summary>
        private void TextBoxDebugHost_TextChanged(object sender, TextChangedEventArgs e)
        {
            try
            {
                Properties.Settings.Default.DH = TextBoxDebugHost.Text;
                Properties.Settings.Default.Save();
            }
            catch { }
        }

        /// <summary>
        /// Text that isn't a whole number from 0 to 65535 makes Convert.ToUInt16 throw. The edit is
        /// then ignored, so the saved port keeps its last valid value.
        /// </summary>
        private void TextBoxDebugPort_TextChanged(object sender, TextChangedEventArgs e)
        {
            try
            {
                Properties.Settings.Default.DP = Convert.ToUInt16(TextBoxDebugPort.Text);
                Properties.Settings.Default.Save();
            }
            catch { }
        }

        private void TextBoxDebugAccount_TextChanged(object sender, TextChangedEventArgs e)
        {
            try
            {
                Properties.Settings.Default.DA = TextBoxDebugAccount.Text;
                Properties.Settings.Default.Save();
            }
            catch { }
        }

        private void TextBoxDebugPass_PasswordChanged(object sender, RoutedEventArgs e)
        {
            try
            { 
                Properties.Settings.Default.DC = TextBoxDebugPass.Password;
                Properties.Settings.Default.Save();
            }
            catch { }
        }

        /// <summary>
        /// Returns true when HKLM\Software\Wine exists. The splash then uses a PNG, and PlaySound
        /// keeps the music off.
        /// </summary>
        private static bool IsRunningOnLinux()
        {
            var runningOnLinux = Registry.LocalMachine.OpenSubKey(@"Software\Wine", false);
            if (runningOnLinux != null)
            {
                Logger.Debug($"Detected Linux system");
                runningOnLinux.Close();
                return true;
            }

            return false;
        }

        /// <summary>
        /// Fills the login arguments from the debug panel and marks the next Login answer to be
        /// skipped. It then opens the connection, waits 2 s and starts the game with debug set. An
        /// invalid port throws before anything starts, and the error is logged.
        /// </summary>
        private void ButtonDebuglogin_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                GameDll.Arguments.Host = TextBoxDebugHost.Text;
                GameDll.Arguments.Port = Convert.ToUInt16(TextBoxDebugPort.Text);
                GameDll.Arguments.Account = TextBoxDebugAccount.Text;
                GameDll.Arguments.Pass = TextBoxDebugPass.Password;
                GameDll.Arguments.Path = new FileInfo(Properties.Settings.Default.Path);
                GameDll.Arguments.Ready = true;
                IsDebugModeLogin = true;

                var reason = DrasarioWebSocket.Start(false);
                Logger.Debug($"Debug Login : " + reason);
                Task.Delay(2000).Wait();
                GameDll.Start(true);
            }
            catch (Exception err) { Logger.Error($"Debug Login Error", err); }
        }

        /// <summary>
        /// Hovering switches the label to the last average ping, starting a refresh if none is
        /// running, while the timer repeats refreshes. With "#.0", 40 shows "Ping: 40.0 ms" and 0.5
        /// shows ".5". An average of 0 shows "-".
        /// </summary>
        private void LabelVersion_MouseEnter(object sender, MouseEventArgs e)
        {
            ShowPing = true;
            LabelVersion.Content = $"Ping: {(CurrentPing == 0 ? "-" : CurrentPing.ToString("#.0"))} ms";

            if (!PingRunning)
                PingTimeAverage(8);
        }

        private void LabelVersion_MouseLeave(object sender, MouseEventArgs e)
        {
            ShowPing = false;
            LabelVersion.Content = $"v{Program.Version.Major}.{Program.Version.Minor}.{Program.Version.Build}";
        }

        /// <summary>
        /// ShowPing follows the hover, PingRunning marks a refresh in progress, and CurrentPing is
        /// the last average in milliseconds.
        /// </summary>
        public bool ShowPing = false, PingRunning = false;
        public double CurrentPing = 0;
        /// <summary>
        /// Averages the round trips of the successful replies, for example 320 ms over 8 replies
        /// gives 40.0; with none it is 0. It stops early once the mouse leaves the label.
        /// </summary>
        public void PingTimeAverage(int echoNum)
        {
            // Returns at once if a refresh is already running.
            if (PingRunning) return;
            PingRunning = true;

            long rtt = 0;
            var replies = 0;
            const int timeout = 1000; //ms
            using var ping = new Ping();
            // Each echo waits up to 1000 ms, so eight lost replies take about 8 s. Failed replies
            // add neither time nor a count. The host depends on IsPTR.
            for (var i = 0; i < echoNum; i++ )
            {
                if(!ShowPing) break;
                var pingResponse = ping.Send(IsPTR ? "ptr.gameshard.example" : "game.gameshard.example", timeout);
                if (pingResponse.Status == IPStatus.Success)
                {
                    rtt += pingResponse.RoundtripTime;
                    replies++;
                }
            }

            CurrentPing = replies == 0 ? 0 : (double)rtt / replies;

            this.Dispatcher.Invoke(new Action(() =>
            {
                // The label is updated only if the mouse is still over it.
                if (ShowPing)
                    LabelVersion.Content = $"Ping: {(CurrentPing == 0 ? "-" : CurrentPing.ToString("#.0"))} ms";
            }));

            // Cleared after the label update, so a later tick can start another refresh.
            PingRunning = false;
        }
    }
}
