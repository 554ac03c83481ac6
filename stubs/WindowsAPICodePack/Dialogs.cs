// Stand-in for Microsoft.WindowsAPICodePack.Dialogs (not served by NuGet here): only what 007 calls.
// The open dialog picks a folder through the Windows Forms folder browser (or files through the WPF
// open dialog); the save dialog is the WPF save dialog with the filters turned into its filter string.
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Interop;

namespace Microsoft.WindowsAPICodePack.Dialogs
{
    public enum CommonFileDialogResult
    {
        None,
        Ok,
        Cancel
    }

    public class CommonFileDialogFilter
    {
        public string DisplayName { get; }
        public string[] Extensions { get; }

        /// <param name="extensionList">Extensions separated by ',' or ';', with or without "*." (e.g. "xlsx").</param>
        public CommonFileDialogFilter(string displayName, string extensionList)
        {
            DisplayName = displayName;
            Extensions = extensionList.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(ext => ext.Trim().TrimStart('*').TrimStart('.')).ToArray();
        }

        internal string ToFilterString()
        {
            var patterns = string.Join(";", Extensions.Select(ext => "*." + ext));
            return $"{DisplayName} ({patterns})|{patterns}";
        }
    }

    public abstract class CommonFileDialog : IDisposable
    {
        public bool EnsureFileExists { get; set; }
        public bool EnsurePathExists { get; set; }
        public bool EnsureValidNames { get; set; }
        public string FileName { get; protected set; } = "";
        public Collection<CommonFileDialogFilter> Filters { get; } = new Collection<CommonFileDialogFilter>();

        public abstract CommonFileDialogResult ShowDialog(Window owner);

        /// <summary>Shows a WPF file dialog with this dialog's checks and filters; keeps the chosen name.</summary>
        protected CommonFileDialogResult ShowFileDialog(Microsoft.Win32.FileDialog dialog, Window owner)
        {
            dialog.CheckFileExists = EnsureFileExists;
            dialog.CheckPathExists = EnsurePathExists;
            dialog.ValidateNames = EnsureValidNames;
            dialog.Filter = string.Join("|", Filters.Select(filter => filter.ToFilterString()));
            if (dialog.ShowDialog(owner) != true)
                return CommonFileDialogResult.Cancel;
            FileName = dialog.FileName;
            return CommonFileDialogResult.Ok;
        }

        public void Dispose()
        {
        }
    }

    public class CommonOpenFileDialog : CommonFileDialog
    {
        public bool IsFolderPicker { get; set; }
        public bool Multiselect { get; set; }

        public override CommonFileDialogResult ShowDialog(Window owner)
        {
            if (IsFolderPicker)
            {
                using (var dialog = new System.Windows.Forms.FolderBrowserDialog { SelectedPath = FileName })
                {
                    var handle = owner == null ? null : new Win32Owner(new WindowInteropHelper(owner).Handle);
                    if (dialog.ShowDialog(handle) != System.Windows.Forms.DialogResult.OK)
                        return CommonFileDialogResult.Cancel;
                    FileName = dialog.SelectedPath;
                    return CommonFileDialogResult.Ok;
                }
            }

            return ShowFileDialog(new Microsoft.Win32.OpenFileDialog { Multiselect = Multiselect }, owner);
        }

        private class Win32Owner : System.Windows.Forms.IWin32Window
        {
            public Win32Owner(IntPtr handle) => Handle = handle;
            public IntPtr Handle { get; }
        }
    }

    public class CommonSaveFileDialog : CommonFileDialog
    {
        public string DefaultFileName { get; set; } = "";

        public override CommonFileDialogResult ShowDialog(Window owner)
        {
            return ShowFileDialog(new Microsoft.Win32.SaveFileDialog { FileName = DefaultFileName }, owner);
        }
    }
}
