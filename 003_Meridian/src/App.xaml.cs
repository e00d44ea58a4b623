/*
 * Starts and stops the player and keeps its shared objects in static properties that the rest of
 * the app reads through App. On startup it creates the data folder, sends log output there, loads
 * or defaults the settings, builds the service clients and helpers, and then the view model and
 * the main window. The order matters: Settings must exist before StatsHelper and UpdateTrayIcon
 * read it. On exit the tray icon is removed and the settings are written back to the same path.
 * Unhandled exceptions on any thread reach ReportException.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using EchonestApi;
using LastFmApi;
using Meridian.Enums;
using Meridian.Helpers;
using Meridian.ViewModel;
using Meridian.Views;
using NLog;
using NLog.Config;
using NLog.Targets;
using VkApi;
using ZuneWebApi;

namespace Meridian
{
    public partial class App : Application
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Null while no tray icon is shown; UpdateTrayIcon and OnExit test this to create or
        /// dispose the icon only once.
        /// </summary>
        private static System.Windows.Forms.NotifyIcon trayIcon;

        #region Public Properties

        public static MainViewModel ViewModel { get; set; }

        public static Settings Settings { get; set; }

        /// <summary>
        /// The MediaElement of MainView; set by MainView.
        /// </summary>
        public static MediaElement Player { get; set; }

        public static Vkontakte Vkontakte { get; set; }

        public static LastFm LastFm { get; set; }

        public static Echonest Echonest { get; set; }

        public static Zune Zune { get; set; }

        public static MeridianApi MeridianApi { get; set; }

        /// <summary>
        /// Created by MainView once its window handle exists.
        /// </summary>
        public static HotKeyManager HotKeyManager { get; set; }

        public static double DpiX { get; set; }

        public static double DpiY { get; set; }

        /// <summary>
        /// The folder of settings.xml, the Cache folder and the log.
        /// </summary>
        public static string Root { get; set; }

        public static StatsHelper StatsHelper { get; set; }

        public static CacheHelper CacheHelper { get; set; }

        #endregion

        /// <summary>
        /// Only valid after OnStartup has set Root; loading and saving both use this same path.
        /// </summary>
        private static string SettingsPath
        {
            get { return Path.Combine(Root, "settings.xml"); }
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            Root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Meridian");
            // The folder is created before the log target and the settings load, because both use
            // files inside Root.
            if (!Directory.Exists(Root))
                Directory.CreateDirectory(Root);

            // Info and above go to log.txt in Root.
            var logConfig = new LoggingConfiguration();
            logConfig.AddRule(LogLevel.Info, LogLevel.Fatal, new FileTarget("file") { FileName = Path.Combine(Root, "log.txt") });
            LogManager.Configuration = logConfig;

            // This covers exceptions raised off the dispatcher. If ExceptionObject is not an
            // Exception, the cast gives null and ReportException returns at once.
            AppDomain.CurrentDomain.UnhandledException += (s, args) => ReportException(args.ExceptionObject as Exception);

            // If Load returns null, a new Settings with its initializer defaults is used, so later
            // code can read App.Settings without a null check.
            Settings = (Settings)XmlSerializable.Load(typeof(Settings), SettingsPath) ?? new Settings();

            Vkontakte = new Vkontakte("YOUR_VK_APP_ID");
            LastFm = new LastFmHelper().LastFm;
            Echonest = new Echonest("YOUR_ECHONEST_API_KEY");
            Zune = new Zune();
            MeridianApi = new MeridianApi();
            CacheHelper = new CacheHelper();
            // Needs Settings already loaded; now playing stays enabled unless Privacy is Deny.
            StatsHelper = new StatsHelper { NowPlayingEnabled = Settings.Privacy != Privacy.Deny };

            ViewModel = new MainViewModel();

            var mainView = new MainView();
            // ShowPlayer casts Current.MainWindow to MainView, so this must be the window assigned
            // here.
            MainWindow = mainView;
            // The bio column follows ShowBio from the start, not only once the setting is changed.
            ViewModel.RaisePropertyChanged("ShowBio");
            UpdateTrayIcon();
            mainView.Show();
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // Visible is cleared before Dispose so that the icon leaves the notification area.
            if (trayIcon != null)
            {
                trayIcon.Visible = false;
                trayIcon.Dispose();
                trayIcon = null;
            }

            // Settings is null only if startup failed before it was loaded; in that case the file
            // is left untouched.
            if (Settings != null)
                Settings.Save(SettingsPath);

            base.OnExit(e);
        }

        /// <summary>
        /// Shows the tray icon while Settings.AddTrayIcon is set and removes it otherwise.
        /// Clicking the icon brings the player back.
        /// </summary>
        public static void UpdateTrayIcon()
        {
            // The paired checks make repeated calls harmless: with AddTrayIcon unchanged, nothing
            // happens. Turning it on and then off creates one icon and then disposes it.
            if (Settings.AddTrayIcon && trayIcon == null)
            {
                trayIcon = new System.Windows.Forms.NotifyIcon
                {
                    Icon = Icon.ExtractAssociatedIcon(Assembly.GetEntryAssembly().Location),
                    Text = "Meridian",
                    Visible = true
                };
                trayIcon.Click += (s, e) => ShowPlayer();
            }
            else if (!Settings.AddTrayIcon && trayIcon != null)
            {
                trayIcon.Visible = false;
                trayIcon.Dispose();
                trayIcon = null;
            }
        }

        private static void ShowPlayer()
        {
            // In mini mode the mini view is the visible window; the main one stays hidden.
            var mainView = (MainView)Current.MainWindow;
            // When the mini view exists and is visible, that window is restored; otherwise the
            // main one is.
            Window window = mainView.MiniView != null && mainView.MiniView.IsVisible ? mainView.MiniView : mainView;
            window.Show();
            // Show does not restore a minimized window, so its state is reset to Normal before
            // Activate brings it forward.
            if (window.WindowState == WindowState.Minimized)
                window.WindowState = WindowState.Normal;
            window.Activate();
        }

        private void AppDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            ReportException(e.Exception);
            // Marking the exception handled keeps the application running after the report.
            e.Handled = true;
        }

        /// <summary>
        /// Logs the exception and, if the user agrees, sends it with MeridianApi.SendReport.
        /// </summary>
        private static void ReportException(Exception ex)
        {
            if (ex == null) return;
            logger.Error(ex);

            var answer = MessageBox.Show(Meridian.Properties.Resources.UnhandledException + Environment.NewLine + Environment.NewLine +
                Meridian.Properties.Resources.ErrorSendReport, Meridian.Properties.Resources.ErrorHeader,
                MessageBoxButton.YesNo, MessageBoxImage.Error);
            // Nothing is sent if the user declines, or if the failure came before MeridianApi was
            // created during startup.
            if (answer != MessageBoxResult.Yes || MeridianApi == null) return;

            // Produces text such as "OS: <os>; .NET: <clr>; Version: <assembly version>", which is
            // sent together with the full exception text.
            var sysInfo = "OS: " + Environment.OSVersion + "; .NET: " + Environment.Version + "; Version: " +
                          Assembly.GetExecutingAssembly().GetName().Version;
            MeridianApi.SendReport(sysInfo, ex.ToString());
        }
    }
}
