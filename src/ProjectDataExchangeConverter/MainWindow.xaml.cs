/*
 * Builds the main window, registers a dialog service for it in the global service provider, binds
 * a new MainWindowVM and starts a background update lookup whose result is handed to that view
 * model. The hyperlink and F1 handlers read the bound view model and launch the update URLs or the
 * help file.
 */
namespace ProjectDataExchangeConverter
{
    using System.Diagnostics;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Windows.Input;
    using Lorvinor.EtsApps.AppFramework.Service;
    using ProjectDataExchangeConverter.Properties;

    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow
    {
        public MainWindow()
        {
            InitializeComponent();
            // Registered before the view model is created, so the view model's file dialogs and
            // message boxes can be resolved from the global provider.
            ServiceProvider.RegisterGlobalService<IDialogService>(new DialogService(this, Title));
            var vm = new MainWindowVM(ServiceProvider.Global);
            vm.RequestExit += (s, e) => Application.Current.Shutdown();
            DataContext = vm;
            // The lookup runs off the UI thread. The continuation runs only after successful
            // completion and is scheduled on the constructor's UI context, so setting UpdateInfo
            // and raising its change notifications happen on the UI thread.
            Task.Factory.StartNew(() => CheckForUpdates.LookForUpdates()).ContinueWith(
                t =>
                {
                    if (t.IsCompleted && t.Result != null)
                    {
                        vm.UpdateInfo = t.Result;
                    }
                },
                default,
                TaskContinuationOptions.OnlyOnRanToCompletion,
                TaskScheduler.FromCurrentSynchronizationContext());
        }

        private void ReleaseNotesHyperlinkClicked(object sender, RoutedEventArgs e)
        {
            if (DataContext is MainWindowVM vm && vm.UpdateInfo != null &&
                !string.IsNullOrEmpty(vm.UpdateInfo.ReleaseNotesUrl))
            {
                Process.Start(vm.UpdateInfo.ReleaseNotesUrl);
            }
        }

        private void DownloadHyperlinkClicked(object sender, RoutedEventArgs e)
        {
            if (DataContext is MainWindowVM vm && vm.UpdateInfo != null && !string.IsNullOrEmpty(vm.UpdateInfo.Url))
            {
                Process.Start(vm.UpdateInfo.Url);
            }
        }

        private void MainWindow_OnKeyDown(object sender, KeyEventArgs e)
        {
            if (DataContext is MainWindowVM vm && e.Key == Key.F1)
            {
                vm.OpenHelpFile();
            }
        }
    }
}
