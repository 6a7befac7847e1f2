/*
 * An abstract WPF overlay window that keeps itself anchored to the game window rectangle held in
 * MainWindow.GameRect. Each subclass has at most one tracked instance per type in a static
 * registry, and Active closes and recreates it. The constructor loads a XAML resource dictionary,
 * either from a file beside the executable stamped with the current name and version or from an
 * embedded resource, and reads size, margin and alignment from its WindowStyle setters. After
 * Loaded, a 250 ms timer hides the splash, calls OnReady and re-anchors when the game rectangle
 * changes. Ending a drag turns the new position back into margins and saves the resources to that
 * file.
 */
#pragma warning disable 1591

using System;
using System.IO;
using System.Net;
using System.Text;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;
using System.Collections.Generic;
using System.Security.Permissions;
using System.Windows.Interop;
using System.Windows.Media;
using System.Xml;
using System.Runtime.CompilerServices;

namespace ValleRex
{

    public abstract class UIWindowBase : System.Windows.Window
    {
        /// <summary>
        /// Guards only the check-and-add of a type key. Reads and writes of Windows elsewhere in
        /// this class take no lock.
        /// </summary>
        static public readonly object LockWindows = new object(); 
        /// <summary>
        /// Maps each window subclass to its open instance, or to null once that instance has
        /// closed. UIWindowBase_Closed writes the null.
        /// </summary>
        static public Dictionary<Type,UIWindowBase> Windows = new Dictionary<Type,UIWindowBase>();
        /// <summary>
        /// Closes any open instance of T and, when state is true, creates, registers and shows a
        /// new one. The result is null when state is false or when anything throws, because errors
        /// are logged rather than rethrown. Activator.CreateInstance&lt;T&gt; needs a public
        /// parameterless constructor; without one it throws, which lands in the catch.
        /// </summary>
        static public T Active<T>(bool state) where T : UIWindowBase
        {
            try
            {
                var type = typeof(T);

                lock (LockWindows)
                {
                    if ( ! Windows.ContainsKey(type)) 
                    {
                        // Registers a null placeholder so the indexer read below cannot throw
                        // KeyNotFoundException on the first call for a type.
                        Windows.Add(type, null);
                    }
                }

                UIWindowBase window = Windows[type];
                if (window != null) 
                {
                    // Close raises Closed, whose handler sets this type's entry back to null. When
                    // state is true, the assignment below then overwrites that entry with the new
                    // window.
                    window.Close();
                    window = null;
                }

                if (state) 
                {
                    window = Activator.CreateInstance<T>();
                    Windows[type] = window;
                    window.Show();
                }

                return (T)window;
            }
            catch (Exception error)
            {
                Logger.Error("UIWindowActive Error", error, true);
            }
            return null;
        }
        /// <summary>
        /// Does nothing when T was never activated or its window is closed. Otherwise it forwards
        /// to SetDragging on the open instance.
        /// </summary>
        static public void Draggable<T>(bool state) where T : UIWindowBase
        {
            var type = typeof(T);
            UIWindowBase window;
            if (Windows.TryGetValue(type, out window)) 
            {
                if (window != null)
                {
                    window.SetDragging(state);
                } 
            }
        }
        /// <summary>
        /// Acts only when a T window is open. Deleting the saved XAML file means the recreated
        /// window's LoadXaml finds no file and falls back to the embedded default, so saved
        /// positions and styles are discarded.
        /// </summary>
        static public void Reset<T>() where T : UIWindowBase
        {
            try
            {
                var type = typeof(T);
                UIWindowBase window;
                if (Windows.TryGetValue(type, out window)) 
                {
                    if (window != null)
                    {
                        // The path must be built the same way as in LoadXaml and SaveXaml so the
                        // same file is found.
                        string xamlFilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, window.UIFilename);
                        if (File.Exists(xamlFilePath)) 
                        {
                            File.Delete(xamlFilePath);
                        }
                        Active<T>(true);
                    } 
                }
            }
            catch (Exception error)
            {
                Logger.Error("UIFloatingMessages Reset Error", error, true);
            }
        }
        /// <summary>
        /// Native window handle, filled in by the Loaded handler. It stays IntPtr.Zero before that.
        /// </summary>
        public IntPtr Handle = IntPtr.Zero;
        /// <summary>
        /// The WindowStyle found during construction. SavePosition edits its Margin setter in place
        /// before saving.
        /// </summary>
        protected readonly Style _windowStyle;
        /// <summary>
        /// Raw text of the XAML last read by LoadXaml. SaveXaml compares against it and skips
        /// writing when nothing changed.
        /// </summary>
        private string _resourceString = "";
        private ResourceDictionary _resources;
        /// <summary>
        /// Only Left and Top are used as offsets, measured from the edge chosen by HAlign and
        /// VAlign, or from the centre.
        /// </summary>
        public Thickness Margins;
        public HorizontalAlignment HAlign;
        public VerticalAlignment VAlign;
        public bool Ready = false;
        private DateTime _loadedTime;
        /// <summary>
        /// Game rectangle seen on the last re-anchor. It starts zeroed, so the first tick in game
        /// normally counts as a move.
        /// </summary>
        protected WinAPI.Rect _lastGameRect;
        /// <summary>
        /// Device-pixel to logical-unit transform taken from the composition target in the Loaded
        /// handler. It stays the identity matrix until then.
        /// </summary>
        protected Matrix _matrixFromDevice;
        protected Matrix _matrixToDevice;
        public bool IsDragging;

