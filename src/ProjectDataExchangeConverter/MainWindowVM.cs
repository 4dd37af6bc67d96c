/*
 * Holds the state behind the main window: it loads a chosen input file, picks a conversion view
 * model from the file's extension, and runs that view model's convert command on request. Open
 * records the path and last-write time in _path and _lastModified and clears the previous
 * conversion view model. It then builds ConvertFromPdeVM for .xml, or ConvertToPdeVM from a
 * DataSet read from .csv, .zip or Excel files. Convert compares the file's current write time with
 * the recorded one, offers a reload, then delegates to the current conversion view model. Update
 * availability flags, log and help launching, and an exit event complete the surface.
 */
namespace ProjectDataExchangeConverter
{
    using System;
    using System.Diagnostics;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Windows;
    using System.Windows.Input;
    using Lorvinor.EtsApps.AppFramework.Service;
    using Lorvinor.EtsApps.AppFramework.UI;
    using ProjectDataExchangeConverter.Properties;

    /// <summary>
    /// ViewModel for the main window.
    /// </summary>
    public class MainWindowVM : ViewModelBase
    {
        private readonly IServiceProvider _serviceProvider;

        /// <summary>
        /// Each command is created on the first read of its property and cached in its field, so
        /// every later read returns the same instance.
        /// </summary>
        private ICommand _openCommand;

        private ICommand _convertCommand;

        private ICommand _openLogFileCommand;

        private ICommand _openHelpFileCommand;

        private ICommand _exitCommand;

        private string _inputFile;

        private string _outputFile;

        private ConvertVM _convertViewModel;

        private UpdateInfo _updateInfo;

        private string _path;

        /// <summary>
        /// The write time captured by Open; Convert compares the file's current write time against
        /// it to detect edits made since opening.
        /// </summary>
        private DateTime _lastModified;

        /// <summary>
        /// Initializes a new instance of the <see cref="MainWindowVM"/> class.
        /// </summary>
        /// <param name="serviceProvider">The global application service provider.</param>
        public MainWindowVM(IServiceProvider serviceProvider)
        {
            _serviceProvider = serviceProvider;
        }

        /// <summary>
        /// Event raised when the VM needs to close.
        /// </summary>
        public event EventHandler RequestExit;

        /// <summary>
        /// Gets or sets the information about the available udpate.
        /// </summary>
        public UpdateInfo UpdateInfo
        {
            get => _updateInfo;
            set
            {
                // The three availability flags are computed from _updateInfo, so they are
                // re-announced only when SetField reports that the value changed.
                if (this.SetField(ref _updateInfo, value, () => UpdateInfo))
                {
                    OnPropertyChanged(() => IsUpdateAvailable);
                    OnPropertyChanged(() => IsUpdateReleaseNotesAvailable);
                    OnPropertyChanged(() => IsUpdateDownloadAvailable);
                }
            }
        }

        /// <summary>
        /// Gets a value indicating whether an update is available.
        /// </summary>
        public bool IsUpdateAvailable => _updateInfo != null;

        /// <summary>
        /// Gets a value indicating whether having release notes url is available.
        /// </summary>
        public bool IsUpdateReleaseNotesAvailable => _updateInfo != null && !string.IsNullOrEmpty(_updateInfo.ReleaseNotesUrl);

        /// <summary>
        /// Gets a value indicating whether having a url to download the installer is available.
        /// </summary>
        public bool IsUpdateDownloadAvailable => _updateInfo != null && !string.IsNullOrEmpty(_updateInfo.Url);

        /// <summary>
        /// Gets the open command.
        /// </summary>
        public ICommand OpenCommand => _openCommand ?? (_openCommand = new RelayCommand<string>(Open));

        /// <summary>
        /// Gets the convert command.
        /// </summary>
        public ICommand ConvertCommand => _convertCommand ?? (_convertCommand = new RelayCommand(Convert, CanConvert));

        /// <summary>
        /// Gets the command to open the log file.
        /// </summary>
        public ICommand OpenLogFileCommand => _openLogFileCommand ?? (_openLogFileCommand = new RelayCommand(OpenLogFile));

