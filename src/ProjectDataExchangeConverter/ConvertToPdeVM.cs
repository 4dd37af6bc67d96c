/*
 * Writes a data set read from a table file into an XML project file. The constructor proposes the
 * input path with an .xml extension and takes the overwrite-warning option from settings. Convert
 * saves settings, transforms the data into a project, rejects one with nothing importable by
 * throwing, asks before overwriting when enabled, then saves.
 */
using System;
using System.Data;
using System.IO;
using System.Windows;
using System.Windows.Input;
using Lorvinor.EtsApps.AppFramework.Service;
using Lorvinor.EtsApps.AppFramework.UI;

namespace ProjectDataExchangeConverter
{
	public class ConvertToPdeVM : ConvertVM
	{
		private string _outputFile;
		private readonly DataSet _data;
		private readonly string _path;
		private readonly IServiceProvider _serviceProvider;
		private ICommand _browseOutputFileCommand;
		private bool _warnBeforeOverwrite;

		public ConvertToPdeVM(DataSet data, string path, IServiceProvider serviceProvider)
		{
			_data = data;
			_path = path;
			_serviceProvider = serviceProvider;

			_outputFile = Path.ChangeExtension(path, ".xml");
			_warnBeforeOverwrite = Properties.Settings.Default.WarnBeforeOverwrite;
		}

		public string OutputFile
		{
			get => _outputFile;
			set => SetField(ref _outputFile, value, () => OutputFile);
		}

		public ICommand BrowseOutputFileCommand => _browseOutputFileCommand ?? (_browseOutputFileCommand = new RelayCommand(BrowseOutputFile));

		private void BrowseOutputFile()
		{
			var dlg = (IDialogService)_serviceProvider.GetService(typeof(IDialogService));

			var fileName = dlg.ShowSaveFileDialog("*.xml|*.xml", OutputFile);
			if (fileName != null)
			{
				OutputFile = fileName;
			}
		}

		/// <summary>
		/// Keeps the convert command disabled until there is data and a non-empty output path.
		/// </summary>
		protected override bool CanConvert() => _data != null && !string.IsNullOrEmpty(_outputFile);

		protected override void Convert()
		{
			Mouse.OverrideCursor = Cursors.Wait;
			try
			{
				Properties.Settings.Default.Save();

				// Transforming before the overwrite question means an empty project fails before
				// the user is asked anything.
				var project = PdeXmlDocument.TransformFromDataSet(_data);
				if (!project.AnyImportableAttributes)
				{
					throw new Exception(Properties.Resources.ValidationError_EmptyProject);
				}

				var doc = new PdeXmlDocument(project);

				// Asks only when the file exists and the warning is on; the default answer is No,
				// and No returns without writing. With the warning off, an existing file is
				// overwritten without asking.
				if (File.Exists(OutputFile) && (WarnBeforeOverwrite && ((IDialogService)_serviceProvider.GetService(typeof(IDialogService))).ShowMessageBox(Properties.Resources.MessageBox_OutputFileExists_Overwrite, MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.No))
				{
					return;
				}

				doc.Save(OutputFile);
			}
			finally
			{
				Mouse.OverrideCursor = null;
			}
		}

		public bool WarnBeforeOverwrite
		{
			get => _warnBeforeOverwrite;
			set
			{
				if (SetField(ref _warnBeforeOverwrite, value, () => WarnBeforeOverwrite))
				{
					Properties.Settings.Default.WarnBeforeOverwrite = value;
				}
			}
		}
	}
}
