// Stand-in for Microsoft.WindowsAPICodePack.Dialogs.CommonOpenFileDialog of the Windows API Code Pack,
// which the package registry here does not serve: it hands the choice of a folder on to the
// framework's own System.Windows.Forms.FolderBrowserDialog.
using System;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Interop;

namespace Microsoft.WindowsAPICodePack.Dialogs
{
    public enum CommonFileDialogResult
    {
        None,
        Ok,
        Cancel
    }

    public class CommonOpenFileDialog : IDisposable
    {
        public string Title { get; set; }
        /// <summary>
        /// IsFolderPicker and the options below are only stored in this stub, which always shows a
        /// folder browser, unlike the Code Pack, whose dialog picks files unless IsFolderPicker is
        /// true.
        /// </summary>
        public bool IsFolderPicker { get; set; }
        public string InitialDirectory { get; set; }
        public bool AddToMostRecentlyUsedList { get; set; }
        public bool AllowNonFileSystemItems { get; set; }
        public string DefaultDirectory { get; set; }
        public bool EnsurePathExists { get; set; }
        public bool EnsureReadOnly { get; set; }
        public bool EnsureValidNames { get; set; }
        public bool Multiselect { get; set; }
        public bool ShowPlacesList { get; set; }
        public string FileName { get; private set; }

        private readonly FolderBrowserDialog folderBrowser = new FolderBrowserDialog();

        public CommonFileDialogResult ShowDialog(Window ownerWindow)
        {
            folderBrowser.Description = Title;
            folderBrowser.SelectedPath = InitialDirectory;
            if (folderBrowser.ShowDialog(new OwnerHandle { Handle = new WindowInteropHelper(ownerWindow).Handle }) != DialogResult.OK)
            {
                return CommonFileDialogResult.Cancel;
            }
            FileName = folderBrowser.SelectedPath;
            return CommonFileDialogResult.Ok;
        }

        public void Dispose()
        {
            folderBrowser.Dispose();
        }

        private class OwnerHandle : System.Windows.Forms.IWin32Window
        {
            public IntPtr Handle { get; set; }
        }
    }
}