        /// <summary>
        /// Gets the command to open the help file.
        /// </summary>
        public ICommand OpenHelpFileCommand => _openHelpFileCommand ?? (_openHelpFileCommand = new RelayCommand(OpenHelpFile));

        /// <summary>
        /// Gets the exit command.
        /// </summary>
        public ICommand ExitCommand => _exitCommand ?? (_exitCommand = new RelayCommand(OnRequestExit));

        /// <summary>
        /// Gets or sets the name of the input file.
        /// </summary>
        public string InputFile
        {
            get => _inputFile;

            set => this.SetField(ref _inputFile, value, () => InputFile);
        }

        /// <summary>
        /// Gets or sets the name of the output file.
        /// </summary>
        public string OutputFile
        {
            get => _outputFile;

            set => this.SetField(ref _outputFile, value, () => OutputFile);
        }

        /// <summary>
        /// Gets or sets the ViewModel for the conversion.
        /// </summary>
        public ConvertVM ConvertViewModel
        {
            get => _convertViewModel;

            set
            {
                // The old value is captured before assignment so it can be disposed once replaced.
                // It is disposed only when SetField reports a change and it implements
                // IDisposable, so re-setting the same instance keeps it alive, while setting null,
                // as Open does, disposes it.
                var disposable = _convertViewModel as IDisposable;
                if (this.SetField(ref _convertViewModel, value, () => ConvertViewModel) && disposable != null)
                {
                    disposable.Dispose();
                }
            }
        }

        /// <summary>
        /// Gets info text of the application.
        /// </summary>
        public string InfoText => "v" + typeof(MainWindowVM).Assembly.GetName().Version;

        /// <summary>
        /// Handles the RequestExit event.
        /// </summary>
        private void OnRequestExit()
        {
            RequestExit?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Opens the log file in Notepad.
        /// </summary>
        protected void OpenLogFile()
        {
            // The log sits under the user's local application data folder; if the file does not
            // exist, nothing happens.
            string logFile = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                @"ExampleVendor\EtsApps\Log\ProjectDataExchangeConverter.log");
            if (File.Exists(logFile))
            {
                Process.Start("notepad", logFile);
            }
        }

        internal void OpenHelpFile()
        {
            var culture = CultureInfo.CurrentUICulture.ToString();
            // For a UI culture such as de-DE, the first candidate is the de-DE subfolder next to
            // the entry assembly.
            var helpFile = Path.Combine(
                Path.GetDirectoryName(Assembly.GetEntryAssembly()?.Location) ?? string.Empty,
                culture,
                "ProjectDataExchangeConverter.chm");
            if (!File.Exists(helpFile))
            {
                // The en-US copy is used without an existence check; any failure to start it
                // surfaces through the catch below.
                helpFile = Path.Combine(
                    Path.GetDirectoryName(Assembly.GetEntryAssembly()?.Location) ?? string.Empty,
                    "en-US",
                    "ProjectDataExchangeConverter.chm");
            }

            try
            {
                Process.Start(helpFile);
            }
            catch (Exception ex)
            {
                // Launch errors are rethrown as InvalidOperationException, with the original
                // message appended and the original kept as the inner exception.
                throw new InvalidOperationException("Unable to show the help file. " + ex.Message, ex);
            }
        }

