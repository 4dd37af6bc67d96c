/*
 * Shows modal WPF dialogs, message boxes and file and folder pickers, parented to the window that
 * contains a given dependency object. Owner finds that window lazily and caches it once found.
 * Each dialog method first checks the owner's thread and re-invokes itself on the owner's
 * dispatcher when called from another thread. ShowDialog accepts either a Window type or any
 * control type, which it wraps in a generated window whose default and cancel buttons set
 * DialogResult. The picker methods return null when the user cancels.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Interop;
using System.Windows.Media;

namespace Lorvinor.EtsApps.AppFramework.Service
{
    /// <summary>
    /// Opens dialogs.
    /// </summary>
    internal class DialogService : IDialogService
    {
        /// <summary>
        /// Cached owner window. While it is still null, every read of Owner searches again.
        /// </summary>
        private Window _owner;
        /// <summary>
        /// The object whose hosting window becomes the dialogs' owner. Its dispatcher also decides
        /// which thread the search runs on.
        /// </summary>
        private readonly DependencyObject _dependencyObject;
        /// <summary>
        /// Used as the message box caption and as the fallback title of wrapped dialogs.
        /// </summary>
        private readonly string _appTitle;


        /// <summary>
        /// Initializes a new instance of the <see cref="DialogService"/> class.
        /// </summary>
        /// <param name="owner">The object the dialogs are shown for.</param>
        /// <param name="appTitle">The application's title.</param>
        public DialogService(DependencyObject owner, string appTitle)
        {
            _dependencyObject = owner;
            _appTitle = appTitle;
        }

        /// <summary>
        /// The parent window for the dialogs.
        /// </summary>
        public Window Owner
        {
            get
            {
                // Window.GetWindow can return null when the object is not yet in a window; the
                // visual-tree walk and then the application's main window are tried in turn, and
                // Owner may still be null if none exists. The UI objects are read on their own
                // thread.
                if (_owner == null)
                {
                    // Touching the tree from a foreign thread would throw, so the getter re-enters
                    // itself on the object's dispatcher. The cache is filled there and the result
                    // is handed back to this thread.
                    if (!_dependencyObject.CheckAccess())
                    {
                        return _dependencyObject.Dispatcher.Invoke(() => Owner);
                    }

                    // Try to get the window the first approach
                    _owner = Window.GetWindow(_dependencyObject);
                    if (_owner == null)
                    {
                        // Try our best and find the window that owns this dialog service
                        var child = _dependencyObject;
                        // Walks up the visual parents until it reaches a Window or the root. At
                        // the root GetParent returns null, which ends the loop.
                        while (child != null && !(child is Window))
                        {
                            child = VisualTreeHelper.GetParent(child);
                        }
                        // If the walk ran out without meeting a Window, the as-cast leaves null
                        // and the next fallback is tried.
                        _owner = child as Window;
                    }
                    if (_owner == null)
                    {
                        _owner = Application.Current.MainWindow;
                    }
                }
                return _owner;
            }
        }

        /// <summary>
        /// Shows a modal dialog of the given type using the given object as DataContext.
        /// </summary>
        /// <param name="viewModel">The DataContext for the dialog.</param>
        /// <param name="dialogType">The type of user control to show. Is displayed in a windows with default button bindings.</param>
        public bool? ShowDialog(object viewModel, Type dialogType)
        {
            // When an owner exists on another thread, the whole call is moved to that thread. With
            // no owner, the dialog runs on the calling thread.
            if (Owner != null && !Owner.CheckAccess())
            {
                return Owner.Dispatcher.Invoke(() => this.ShowDialog(viewModel, dialogType));
            }

            // dialogType must have a public parameterless constructor and derive from Control.
            // Otherwise creation or the cast throws.
            var window = (Control)Activator.CreateInstance(dialogType);
            var dialogWindow = window as Window;
            // A Window type is shown as it is, with the view model and owner set. It returns
            // before the button loop, so this code wires none of its buttons.
            if (dialogWindow != null)
            {
                window.DataContext = viewModel;
                dialogWindow.Owner = this.Owner;
                return dialogWindow.ShowDialog();
            }
            else
            {
                // The wrapper sizes itself to the control, centres on the owner, and cannot be
                // resized or shown in the taskbar. Setting DataContext here lets the hosted
                // control inherit it.
                dialogWindow = new Window
                {
                    Owner = Owner,
                    ResizeMode = ResizeMode.NoResize,
                    ShowInTaskbar = false,
                    SizeToContent = SizeToContent.WidthAndHeight,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    Content = window,
                    DataContext = viewModel,
                };
                // The title follows a Title property on the view model one way. If that binding
                // cannot resolve, FallbackValue shows the application title.
                dialogWindow.SetBinding(Window.TitleProperty, new Binding("Title") { Mode = BindingMode.OneWay, FallbackValue = _appTitle });
            }

            // Searches the hosted control's logical tree. A default button closes the dialog with
            // true and a cancel button with false, because setting DialogResult on a modal window
            // closes it. Because of the else-if, a button marked both IsDefault and IsCancel only
            // gets the true handler.
            foreach (var button in GetLogicalDescendants(window).OfType<Button>())
            {
                if (button.IsDefault)
                {
                    button.Click += (sender, args) =>
                    {
                        dialogWindow.DialogResult = true;
                    };
                }
                else if (button.IsCancel)
                {
                    button.Click += (sender, args) =>
                    {
                        dialogWindow.DialogResult = false;
                    };
                }
            }

            return dialogWindow.ShowDialog();
        }

        /// <summary>
        /// Yields descendants depth-first in pre-order. For a StackPanel holding two Buttons it
        /// yields the StackPanel, then each Button, then each Button's own children. Children that
        /// are not dependency objects, such as plain string content, are skipped.
        /// </summary>
        private static IEnumerable<DependencyObject> GetLogicalDescendants(DependencyObject depObj)
        {
            foreach (var child in LogicalTreeHelper.GetChildren(depObj))
            {
                DependencyObject childDepObj = child as DependencyObject;
                if (childDepObj != null)
                {
                    yield return childDepObj;

                    foreach (DependencyObject obj in GetLogicalDescendants(childDepObj))
                    {
                        yield return obj;
                    }
                }
            }
        }

        /// <summary>
        /// Shows a dialog box.
        /// </summary>
        public MessageBoxResult ShowMessageBox(string message, MessageBoxButton button, MessageBoxImage icon, MessageBoxResult defaultResult)
        {
            // Declared outside the lambda so it can serve as the out target inside the dispatched
            // call.
            MessageBoxResult result;
            // On the owner's thread the message box is shown with Owner as its parent. If the SDK
            // path does not produce a result, the standard MessageBox is used.
            if (Owner != null && !Owner.CheckAccess())
            {
                return Owner.Dispatcher.Invoke(() =>
                {
                    if (!this.TryShowMessageBoxViaSdk(message, button, icon, defaultResult, out result))
                    {
                        result = MessageBox.Show(Owner, message, _appTitle, button, icon, defaultResult);
                    }
                    return result;
                });
            }

            if (!this.TryShowMessageBoxViaSdk(message, button, icon, defaultResult, out result))
            {
                // On this same-thread path the message box gets no explicit owner window.
                result = MessageBox.Show(message, _appTitle, button, icon, defaultResult);
            }
            return result;
        }

        /// <summary>
        /// Returns the chosen path, or null when the dialog is cancelled.
        /// </summary>
        public string ShowOpenFileDialog(string filter, string defaultExt)
        {
            var dlg = new OpenFileDialog()
            {
                Filter = filter,
                DefaultExt = defaultExt
            };
            // If the SDK path handled the dialog, its result is used; otherwise the Win32 dialog
            // is shown modally over Owner. Comparing with == true treats both false and null as no
            // selection.
            if ((this.TryShowModalViaSdk(dlg, out bool? result) ? result : dlg.ShowDialog(Owner)) == true)
            {
                return dlg.FileName;
            }
            return null;
        }

        /// <summary>
        /// Returns every selected path, or null rather than an empty array when the dialog is
        /// cancelled.
        /// </summary>
        public string[] ShowOpenMultipleFileDialog(string filter, string defaultExt)
        {
            var dlg = new OpenFileDialog()
            {
                Filter = filter,
                DefaultExt = defaultExt,
                Multiselect = true
            };
            if ((this.TryShowModalViaSdk(dlg, out bool? result) ? result : dlg.ShowDialog(Owner)) == true)
            {
                return dlg.FileNames;
            }
            return null;
        }

        /// <summary>
        /// defaultName pre-fills the file name box. No default extension is set here.
        /// </summary>
        public string ShowSaveFileDialog(string filter, string defaultName)
        {
            var dlg = new SaveFileDialog()
            {
                Filter = filter,
                FileName = defaultName
            };
            if ((this.TryShowModalViaSdk(dlg, out bool? result) ? result : dlg.ShowDialog(Owner)) == true)
            {
                return dlg.FileName;
            }
            return null;
        }

        /// <summary>
        /// Creates currentPath first if it is missing so the dialog can preselect it. A failure
        /// shows an error box, and the folder dialog still opens afterwards.
        /// </summary>
        public string ShowFolderBrowserDialog(string currentPath)
        {
            try
            {
                // A null or empty path skips creation entirely.
                if (!string.IsNullOrEmpty(currentPath) && !Directory.Exists(currentPath))
                {
                    Directory.CreateDirectory(currentPath);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, _appTitle, MessageBoxButton.OK, MessageBoxImage.Error);
            }

            // The using block disposes the WinForms dialog once it has been shown.
            using (var fbd = new System.Windows.Forms.FolderBrowserDialog()
            {
                ShowNewFolderButton = true,
                RootFolder = Environment.SpecialFolder.Desktop,
                SelectedPath = currentPath
            })
            {
                // WinForms ShowDialog expects an IWin32Window, so the WPF owner's native handle is
                // wrapped to serve as the dialog's parent.
                System.Windows.Forms.IWin32Window ownerWindow = new WindowWrapper(new WindowInteropHelper(this.Owner).Handle);

                // Only OK returns the selected path; any other result returns null.
                return (fbd.ShowDialog(ownerWindow) == System.Windows.Forms.DialogResult.OK) ? fbd.SelectedPath : null;
            }
        }

        private bool TryShowMessageBoxViaSdk(string message, MessageBoxButton button, MessageBoxImage icon, MessageBoxResult defaultResult, out MessageBoxResult result)
        {
            result = MessageBoxResult.None;
            return false;
        }

        private bool TryShowModalViaSdk(Microsoft.Win32.CommonDialog dialog, out bool? result)
        {
            result = null;
            return false;
        }

        private bool TryShowModalViaSdk(System.Windows.Controls.Control dialog, out bool? result)
        {
            result = null;
            return false;
        }

        /// <summary>
        /// Wraps an unmanaged window handle in an <see cref="System.Windows.Forms.IWin32Window"/> object.
        /// </summary>
        public class WindowWrapper : System.Windows.Forms.IWin32Window
        {
            /// <summary>
            /// Native window handle that is handed to WinForms as the dialog owner.
            /// </summary>
            private readonly IntPtr _hwnd;

            /// <summary>
            /// Initializes a new instance of the <see cref="WindowWrapper"/> class.
            /// </summary>
            /// <param name="handle">The unmanaged handle to the window.</param>
            public WindowWrapper(IntPtr handle)
            {
                this._hwnd = handle;
            }

            #region IWin32Window Members

            /// <summary>
            /// Returns an unmanaged handle to the window.
            /// </summary>
            public IntPtr Handle
            {
                get
                {
                    return this._hwnd;
                }
            }
            #endregion IWin32Window Members
        }
    }
}
