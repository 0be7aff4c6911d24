// Заглушка (stand-in): диалог выбора папки из Microsoft.WindowsAPICodePack.Dialogs, пакета
// которого нет в реестре. Только то, что вызывают плагины; выбор папки идет через
// FolderBrowserDialog из WinForms.
using System;
using System.Windows.Forms;

namespace Microsoft.WindowsAPICodePack.Dialogs
{
    public enum CommonFileDialogResult
    {
        None = 0,
        Ok = 1,
        Cancel = 2
    }

    public class CommonOpenFileDialog : IDisposable
    {
        private readonly FolderBrowserDialog dialog = new FolderBrowserDialog();

        /// <summary>
        /// Выбирается всегда папка: плагины открывают этот диалог только для выбора папки
        /// </summary>
        public bool IsFolderPicker { get; set; }

        /// <summary>
        /// Выбор одной папки; FolderBrowserDialog другого не умеет
        /// </summary>
        public bool Multiselect { get; set; }

        public bool RestoreDirectory { get; set; }

        public string InitialDirectory { get; set; }

        public string FileName { get; private set; }

        public CommonFileDialogResult ShowDialog()
        {
            dialog.SelectedPath = InitialDirectory ?? "";
            if (dialog.ShowDialog() != DialogResult.OK)
                return CommonFileDialogResult.Cancel;
            FileName = dialog.SelectedPath;
            return CommonFileDialogResult.Ok;
        }

        public void Dispose() => dialog.Dispose();
    }
}
