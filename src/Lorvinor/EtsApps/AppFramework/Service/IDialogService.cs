using System;
using System.Windows;

namespace Lorvinor.EtsApps.AppFramework.Service
{
    /// <summary>
    /// Opens dialogs for view models; a cancelled file or folder dialog gives null.
    /// </summary>
    public interface IDialogService
    {
        /// <summary>
        /// Shows a modal dialog of the given type using the given object as DataContext.
        /// </summary>
        bool? ShowDialog(object viewModel, Type dialogType);

        MessageBoxResult ShowMessageBox(string message, MessageBoxButton button, MessageBoxImage icon, MessageBoxResult defaultResult);

        string ShowOpenFileDialog(string filter, string defaultExt);

        string[] ShowOpenMultipleFileDialog(string filter, string defaultExt);

        string ShowSaveFileDialog(string filter, string defaultName);

        string ShowFolderBrowserDialog(string currentPath);
    }
}
