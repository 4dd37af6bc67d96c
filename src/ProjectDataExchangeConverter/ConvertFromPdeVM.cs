/*
 * Exports the document to a CSV file, a zipped set of CSV files or an Excel workbook, and can then
 * watch that output and read it back into an XML file each time it changes. The constructor takes
 * its starting options from user settings, and the property setters write changes back to those
 * settings, which Convert saves. Convert writes the output, sets _converted and starts the watcher
 * when ConvertBackAfterChange is on. Watcher events restart a one-second timer on the UI
 * dispatcher, and when it fires ConvertBack parses the output in the current format and saves the
 * result to BackConvertedFile. The time or the error message is shown in ConvertBackResult, and
 * Dispose stops the watching.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Ionic.Zip;
using Lorvinor.EtsApps.AppFramework.Service;
using Lorvinor.EtsApps.AppFramework.UI;

namespace ProjectDataExchangeConverter
{
	public class ConvertFromPdeVM : ConvertVM, IDisposable
	{
		private readonly IServiceProvider _serviceProvider;
		private OutputFormat _outputFormat;
		private string _outputFile;
		private readonly PdeXmlDocument _document;
		private readonly string _path;
		private string _template;
		private bool _openAfterConversion;
		private bool _addComments;
		private bool _convertBackAfterChange;
		private string _backConvertedFile;
		private ICommand _browseOutputFileCommand;
		private ICommand _browseBackConvertedFileCommand;
		private ICommand _convertBackCommand;

		/// <summary>
		/// Templates are looked up in a ConversionTemplates folder beside the running assembly;
		/// when the assembly location has no directory part, the bare folder name is used.
		/// </summary>
		private readonly string _templateDir = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? string.Empty, "ConversionTemplates");
		private bool _converted;
		/// <summary>
		/// Captured at construction so that timers created from watcher callbacks, which arrive on
		/// other threads, tick on the thread that built this view model.
		/// </summary>
		private readonly Dispatcher _dispatcher;
		private DispatcherTimer _dispatcherTimer;
		private FileSystemWatcher _fileSystemWatcher;
		private string _convertBackResult;

		internal ConvertFromPdeVM(PdeXmlDocument document, string path, IServiceProvider serviceProvider)
		{
			_document = document;
			_path = path;
			_serviceProvider = serviceProvider;
			_dispatcher = Dispatcher.CurrentDispatcher;

			_outputFormat = OutputFormat.Excel;
			// When the stored format name does not parse, TryParse has already overwritten the
			// field, so Excel is assigned again.
			if (Properties.Settings.Default.LastOutputFormat != null && !Enum.TryParse(Properties.Settings.Default.LastOutputFormat, out _outputFormat))
			{
				_outputFormat = OutputFormat.Excel;
			}

			// The output path defaults to the input path with the format's extension, e.g.
			// C:\p\a.xml with Excel gives C:\p\a.xlsx.
			_outputFile = Path.ChangeExtension(path, GetExtension(_outputFormat));
			_openAfterConversion = Properties.Settings.Default.OpenAfterConversion;
			_addComments = Properties.Settings.Default.AddComments;

			_convertBackAfterChange = Properties.Settings.Default.ConvertBackAfterChange;
			// Beside the input, the resource suffix goes between the file name and its extension,
			// so a.xml becomes "a" + suffix + ".xml".
			_backConvertedFile = Path.Combine(Path.GetDirectoryName(path) ?? string.Empty, Path.GetFileNameWithoutExtension(path) + Properties.Resources.BackConvertedFileSuffix + Path.GetExtension(path));
		}

		#region Properties

		public string OutputFile
		{
			get => _outputFile;
			set => SetField(ref _outputFile, value, () => OutputFile);
		}

		public ICommand BrowseOutputFileCommand => _browseOutputFileCommand ?? (_browseOutputFileCommand = new RelayCommand(BrowseOutputFile));

		private void BrowseOutputFile()
		{
			var dlg = (IDialogService)_serviceProvider.GetService(typeof(IDialogService));
			var extension = GetExtension(_outputFormat);

			var fileName = dlg.ShowSaveFileDialog("*" + extension + "|*" + extension, OutputFile);
			if (fileName != null)
			{
				OutputFile = fileName;
			}
		}

		public OutputFormat OutputFormat
		{
			get => _outputFormat;
			set
			{
				// Only on a real change does the output file take the new format's extension, get
				// stored in settings, and re-announce the dependent properties so the view
				// refreshes its options and template list.
				if (SetField(ref _outputFormat, value, () => OutputFormat))
				{
					OutputFile = Path.ChangeExtension(OutputFile, GetExtension(_outputFormat));

					Properties.Settings.Default.LastOutputFormat = value.ToString();

					OnPropertyChanged(() => SupportsTemplates);
					OnPropertyChanged(() => SupportsConvertBackAfterChange);
					OnPropertyChanged(() => Templates);
				}
			}
		}

		public bool SupportsTemplates => OutputFormat == OutputFormat.Excel || OutputFormat == OutputFormat.ExcelWithMacros;

		public bool SupportsConvertBackAfterChange => OutputFormat == OutputFormat.Excel || OutputFormat == OutputFormat.ExcelWithMacros;

		/// <summary>
		/// Returns bare file names from the template folder that match the current format's
		/// extension, and re-reads the folder on each access.
		/// </summary>
		public IEnumerable<string> Templates => Directory.GetFiles(_templateDir, "*" + GetExtension(_outputFormat)).Select(Path.GetFileName);

		public string Template
		{
			get
			{
				// Chosen lazily on first read: a template whose name matches the stored setting,
				// ignoring case, wins, otherwise the first file found. It stays null, after a
				// message naming the searched pattern and folder, when none exist.
				if (_template == null)
				{
					var templates = Templates;
					if (!templates.Any())
					{
						((IDialogService)_serviceProvider.GetService(typeof(IDialogService)))?.ShowMessageBox(string.Format(Properties.Resources.Error_TemplateFileNotFound, OutputFormat, "*" + GetExtension(_outputFormat), _templateDir), MessageBoxButton.OK, MessageBoxImage.Hand, MessageBoxResult.None);
					}
					if (Properties.Settings.Default.Template != null)
					{
						_template = templates.FirstOrDefault(a => a.Equals(Properties.Settings.Default.Template, StringComparison.OrdinalIgnoreCase));
					}

					if (_template == null)
					{
						_template = templates.FirstOrDefault();
					}
				}

				return _template;
			}
			set
			{
				if (SetField(ref _template, value, () => Template))
				{
					Properties.Settings.Default.Template = value;
				}
			}
		}

		public bool OpenAfterConversion
		{
			get => _openAfterConversion;
			set
			{
				if (SetField(ref _openAfterConversion, value, () => OpenAfterConversion))
				{
					Properties.Settings.Default.OpenAfterConversion = value;
				}
			}
		}

		public bool AddComments
		{
			get => _addComments;
			set
			{
				if (SetField(ref _addComments, value, () => AddComments))
				{
					Properties.Settings.Default.AddComments = value;
				}
			}
		}

		public bool ConvertBackAfterChange
		{
			get => _convertBackAfterChange;
			set
			{
				// Turning this on starts watching only once a conversion has produced the file;
				// turning it off stops watching at once.
				if (SetField(ref _convertBackAfterChange, value, () => ConvertBackAfterChange))
				{
					Properties.Settings.Default.ConvertBackAfterChange = value;

					if (value)
					{
						if (_converted)
						{
							StartObserveOutputFile();
						}
					}
					else
					{
						StopObserveOutputFile();
					}
				}
			}
		}

		public string BackConvertedFile
		{
			get => _backConvertedFile;
			set => SetField(ref _backConvertedFile, value, () => BackConvertedFile);
		}

		public ICommand BrowseBackConvertedFileCommand => _browseBackConvertedFileCommand ?? (_browseBackConvertedFileCommand = new RelayCommand(BrowseBackConvertedFile));

		private void BrowseBackConvertedFile()
		{
			var dlg = (IDialogService)_serviceProvider.GetService(typeof(IDialogService));

			var fileName = dlg.ShowSaveFileDialog("*.xml|*xml", BackConvertedFile);
			if (fileName != null)
			{
				BackConvertedFile = fileName;
			}
		}

		#endregion Properties

		#region Convert

		/// <summary>
		/// Keeps the convert command disabled until there is a document and a non-empty output
		/// path.
		/// </summary>
		protected override bool CanConvert() => _document != null && !string.IsNullOrEmpty(_outputFile);

		protected override void Convert()
		{
			Mouse.OverrideCursor = Cursors.Wait;

			// Any earlier watch is dropped and _converted cleared first, so an export that throws
			// or returns early leaves nothing watching a stale file.
			StopObserveOutputFile();
			_converted = false;

			try
			{
				// Saved before exporting, so the chosen options persist even if the export throws.
				Properties.Settings.Default.Save();
				var data = _document.TransformToDataSet();

				switch (OutputFormat)
				{
					case OutputFormat.CsvArchive:
						// The old archive is deleted so the new one holds only the tables written
						// now.
						if (File.Exists(OutputFile))
						{
							File.Delete(OutputFile);
						}
						using (var zip = new ZipFile(OutputFile, Encoding.UTF8))
						{
							foreach (var table in data.Tables.Cast<DataTable>())
							{
								var settings = new CsvFileSettings { WithHeaders = true };
								// One entry per table, named after it (table Devices gives
								// Devices.csv), with a header row and the writer's default tab
								// separator.
								zip.AddEntry(table.TableName + ".csv", CsvFile.WriteToString(table, settings), Encoding.UTF8);
							}
							zip.Save();
						}
						break;

					case OutputFormat.CsvFile:
						using (var sw = new StreamWriter(OutputFile, false, Encoding.UTF8))
						{
							var settings = new CsvFileSettings { WithHeaders = true };
							// With several tables, each is preceded by a "--- Name ---" line, the
							// marker that CsvFile.Parse uses to split the sections again on
							// reading back.
							var writeTableNames = data.Tables.Count > 1;
							foreach (var table in data.Tables.Cast<DataTable>())
							{
								if (writeTableNames)
								{
									sw.WriteLine("--- {0} ---", table.TableName);
								}
								CsvFile.WriteToStream(sw, table, settings);
							}

						}

						break;

					case OutputFormat.Excel:
					case OutputFormat.ExcelWithMacros:
						// With no template found, the Template getter has shown why; nothing is
						// written and the conversion does not count as done.
						if (Template != null)
						{
							// ProcessSheet is passed to filter which sheets are written, and
							// AddComments is forwarded to the workbook writer.
							ExcelFile.CreateFromDataSet(data, OutputFile, Path.Combine(_templateDir, Template), ProcessSheet, AddComments);
						}
						else
						{
							return;
						}

						break;

					default:
						throw new ArgumentOutOfRangeException();
				}


				// Reached only after a file was written; the ConvertBackAfterChange setter checks
				// this flag before it starts watching.
				_converted = true;
				if (ConvertBackAfterChange)
				{
					StartObserveOutputFile();
				}
			}
			finally
			{
				Mouse.OverrideCursor = null;
			}

			// Runs outside the try block, so it is reached only when the output was written.
			if (OpenAfterConversion)
			{
				// Passing a file path opens it in the program associated with its extension.
				Process.Start(OutputFile);
			}
		}

		/// <summary>
		/// Skips sheets whose name starts with a lowercase letter or an underscore, e.g. "Devices"
		/// is processed but "notes" and "_help" are not. Export and read-back use the same filter.
		/// </summary>
		internal static bool ProcessSheet(string sheetName) => !char.IsLower(sheetName[0]) && sheetName[0] != '_';

		/// <summary>
		/// Supplies the extension used for the default output path, the save-dialog filter, the
		/// template search and the watcher filter; an unknown format throws.
		/// </summary>
		private static string GetExtension(OutputFormat fmt)
		{
			switch (fmt)
			{
				case OutputFormat.CsvFile: return ".csv";
				case OutputFormat.CsvArchive: return ".zip";
				case OutputFormat.Excel: return ".xlsx";
				case OutputFormat.ExcelWithMacros: return ".xlsm";
				default: throw new ArgumentOutOfRangeException(nameof(fmt), fmt, null);
			}
		}

		#endregion Convert

		#region ConvertBack

		/// <summary>
		/// Detaches the handlers before disposing the watcher, stops any pending timer and clears
		/// the status text. Parts that are absent are skipped, so this can be called when nothing
		/// is being watched.
		/// </summary>
		private void StopObserveOutputFile()
		{
			if (_fileSystemWatcher != null)
			{
				_fileSystemWatcher.EnableRaisingEvents = false;
				_fileSystemWatcher.Changed -= FileSystemWatcherOnChanged;
				_fileSystemWatcher.Renamed -= FileSystemWatcherOnRenamed;
				_fileSystemWatcher.Dispose();
				_fileSystemWatcher = null;
			}

			if (_dispatcherTimer != null)
			{
				_dispatcherTimer.Stop();
				_dispatcherTimer = null;
			}

			ConvertBackResult = "";
		}

		private void StartObserveOutputFile()
		{
			// Stops any earlier watcher first, so at most one exists.
			StopObserveOutputFile();

			// Watches the output folder for files with the output's extension, while the handlers
			// narrow this to the exact output path. Both write and name changes are reported, so
			// direct writes and replace-by-rename saves both trigger.
			_fileSystemWatcher = new FileSystemWatcher
			{
				Path = Path.GetDirectoryName(OutputFile),
				Filter = "*" + Path.GetExtension(OutputFile),
				NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite
			};

			_fileSystemWatcher.Changed += FileSystemWatcherOnChanged;
			_fileSystemWatcher.Renamed += FileSystemWatcherOnRenamed;
			_fileSystemWatcher.EnableRaisingEvents = true;
		}


		/// <summary>
		/// Each matching event replaces the timer, so a burst of writes from one save leads to a
		/// single ConvertBack, run at idle priority one second after the last event.
		/// </summary>
		private void FileSystemWatcherOnChanged(object sender, FileSystemEventArgs args)
		{
			if (args.FullPath.Equals(OutputFile, StringComparison.OrdinalIgnoreCase) && (args.ChangeType & WatcherChangeTypes.Changed) != 0)
			{
				if (_dispatcherTimer != null)
				{
					_dispatcherTimer.Stop();
					_dispatcherTimer = null;
				}

				_dispatcherTimer = new DispatcherTimer(TimeSpan.FromSeconds(1), DispatcherPriority.SystemIdle, (s, e) =>
				{
					ConvertBack();
				}, _dispatcher);

				_dispatcherTimer.Start();
			}
		}

		/// <summary>
		/// Uses the same one-second delay for a file renamed onto the output path.
		/// </summary>
		private void FileSystemWatcherOnRenamed(object sender, RenamedEventArgs args)
		{
			if (args.FullPath.Equals(OutputFile, StringComparison.OrdinalIgnoreCase) && (args.ChangeType & WatcherChangeTypes.Renamed) != 0)
			{
				if (_dispatcherTimer != null)
				{
					_dispatcherTimer.Stop();
					_dispatcherTimer = null;
				}
				_dispatcherTimer = new DispatcherTimer(TimeSpan.FromSeconds(1), DispatcherPriority.SystemIdle, (s, e) =>
				{
					ConvertBack();
				}, _dispatcher);

				_dispatcherTimer.Start();
			}
		}

		/// <summary>
		/// Lets the user run the read-back manually, without waiting for a change.
		/// </summary>
		public ICommand ConvertBackCommand => _convertBackCommand ?? (_convertBackCommand = new RelayCommand(ConvertBack));

		private void ConvertBack()
		{
			// Converting back (e.g. reading in Excel files or such takes a while)
			if (_dispatcherTimer != null)
			{
				// A DispatcherTimer repeats, so stopping it here makes a timer-triggered read-back
				// run once rather than every second.
				_dispatcherTimer.Stop();
				_dispatcherTimer = null;
			}

			Mouse.OverrideCursor = Cursors.Wait;
			ConvertBackResult = "";
			try
			{
				DataSet data = null;

				// Reads the output back in the currently selected format. A CSV file is split at
				// its "--- Name ---" sections, an archive gives one table per .csv entry, and a
				// workbook is read sheet by sheet with the same ProcessSheet filter.
				switch (OutputFormat)
				{
					case OutputFormat.CsvFile:
						using (var sr = new StreamReader(OutputFile))
						{
							var settings = new CsvFileSettings { WithHeaders = true };
							data = CsvFile.Parse(sr, settings);
						}
						break;

					case OutputFormat.CsvArchive:
						using (var zipFile = ZipFile.Read(OutputFile))
						{
							data = new DataSet();
							foreach (var entry in zipFile.Entries.Where(a => a.FileName.EndsWith(".csv", StringComparison.OrdinalIgnoreCase)))
							{
								// The table name is the entry name up to its first dot, e.g.
								// Devices.csv gives Devices and a.b.csv gives a.
								var tableName = entry.FileName.Split('.')[0];
								using (var zipStream = entry.OpenReader())
								{
									using (var sr = new StreamReader(zipStream))
									{
										var settings = new CsvFileSettings { WithHeaders = true };
										var table = CsvFile.Parse(sr, settings, tableName);

										data.Tables.Add(table);
									}
								}
							}
						}

						break;

					case OutputFormat.Excel:
					case OutputFormat.ExcelWithMacros:
						data = ExcelFile.ReadAsDataSet(OutputFile, ProcessSheet);
						break;
				}

				if (data != null)
				{
					var project = PdeXmlDocument.TransformFromDataSet(data);
					// A project with nothing importable is reported as an error instead of being
					// written.
					if (!project.AnyImportableAttributes)
					{
						throw new Exception(Properties.Resources.ValidationError_EmptyProject);
					}

					var doc = new PdeXmlDocument(project);
					doc.Save(BackConvertedFile);
				}

				// Success shows the current time in the user's culture. Any exception shows its
				// message instead, so failures appear in the view while watching continues.
				ConvertBackResult = DateTime.Now.ToString(System.Globalization.CultureInfo.CurrentCulture);
			}
			catch (Exception e)
			{
				ConvertBackResult = e.Message;
			}
			finally
			{
				Mouse.OverrideCursor = null;
			}
		}

		public string ConvertBackResult
		{
			get => _convertBackResult;
			set => SetField(ref _convertBackResult, value, () => ConvertBackResult);
		}

		#endregion ConvertBack

		/// <summary>
		/// Stops watching so no further file events or timer ticks call into this view model.
		/// </summary>
		public void Dispose()
		{
			StopObserveOutputFile();
		}
	}
}
