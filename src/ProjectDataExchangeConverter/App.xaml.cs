/*
 * Handles WPF application startup: it fills in LOCALAPPDATA when the environment lacks it,
 * configures log4net, reads command-line options and applies the UI culture to WPF. A /lang or
 * -lang option sets the UI culture. The first argument that is not an option is opened through the
 * main window's OpenCommand once the window exists. Unhandled dispatcher exceptions are logged and
 * shown instead of ending the process.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Windows;
using System.Windows.Markup;
using log4net;
using log4net.Config;

namespace ProjectDataExchangeConverter
{
    public partial class App
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(App));

        protected override void OnStartup(StartupEventArgs e)
        {
            // Set before XmlConfigurator runs, so the variable exists while logging is configured.
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("LOCALAPPDATA")))
            {
                Environment.SetEnvironmentVariable("LOCALAPPDATA", Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));
            }

            XmlConfigurator.Configure();

            List<string> args = new List<string>();
            foreach (string arg in e.Args)
            {
                if (arg[0] == '-' || arg[0] == '/')
                {
                    int pos = arg.IndexOfAny(new char[] { '=', ':' });
                    // The option name runs from after the prefix to the first '=' or ':'. Example:
                    // "/lang:de-DE" gives option lang and value de-DE, while "-lang" alone gives a
                    // null value and changes nothing.
                    string option = pos >= 1 ? arg.Substring(1, pos - 1) : arg.Substring(1);
                    string value = pos >= 1 ? arg.Substring(pos + 1) : null;

                    // Names compare case-insensitively; unknown options are dropped without
                    // notice.
                    switch (option.ToLowerInvariant())
                    {
                        case "lang":
                            if (value != null)
                            {
                                try
                                {
                                    // An invalid culture name throws here and is ignored, keeping
                                    // the current culture.
                                    Thread.CurrentThread.CurrentUICulture = new CultureInfo(value);
                                }
                                catch (Exception)
                                {
                                }
                            }

                            break;
                    }
                }
                else
                {
                    args.Add(arg);
                }
            }

            // This seems to be required for WPF to pick up the UICulture language passed through command line...
            try
            {
                // Runs before base.OnStartup, so the StartupUri window already gets the culture
                // chosen above as its default Language.
                FrameworkElement.LanguageProperty.OverrideMetadata(
                      typeof(FrameworkElement),
                      new FrameworkPropertyMetadata(XmlLanguage.GetLanguage(CultureInfo.CurrentUICulture.IetfLanguageTag)));
            }
            catch
            {
                // Optional...
            }

            DispatcherUnhandledException += OnDispatcherUnhandledException;
            // Only the first positional argument is opened; the cast requires the main window's
            // DataContext to be a MainWindowVM.
            if (args.Count > 0)
            {
                // The StartupUri window is made after OnStartup, so the file is opened once it stands.
                Dispatcher.BeginInvoke(new Action(() => ((MainWindowVM)MainWindow.DataContext).OpenCommand.Execute(args[0])));
            }

            base.OnStartup(e);
        }

        void OnDispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs args)
        {
            Log.Error(args.Exception);
            MessageBox.Show(args.Exception.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
            // Marking the exception handled keeps the application running after the message box.
            args.Handled = true;
        }
    }
}
