// Stand-in for Microsoft.WindowsAPICodePack.Dialogs (Windows API Code Pack), which no package registry serves.
// Only the folder picker that the recorder calls: the work is handed to WinForms' FolderBrowserDialog.
using System;
using System.Windows.Forms;

namespace Microsoft.WindowsAPICodePack.Dialogs
{
    public enum CommonFileDialogResult
    {
        Ok,
        Cancel
    }

    public class CommonOpenFileDialog : IDisposable
    {
        private readonly FolderBrowserDialog dialog = new FolderBrowserDialog { ShowNewFolderButton = true };

        public string Title { get; set; }

        public bool IsFolderPicker { get; set; }

        public string InitialDirectory { get; set; }

        /// <summary>
        /// The folder picked.
        /// </summary>
        public string FileName { get; private set; }

        public CommonFileDialogResult ShowDialog()
        {
            dialog.Description = Title;
            dialog.UseDescriptionForTitle = true;
            dialog.InitialDirectory = InitialDirectory ?? "";

            if (dialog.ShowDialog() != DialogResult.OK)
            {
                return CommonFileDialogResult.Cancel;
            }

            FileName = dialog.SelectedPath;
            return CommonFileDialogResult.Ok;
        }

        public void Dispose()
        {
            dialog.Dispose();
        }
    }
}