        protected System.Windows.Threading.DispatcherTimer _timer;
        private Grid _splash;
        /// <summary>
        /// LoadXaml must run before OnInitialize so a subclass sees the loaded dictionary in
        /// _resources. Constructor work happens before the window has a handle, so handle-dependent
        /// steps wait for OnSourceInitialized and Loaded.
        /// </summary>
        public UIWindowBase()
        {
            LoadXaml();
            OnInitialize();

            try
            {

                // FindResource searches this window's Resources and then the application's, so
                // WindowStyle must already be reachable, for example through ApplyXaml called from
                // OnInitialize. If it is not found, the exception is logged and the style stays
                // null.
                _windowStyle = (Style) FindResource("WindowStyle");
                foreach (Setter setter in _windowStyle.Setters)
                {
                    // Setter properties are matched by their dependency property name. Setters
                    // with any other name are ignored here.
                    switch (setter.Property.ToString())
                    {
                        case "Width":
                            Width = (double) setter.Value;
                            break;
                        case "Height":
                            Height = (double) setter.Value;
                            break;
                        case "Margin":
                            Margins = (Thickness) setter.Value;
                            break;
                        case "HorizontalAlignment":
                            HAlign = (HorizontalAlignment)setter.Value;
                            break;
                        case "VerticalAlignment":
                            VAlign = (VerticalAlignment)setter.Value;
                            break;
                        case "Title":
                            // Stamps the title with name and version, for example "Base v1.0.0".
                            // LoadXaml checks this stamp.
                            setter.Value = UIName + " v" + UIVersion;
                            break;
                    }
                }
            }
            catch (Exception error)
            {
                Logger.Error("UIWindowStyle Error", error, true);
            }

            // A borderless, transparent, always-on-top window that stays out of the taskbar, drawn
            // over the game.
            WindowStyle = WindowStyle.None;
            AllowsTransparency = true;
            Background = Brushes.Transparent;
            Topmost = true;
            ShowInTaskbar = false;

            MouseDown += UIWindowBase_MouseDown;
            MouseUp += UIWindowBase_MouseUp;
            Loaded += UIWindowBase_Loaded;
            Closing += UIWindowBase_Closing;
            Closed += UIWindowBase_Closed;
        }
        /// <summary>
        /// Unsubscribes itself and clears this type's registry entry, so Draggable and Reset then
        /// treat the window as closed.
        /// </summary>
        private void UIWindowBase_Closed(object sender, EventArgs e)
        {
            Closed -= UIWindowBase_Closed;
            var type = GetType();
            if (Windows.ContainsKey(type))
            {
                Windows[type] = null;
            }
        }
        /// <summary>
        /// Detaches the mouse handlers and stops the timer so no tick runs MoveToGameRect or
        /// OnReady on a closing window.
        /// </summary>
        protected virtual void UIWindowBase_Closing(object sender, CancelEventArgs e)
        {
            Closing -= UIWindowBase_Closing;
            MouseDown -= UIWindowBase_MouseDown;
            MouseUp -= UIWindowBase_MouseUp;
            if (_timer != null) 
            {
                _timer.Stop();
                _timer = null;
            }
        }

