/*
 * WPF entry point that reads renderer and logging settings from configuration, allows only one
 * running instance through a named global mutex, and lets startup continue only when a marker file
 * exists or the first command-line argument matches a scrambled token built from the clock.
 * Failing checks shut the application down. After the checks pass, it logs the version and reports
 * unhandled dispatcher exceptions through an external statsend.exe process. IsVideoAccelerated
 * changes the renderer at runtime and also saves the choice to configuration.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using BaseLib;
using ConfigLib;
using ZalneTo;
using LoggerLib;
using UiToolset.Video;

namespace melrilor20xx
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Used in a Global\ mutex name, so instances in every session see the same mutex.
        /// </summary>
        private const string AppId = "2b0bb6ce-ed91-44ad-8776-1ec9903c6a45";
        private static Mutex _appLockMutex;
        /// <summary>
        /// createdNew is false when another process already created the named mutex. The static
        /// field keeps this process's handle open.
        /// </summary>
        private static bool IsAlreadyRunning()
        {
            _appLockMutex = new Mutex(true, $@"Global\{AppId}", out var createdNew);
            if (createdNew)
            {
                // Giving up ownership leaves the handle open, so later instances still find the
                // mutex and report that one is running.
                _appLockMutex.ReleaseMutex();
            }

            return !createdNew;
        }

        public static bool IsVideoAccelerated
        {
            get { return Renderer.IsVideoAccelerated; }
            set
            {
                Renderer.IsVideoAccelerated = value;
                // Flushing right away keeps the setting across restarts.
                ConfigCorewrap._CfgSet(@"IsVideoAccelerated", value ? @"yes" : @"no");
                ConfigCorewrap.Flush();
            }
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            // The check ignores case; any stored value other than "yes" turns acceleration off.
            Renderer.IsVideoAccelerated = ConfigCorewrap._CfgGet(@"IsVideoAccelerated", @"yes").ToLower() =="yes";
            VideoViewport.StretchMode = Stretch.Uniform;

            LoggerSettings.IsDebugLogEnabled = ConfigCorewrap._CfgGet(@"IsDebugLogEnabled", @"no").ToLower()=="yes";
            // The setting is in kilobytes, so the default 1024 becomes 1048576 bytes.
            LoggerSettings.RotateLogAfterSizeBytes = ConfigCorewrap._CfgGetInt(@"RotateLogsAfterKb", @"1024")*1024;
            LoggerSettings.MaxRotatedLogsCount = ConfigCorewrap._CfgGetInt(@"MaxLogRotations", @"3");
            try
            {
                // Keeps closing windows from ending the app until the checks below finish; it
                // becomes OnMainWindowClose afterward.
                Current.ShutdownMode = ShutdownMode.OnExplicitShutdown;
                if (IsAlreadyRunning())
                {
                    Current.Shutdown();
                    return;
                }

                string path = @"";
                if (e.Args.Length!=0)
                    path= e.Args[0];

                // If this file exists in the working directory, the launch-token check is skipped.
                if (!File.Exists(@".9n9w89hdqb2qwe98h1"))
                {
                    var m = false;
                    var b = DateTime.Now;
                    var en = new Enigma(Enigma.Alphabet, new[] { Enigma.Rotor2, Enigma.Rotor3, Enigma.Rotor1 }, Enigma.Reflector, false);
                    // Tries the current second and the nine seconds before it, so a token made
                    // shortly before launch still matches.
                    for (var i = 0; i<10; i++)
                    {
                        // Keeps only the digits of the local date and time text, so the result
                        // depends on culture formatting.
                        var ss = (b.ToShortDateString()+b.ToLongTimeString()).Where((char c) => (c>='0')&&(c<='9')).Aggregate("", (current, c) => current + c);
                        if (en.Scramble(ss, new int[3]) == path)
                        {
                            m = true;
                            break;
                        }
                        b = b - TimeSpan.FromSeconds(1);
                    }

                    if (!m)
                    {
                        MessageBox.Show(@"Это приложение не может быть запущено напрямую.");
                        Current.Shutdown(-1);
                    }
                }
                try
                {
                    Current.ShutdownMode = ShutdownMode.OnMainWindowClose;
                }
                catch { /*NOP*/}

                Current.DispatcherUnhandledException += CurrentOnDispatcherUnhandledException;
                LoggerCorewrap._Log(@"Application version {0} successfully started!", Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? @"UNKNOWN");
                base.OnStartup(e);
            }
            catch (Exception ex)
            {
                LoggerCorewrap._LogDebug(@"Startup exception: {0} {1}", ex.Message, ex.StackTrace);
                Current.Shutdown(-1);
            }
        }

        private void CurrentOnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs dispatcherUnhandledExceptionEventArgs)
        {
            // Quotes become apostrophes and trailing backslashes are removed so the message stays
            // one quoted argument. The exception is not marked handled.
            Task.Run(() =>  Process.Start(@"statsend.exe", "fault \""+dispatcherUnhandledExceptionEventArgs.Exception.Message?.Replace("\"", "'").TrimEnd('\\')+"\"")).Wait();
        }
    }
}
