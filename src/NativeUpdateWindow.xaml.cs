using System.Windows;
using System.Windows.Input;
using SyroTro.Native.Services.NativeUpdates;

namespace SyroTro.Native;

/// <summary>
/// Update card that shows the version and release notes of an available release.
/// </summary>
public partial class NativeUpdateWindow : Window
{
    internal NativeUpdateWindow(Release release)
    {
        InitializeComponent();
        Heading.Text = $"Обновление SyroTro {release.Version}";
        Notes.Text = release.Notes;
    }

    void Later_Click(object sender, RoutedEventArgs e) => Close();

    void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape) return;
        // Marking the key handled keeps Escape from also reaching the focused notes box or a
        // button while the window closes.
        e.Handled = true;
        Close();
    }
}
