using System.Windows;

namespace SyroTro.Native;

internal static class WindowExtensions
{
    /// <summary>
    /// Shows the window modally and completes with true only when it closed with DialogResult true.
    /// </summary>
    public static async Task<bool> ShowDialogAsync(this Window window)
    {
        // ShowDialog is queued on the dispatcher instead of called here, so an async caller such
        // as OnStartup returns to the message loop first and resumes once the dialog has closed.
        bool? result = await window.Dispatcher.InvokeAsync(window.ShowDialog);
        return result == true;
    }
}