        private void Open(string path)
        {
            if (path == null)
            {
                // A null path, meaning the command ran without a parameter, brings up an open-file
                // dialog; a null result ends the call before any state changes.
                path = ((IDialogService)_serviceProvider.GetService(typeof(IDialogService))).ShowOpenFileDialog(
                    Resources.OpenFileFilter,
                    ".xml");
                if (path == null)
                {
                    return;
                }
            }

            // Path and write time are recorded before loading, so they hold the moment of opening
            // even if the load below throws.
            _lastModified = new FileInfo(path).LastWriteTime;
            _path = path;
            // Clearing first disposes the previous conversion view model and ensures that a failed
            // or unsupported load leaves none, which disables Convert through CanConvert.
            ConvertViewModel = null;
            Mouse.OverrideCursor = Cursors.Wait;
            try
            {
                var extension = Path.GetExtension(path);
                // Extensions are compared case-insensitively, so both .XML and .xml take the PDE
                // path.
                if (extension.Equals(".xml", StringComparison.OrdinalIgnoreCase))
                {
                    PdeXmlDocument document = PdeXmlDocument.Load(path);
                    ConvertViewModel = new ConvertFromPdeVM(document, path, _serviceProvider);
                }
                else
                {
                    // For any other extension the dataset stays null, so no conversion view model
                    // is built, but InputFile is still updated below.
                    var dataset = default(System.Data.DataSet);
                    if (extension.Equals(".csv", StringComparison.OrdinalIgnoreCase))
                    {
                        using (var stream = new StreamReader(path))
                        {
                            // The first CSV row is read as column headers.
                            var settings = new CsvFileSettings
                            {
                                WithHeaders = true
                            };
                            dataset = CsvFile.Parse(stream, settings);
                        }
                    }
                    else if (extension.Equals(".zip", StringComparison.OrdinalIgnoreCase))
                    {
                        using (var zip = Ionic.Zip.ZipFile.Read(path))
                        {
                            // Only entries ending in .csv become tables; a zip with none still
                            // yields an empty, non-null DataSet that is passed on.
                            dataset = new System.Data.DataSet();
                            foreach (var entry in zip.Entries.Where(a => a.FileName.EndsWith(".csv", StringComparison.OrdinalIgnoreCase)))
                            {
                                // The table is named by the entry name less ".csv", so
                                // "rooms.v2.csv" becomes "rooms.v2".
                                var fileName = entry.FileName.Substring(0, entry.FileName.Length - ".csv".Length);
                                using (var fileStream = entry.OpenReader())
                                using (var stream = new StreamReader(fileStream))
                                {
                                    var settings = new CsvFileSettings
                                    {
                                        WithHeaders = true
                                    };
                                    var table = CsvFile.Parse(stream, settings, fileName);
                                    dataset.Tables.Add(table);
                                }
                            }
                        }
                    }
                    else if (extension.Equals(".xlsx", StringComparison.OrdinalIgnoreCase) || extension.Equals(".xlsm", StringComparison.OrdinalIgnoreCase))
                    {
                        // Excel workbooks (.xlsx or .xlsm) are read into a DataSet, with
                        // ConvertFromPdeVM.ProcessSheet passed to the reader.
                        dataset = ExcelFile.ReadAsDataSet(path, ConvertFromPdeVM.ProcessSheet);
                    }

                    if (dataset != null)
                    {
                        ConvertViewModel = new ConvertToPdeVM(dataset, path, _serviceProvider);
                    }
                }
            }
            finally
            {
                // The wait cursor is reset even when loading throws; the exception then
                // propagates, and InputFile keeps its old value.
                Mouse.OverrideCursor = null;
            }

            // Only the file name is stored for display, not the full path.
            InputFile = Path.GetFileName(path);
        }

        private void Convert()
        {
            var dialogService = (IDialogService)_serviceProvider.GetService(typeof(IDialogService));
            // A reload is offered only when the opened file still exists and its write time is
            // later than the one recorded by Open; the dialog's default answer is No.
            if (!string.IsNullOrEmpty(_path) && File.Exists(_path) && new FileInfo(_path).LastWriteTime > _lastModified)
            {
                if (dialogService.ShowMessageBox(
                        Resources.MessageBox_FileUpdated_Reload,
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Question,
                        MessageBoxResult.No) == MessageBoxResult.Yes)
                {
                    // Reopening replaces the conversion view model and refreshes _lastModified, so
                    // the conversion below runs on the reloaded data.
                    Open(_path);
                }
            }

            // Runs whichever conversion view model is current; if the reload left none, nothing
            // happens.
            _convertViewModel?.ConvertCommand.Execute(null);
        }

        private bool CanConvert()
        {
            // Convert is enabled only when a conversion view model exists and its own convert
            // command can execute.
            return _convertViewModel != null && _convertViewModel.ConvertCommand.CanExecute(null);
        }
    }
}
