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

        protected static CommonFileDialogResult ToResult(bool? shown) =>
            shown == true ? CommonFileDialogResult.Ok : CommonFileDialogResult.Cancel;

        protected string FilterString => string.Join("|", Filters.Select(filter => filter.ToFilterString()));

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

            var open = new Microsoft.Win32.OpenFileDialog
            {
                Multiselect = Multiselect,
                CheckFileExists = EnsureFileExists,
                CheckPathExists = EnsurePathExists,
                ValidateNames = EnsureValidNames,
                Filter = FilterString
            };
            var result = ToResult(open.ShowDialog(owner));
            if (result == CommonFileDialogResult.Ok)
                FileName = open.FileName;
            return result;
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
            var save = new Microsoft.Win32.SaveFileDialog
            {
                FileName = DefaultFileName,
                CheckFileExists = EnsureFileExists,
                CheckPathExists = EnsurePathExists,
                ValidateNames = EnsureValidNames,
                Filter = FilterString
            };
            var result = ToResult(save.ShowDialog(owner));
            if (result == CommonFileDialogResult.Ok)
                FileName = save.FileName;
            return result;
        }
    }
}