        /// <summary>
        /// UIName and UIVersion together form the version stamp "name vversion" that decides
        /// whether a saved XAML file is reused.
        /// </summary>
        public virtual string UIName 
        {
            get{ return "Base"; } 
        }
        public virtual string UIVersion 
        {
            get{ return "1.0.0"; } 
        }
        /// <summary>
        /// File name used both beside the executable and as the suffix of the embedded resource
        /// name "ValleRex.Resources." + UIFilename.
        /// </summary>
        public virtual string UIFilename 
        {
            get { return "ui_windowbase.xaml"; }
        }
        public virtual bool UIClickThrough
        {
            get { return true; }
        }
        /// <summary>
        /// Sets _resources and _resourceString, but does not apply them to the window. The file
        /// copy is used only if its WindowStyle Title equals the current stamp; otherwise, or when
        /// the file is missing or has no WindowStyle, the embedded resource is read. Errors are
        /// logged, and _resources then keeps whatever it held before.
        /// </summary>
        private void LoadXaml()
        {
            try
            {
                _resourceString = "";
                string xamlFilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, UIFilename);
                Logger.Info(UIName + " Loading Styles from [" + xamlFilePath + "]");

                var loaded = false;
                if (File.Exists(xamlFilePath)) 
                {
                    _resourceString = File.ReadAllText(xamlFilePath);
                    using (var stringReader = new StringReader(_resourceString))
                    {
                        ResourceDictionary resources = (ResourceDictionary)System.Windows.Markup.XamlReader.Load(XmlReader.Create(stringReader));
                        var style = (Style)resources["WindowStyle"];
                        if (style != null)
                        {

                            var title = "";
                            var found = false;
                            // Stops at the first Title setter. A file whose style has no Title
                            // leaves title empty and fails the stamp check.
                            foreach (Setter setter in style.Setters)
                            {
                                if (setter.Property.ToString() == "Title")
                                {
                                    title = setter.Value.ToString();
                                    found = true;
                                }
                                if (found) break;
                            }
                            // Example: a file saved as "Base v1.0.0", read after UIVersion becomes
                            // "1.0.1", does not match. It is logged as a version change and
                            // replaced by the embedded copy.
                            if (title == UIName + " v" + UIVersion)
                            {
                                _resources = resources;
                                loaded = true;
                            }
                            else
                            {
                                Logger.Info(UIName + " Version Change " + UIVersion);
                            }
                        }
                    }
                }

                if ( ! loaded )
                {
                    // GetManifestResourceStream returns null for an unknown name, and the
                    // StreamReader constructor then throws. That exception is caught and logged
                    // below.
                    using (Stream manifestResourceStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("ValleRex.Resources." + UIFilename))
                    using (StreamReader streamReader = new StreamReader(manifestResourceStream))
                    {
                        _resourceString = streamReader.ReadToEnd();
                        var xmlReader = XmlReader.Create(new StringReader(_resourceString));
                        _resources = (ResourceDictionary)System.Windows.Markup.XamlReader.Load(xmlReader);
                        Logger.Info(UIName + " Loaded from Resources");
                        loaded = true;
                    }
                   
                }
            }
            catch (Exception ex)
            {
                Logger.Error(string.Format("Error reading {0} {1}", UIFilename, ex), null, true);
            }
        }
        /// <summary>
        /// Merges _resources into this window's Resources on the dispatcher thread, and blocks
        /// until done because Dispatcher.Invoke is synchronous. Existing keys are overwritten and
        /// new keys are added. It returns without change when nothing was loaded.
        /// </summary>
        public void ApplyXaml() 
        {
            Dispatcher.Invoke(delegate()
            {
                try
                {
                    if (_resources == null) return;
                    foreach (var item in _resources)
                    {
                        if (item is System.Collections.DictionaryEntry)
                        {
                            var entry = (System.Collections.DictionaryEntry)item;
                            if (Resources.Contains(entry.Key))
                            {
                                Resources[entry.Key] = entry.Value;
                            }
                            else
                            {
                                Logger.Debug(string.Format("ApplyXaml new entry {0} {1}", UIFilename, entry.Key));
                                Resources.Add(entry.Key, entry.Value);
                            }
                        }
                        else
                        {
                            // Enumerating a ResourceDictionary yields DictionaryEntry items.
                            // Anything else is logged and skipped.
                            Logger.Error(string.Format("ApplyXaml unrecognized entry {0} {1}", UIFilename, item), null, true);
                        }
                    }
                }
                catch (Exception error)
                {
                    Logger.Error(string.Format("ApplyXaml Error {0} {1}", UIFilename, error), null, true);
                }    
            });

        }
        /// <summary>
        /// Re-reads the XAML source and applies it. The constructor's size, margin and alignment
        /// fields are not re-read here.
        /// </summary>
        public void ReloadXaml() 
        {
            LoadXaml();
            ApplyXaml();
        }
        /// <summary>
        /// Serializes the whole Resources dictionary of this window, not only WindowStyle. It first
        /// refreshes the Title setter to the current stamp so the next LoadXaml accepts the file.
        /// Expression mode writes bindings and markup extensions as expressions instead of their
        /// current values.
        /// </summary>
        private void SaveXaml()
        {
            try 
            {
                var xamlStringBuilder = new StringBuilder();
                var xmlSettings = new XmlWriterSettings { Indent = true, OmitXmlDeclaration = true };
                var xamlWriter = new System.Windows.Markup.XamlDesignerSerializationManager(XmlWriter.Create(xamlStringBuilder, xmlSettings)) { XamlWriterMode = System.Windows.Markup.XamlWriterMode.Expression };
                var style = (Style)this.Resources["WindowStyle"];
                if (style != null)
                {
                    var found = false;
                    foreach (Setter setter in style.Setters)
                    {
                        if (setter.Property.ToString() == "Title")
                        {
                            setter.Value = UIName + " v" + UIVersion;
                            found = true;
                        }
                        if (found) break;
                    }
                }
                System.Windows.Markup.XamlWriter.Save(Resources, xamlWriter);
                var newStyle = xamlStringBuilder.ToString();
                // Skips the write when the serialized text equals what was loaded, so an unmoved
                // window does not rewrite its file.
                if (newStyle != _resourceString)
                {
                    var xamlFilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, UIFilename);
                    File.WriteAllText(xamlFilePath, newStyle);
                    Logger.Info(UIName + " Saved");
                }
            }
            catch (Exception exception)
            {
                Logger.Error(string.Format("{0} Save XAML Error {1}", UIName, exception), null, true);
            }
        }

        /// <summary>
        /// Called from the constructor right after LoadXaml and before the style fields are read.
        /// </summary>
        public abstract void OnInitialize();
        /// <summary>
        /// Called once from TimerTick, about 1.5 seconds after Loaded, after the splash grid is
        /// hidden.
        /// </summary>
        public abstract void OnReady();
        [PermissionSet(SecurityAction.Demand, Name = "FullTrust")]
        static public bool Download(string url, MainWindow mainWindow)
        {
            bool result = true;
            System.Threading.Tasks.Task.Run(() =>
            {
                try
                {
                    using (DrasarioWebClient client = new DrasarioWebClient())
                    {
                        // Progress is forwarded to the main window only when the whole-number
                        // percentage changes, not on every progress event.
                        int last_percent = 0;
                        client.DownloadProgressChanged += delegate(object sender, DownloadProgressChangedEventArgs e)
                        {
                            int percentage = e.ProgressPercentage;
                            if (percentage != last_percent) 
                            {
                                last_percent = percentage;
                                mainWindow.UpdateFile(url, percentage);
                            }
                        };
                        client.DownloadFileCompleted += (object sender, AsyncCompletedEventArgs args) =>
                        {
                            if (args.Error != null || args.Cancelled)
                            {
                                result = false;
                                Logger.Error("LauncherUI Download Failed [" + url + "]", args.Error, true);
                            }
                            // UserState is the locked object passed to DownloadFileAsync. Pulsing
                            // it wakes the Monitor.Wait below, whether the download succeeded,
                            // failed or was cancelled.
                            lock(args.UserState)
                            {
                                System.Threading.Monitor.Pulse(args.UserState);
                            }
                        };



                        var locked = new Object();
                        // Lowercased, so the file is saved under a lowercase name whatever the
                        // URL's casing.
                        string filename = Scheme.GetFileNameFromUrl(url).ToLower();
                        if (filename.EndsWith(".xaml")) 
                        {
                            string filepath = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, filename));
                            if (File.Exists(filepath) == true) 
                            {
                                try {
                                    // A failed delete is only logged. The download is still
                                    // attempted and may then fail on the existing file.
                                    File.Delete(filepath);
                                } 
                                catch (Exception error) 
                                {
                                    Logger.Error("LauncherUI Download File Delete Error [" + filepath + "]", error, true);
                                }
                            }
                            try
                            {
                                var uri = new Uri(url);
                                Logger.Info("LauncherUI Downloading [" + url + "] to [" + filepath + "]");
                                // Monitor.Wait releases the lock while waiting, which lets the
                                // completion handler take the same lock and pulse it. The
                                // asynchronous download is started while the lock is held, so its
                                // completion handler has to wait for that lock and cannot pulse
                                // before this Wait begins.
                                lock(locked) 
                                {
                                    client.DownloadFileAsync(uri, filepath, locked);
                                    System.Threading.Monitor.Wait(locked);
                                }
                            }
                            catch (Exception error) 
                            {
                                result = false;
                                Logger.Error(string.Format("LauncherUI Download File Error [{0}]", filepath), error, true);
                            }
                        }
                    }
                }
                catch (Exception error)
                {
                    result = false;
                    Logger.Error("LauncherUI Download Error", error, true);
                }
            }).Wait();
            if (result != false)  
            {
                Logger.Info(string.Format("LauncherUI UI Downloaded [{0}]", url));
            }
            return result;
        }
        /// <summary>
        /// Runs once because it unsubscribes itself. It captures the handle and the DPI matrices,
        /// snaps to the game rectangle if a game process is known, and starts the 250 ms timer.
        /// _loadedTime is the start point of the 1.5 second delay before Ready.
        /// </summary>
        protected virtual void UIWindowBase_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            Handle = new WindowInteropHelper(this).Handle;
            Loaded -= UIWindowBase_Loaded;
            var source = System.Windows.PresentationSource.FromVisual(this);
            _matrixFromDevice = source.CompositionTarget.TransformFromDevice;
            _matrixToDevice = source.CompositionTarget.TransformToDevice;

            if (GameDll.Proc != null)
            {
                // This handler is the only place in this class that writes MainWindow.GameRect.
                // The timer compares against that shared value.
                WinAPI.GetWindowRect(GameDll.Proc.MainWindowHandle, ref MainWindow.GameRect);
                MoveToGameRect();
            }

            _loadedTime = DateTime.UtcNow;
            _timer = new System.Windows.Threading.DispatcherTimer();
            _timer.Interval = TimeSpan.FromMilliseconds(250);
            _timer.Tick += TimerTick;
            _timer.Start();
            GC.KeepAlive(_timer);
        }
        /// <summary>
        /// Reports a move only while a game process exists, the game is marked as in game, and no
        /// drag is in progress. Freezing during a drag keeps the overlay from jumping back to its
        /// anchor under the mouse.
        /// </summary>
        public bool GameWindowMoved()
        {
            if (GameDll.Proc == null || MainWindow.InGame == false || IsDragging == true) 
            {
                return false;
            }
            return _lastGameRect.Left != MainWindow.GameRect.Left ||
                _lastGameRect.Right != MainWindow.GameRect.Right ||
                _lastGameRect.Top != MainWindow.GameRect.Top ||
                _lastGameRect.Bottom != MainWindow.GameRect.Bottom;
        }
        /// <summary>
        /// Must run before MoveToGameRect in TimerTick, so the next tick sees no change until the
        /// game rectangle moves again.
        /// </summary>
        public void SaveWindowMoved()
        {
            _lastGameRect.Left    = MainWindow.GameRect.Left;
            _lastGameRect.Right   = MainWindow.GameRect.Right;
            _lastGameRect.Top     = MainWindow.GameRect.Top;
            _lastGameRect.Bottom  = MainWindow.GameRect.Bottom;
        }
        /// <summary>
        /// Works in device pixels because the game rectangle comes from Win32, and converts only
        /// the final point back to WPF units. Example at 125% scaling: Width 300 becomes 375 px.
        /// With HAlign Right, GameRect.Right 1920 and margin 10, left = 1920 - (375 + 10) = 1535
        /// px, which is 1228 logical units. Returns whether Left or Top changed.
        /// </summary>
        public bool MoveToGameRect()
        {
            var device = _matrixToDevice.Transform(new System.Windows.Point(Width,Height));
            var wdth = device.X;
            var hght = device.Y;

            double calcLeft;
            double calcTop;

            switch (HAlign)
            {
                case HorizontalAlignment.Left:
                    calcLeft = MainWindow.GameRect.Left + Margins.Left;
                    break;

                case HorizontalAlignment.Right:
                    // For right alignment, Margins.Left is the gap from the game's right edge.
                    // Margins.Right is not used.
                    calcLeft = MainWindow.GameRect.Right - (wdth + Margins.Left);
                    break;

                default:
                    // Centre alignment and Stretch both land here, with the margin as an offset
                    // from centred.
                    calcLeft = ((MainWindow.GameRect.Left + MainWindow.GameRect.Right) / 2 - wdth / 2) + Margins.Left;
                    break;
            }

            switch (VAlign)
            {
                case VerticalAlignment.Top:
                    calcTop = MainWindow.GameRect.Top + Margins.Top;
                    break;

                case VerticalAlignment.Bottom:
                    calcTop = MainWindow.GameRect.Bottom - (hght + Margins.Top);
                    break;

                default:
                    calcTop = ((MainWindow.GameRect.Top + MainWindow.GameRect.Bottom) / 2 - hght / 2) + Margins.Top;
                    break;
            }

            var logic = _matrixFromDevice.Transform(new System.Windows.Point(calcLeft, calcTop));
            var updated = false;
            if (Left != logic.X)
            {
                Left = logic.X;
                updated = true;
            }
            if (Top != logic.Y)
            {
                Top  = logic.Y;
                updated = true;
            }
            

            if (updated && Program.IsDebug)
            {
               Logger.Info(String.Format("{0} Init, Margins: {1},{2}, GameRect: {3},{4},{5},{6}, WH: {7},{8}, LT: {9}/{10}, HAlign: {11}, VAlign: {12}", 
                    UIName, Margins.Left, Margins.Top, 
                    MainWindow.GameRect.Left, MainWindow.GameRect.Right, MainWindow.GameRect.Top, MainWindow.GameRect.Bottom,
                    wdth, hght, // W/H
                    logic.X, logic.Y, // LT
                    HAlign, VAlign
                )); 
            }

            return updated;
        }

        /// <summary>
        /// The first tick after 1.5 seconds sets Ready, hides the splash grid and calls OnReady
        /// once. Every tick, including that one, then re-anchors if the game rectangle changed.
        /// </summary>
        protected virtual void TimerTick(object sender, EventArgs e)
        {
            if ( ! Ready )
            {
                if (_loadedTime.AddSeconds(1.5) < DateTime.UtcNow)
                {
                    Ready = true;

                    // DispatcherTimer ticks already run on the dispatcher thread, so this Invoke
                    // runs inline.
                    Dispatcher.Invoke(delegate()
                    {
                        // The splash is looked up only here, so _splash stays null and SetDragging
                        // skips it until Ready.
                        _splash = FindChild<Grid>(this, "GridSplash");
                        if (_splash != null)
                        {
                            _splash.Visibility = Visibility.Hidden;
                        }
                    });

                    OnReady();
                }
            }

            if (GameWindowMoved()) 
            {
                SaveWindowMoved();
                MoveToGameRect();
            }
        }


        /// <summary>
        /// Depth-first search of the visual tree. It returns the first descendant of type T whose
        /// Name equals childName, or the first T of any name when childName is null or empty. It
        /// returns null for a null parent or when nothing matches.
        /// </summary>
        public static T FindChild <T>(DependencyObject parent, string childName) where T : DependencyObject
        {
            // Confirm parent is valid.
            if (parent == null) return null;

            T foundChild = null;

            var childrenCount = VisualTreeHelper.GetChildrenCount(parent);
            for (var i = 0; i < childrenCount; i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                // If the child is not of the request child type child
                var childType = child as T;
                // A child of another type is not a match, but its descendants may be, so the
                // search descends into it.
                if (childType == null)
                {
                    // recursively drill down the tree
                    foundChild = FindChild<T>(child, childName);

                    // If the child is found, break so we do not overwrite the found child. 
                    if (foundChild != null) break;
                }
                else if (!string.IsNullOrEmpty(childName))
                {
                    var frameworkElement = child as FrameworkElement;
                    // A T that is not a FrameworkElement has no Name, so it and its subtree are
                    // skipped.
                    if (frameworkElement == null) continue;
                    // If the child's name is set for search
                    if (frameworkElement.Name != childName)
                    {
                        // If the child's name is not matching, recursively drill down the tree
                        foundChild = FindChild<T>(child, childName);

                        // If the child is found, break so we do not overwrite the found child.
                        if (foundChild != null) break;
                        continue;
                    }
                    // If the child's name is matching, record it
                    foundChild = (T) child;
                    break;
                }
                else
                {
                    // Child element found.
                    foundChild = (T) child;
                    break;
                }
            }

            return foundChild;
        }
        /// <summary>
        /// While dragging, the 0x20 extended-style bit is cleared and the splash with its Border
        /// children is shown. When dragging ends, the bit is set again, the splash is hidden, and
        /// the new position is saved as margins. The style bit is touched only when UIClickThrough
        /// is true.
        /// </summary>
        public void SetDragging(bool state)
        {
            IsDragging = state;
            try
            {
                if (UIClickThrough) 
                {
                    var handle = new WindowInteropHelper(this).Handle;
                    var exStyle = WinAPI.GetWindowLong(handle, WinAPI.GWL_EXSTYLE);
                    // Example: state true with exStyle 0x80020 gives 0x80000, and false gives
                    // 0x80020 back. SetWindowLong is skipped when the value is unchanged.
                    var newStyle = (state) ? exStyle & ~0x20 : exStyle | 0x20;
                    if (exStyle != newStyle) 
                    {
                        WinAPI.SetWindowLong(handle, WinAPI.GWL_EXSTYLE, newStyle);
                    }
                }

                if (_splash != null) 
                {
                    foreach (System.Windows.UIElement child in _splash.Children)
                    {
                        var border = child as System.Windows.Controls.Border;
                        if (border != null)
                        {
                            border.Visibility = (state) ? Visibility.Visible : Visibility.Hidden;
                        }
                    }

                    _splash.Visibility = (state) ? Visibility.Visible : Visibility.Hidden;
                }

                if ( ! state ) SavePosition();
            }
            catch (Exception exception)
            {
                Logger.Error("SetDragging Error", exception, true);
            }
        }
        /// <summary>
        /// Inverse of MoveToGameRect. It converts Left and Top to device pixels and measures them
        /// from the anchored edge. Example: HAlign Right, GameRect.Right 1920, width 375 and left
        /// 1535 give 1920 - 375 - 1535 = 10, the margin that placed it there. Results are truncated
        /// to int, and the right and bottom margins are written as 0.
        /// </summary>
        public void SavePosition() 
        {
            var device = _matrixToDevice.Transform(new System.Windows.Point(Width,Height));
            var wdth = device.X;
            var hght = device.Y;

            // Left and Top are logical units, so the to-device matrix is used here as well, to
            // match the device-pixel game rectangle.
            var logic = _matrixToDevice.Transform(new System.Windows.Point(Left, Top));
            var calcLeft = logic.X;
            var calcTop = logic.Y;

            var newLeft = 0;
            var newTop  = 0;

            switch (HAlign)
            {
                case HorizontalAlignment.Left:
                    newLeft = (int)(calcLeft - MainWindow.GameRect.Left);
                    break;

                case HorizontalAlignment.Right:
                    newLeft = (int)(MainWindow.GameRect.Right - wdth - calcLeft);
                    break;

                default:
                    newLeft = (int)(calcLeft - (MainWindow.GameRect.Left + MainWindow.GameRect.Right) / 2 + wdth / 2);
                    break;
            }

            switch (VAlign)
            {
                case VerticalAlignment.Top:
                    newTop = (int)(calcTop - MainWindow.GameRect.Top);
                    break;

                case VerticalAlignment.Bottom:
                    newTop = (int)(MainWindow.GameRect.Bottom - hght - calcTop);
                    break;

                default:
                    newTop = (int)(calcTop - (MainWindow.GameRect.Top + MainWindow.GameRect.Bottom) / 2 + hght / 2);
                    break;
            }

            Margins = new Thickness(newLeft, newTop, 0, 0);
            // Writes the margin into the style found at construction, so the saved XAML carries it
            // when that style is the one in this window's Resources.
            var style = _windowStyle;
            foreach (Setter setter in style.Setters)
            {
                if (setter.Property.ToString() == "Margin")
                {
                    setter.Value = Margins;
                }
            }
            SaveXaml();

            Logger.Info(String.Format("{0} Moved, Margins: {1},{2}, GameRect: {3},{4},{5},{6}, WH: {7},{8}, LT: {9}/{10}, HAlign: {11}, VAlign: {12}", 
                UIName, Margins.Left, Margins.Top, 
                MainWindow.GameRect.Left, MainWindow.GameRect.Right, MainWindow.GameRect.Top, MainWindow.GameRect.Bottom,
                wdth, hght, // W/H
                logic.X, logic.Y, // LT
                HAlign, VAlign
            )); 
       }
        /// <summary>
        /// A left press starts a native drag, but only when the window is not click-through or drag
        /// mode is on. DragMove throws if the button is no longer down, and that exception is
        /// ignored.
        /// </summary>
        private void UIWindowBase_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if ( UIClickThrough == false || IsDragging == true)
            {
                if (e.ChangedButton == System.Windows.Input.MouseButton.Left &&
                    e.ButtonState == System.Windows.Input.MouseButtonState.Pressed)
                {
                    try
                    {
                        DragMove();
                    }
                    catch {}
                }
            }
        }
        /// <summary>
        /// Releasing the left button ends drag mode. It hands focus back to the game, then
        /// SetDragging(false) restores the style bit and saves the position.
        /// </summary>
        private void UIWindowBase_MouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (IsDragging == true &&
                e.ChangedButton == System.Windows.Input.MouseButton.Left &&
                e.ButtonState == System.Windows.Input.MouseButtonState.Released)
            {
                GameDll.BringToFront();
                SetDragging(false);
            }
        }
        /// <summary>
        /// The native handle first exists here, so the 0x20 extended-style bit is set at this point
        /// for click-through windows. Drag mode starts off.
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            IsDragging = false;
            if (UIClickThrough) 
            {
                var handle = new WindowInteropHelper(this).Handle;
                WinAPI.SetWindowLong(handle, WinAPI.GWL_EXSTYLE, WinAPI.GetWindowLong(handle, WinAPI.GWL_EXSTYLE) | 0x20);
            }
       }
    }
}
