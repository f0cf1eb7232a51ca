/*
 * Lets the user pick one application window to share, with a preview. Windows are listed on open
 * and on refresh, and the first one is selected. Each selection change cancels the previous
 * preview request and clears the selection, then captures one frame on a thread-pool thread.
 * SelectedWindow and the share button are set only when that request's preview succeeds and no
 * newer request has replaced it. Closing the dialog cancels any pending preview.
 */
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using SyroTro.Native.Media;
using Windows.Graphics.Capture;

namespace SyroTro.Native;

/// <summary>
/// Chooses a single Windows application window to share. The preview is captured only after
/// the user selects that exact window, never during enumeration.
/// </summary>
public partial class WindowShareDialog : Window
{
    /// <summary>
    /// Holds the request whose preview is still pending, or null when none is.
    /// </summary>
    CancellationTokenSource? _previewRequest;

    public WindowShareDialog()
    {
        InitializeComponent();
        RefreshWindows();
    }

    internal GraphicsCaptureItem? SelectedWindow { get; private set; }
    internal bool ShareSystemAudio => IncludeSystemAudio.IsChecked == true;

    void Refresh_Click(object sender, RoutedEventArgs e) => RefreshWindows();

    void RefreshWindows()
    {
        var windows = WindowScreenCapture.ListWindows();
        WindowPicker.ItemsSource = windows;
        // Setting SelectedIndex raises WindowPicker_Changed, which starts the preview of the first
        // window.
        if (windows.Count == 0) PreviewStatus.Text = "Открой окно приложения, затем обнови список.";
        else WindowPicker.SelectedIndex = 0;
    }

    async void WindowPicker_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // Cancelling the older request keeps a late result from overwriting the new selection.
        _previewRequest?.Cancel();
        SelectedWindow = null;
        PreviewImage.Source = null;
        ShareButton.IsEnabled = false;

        if (WindowPicker.SelectedItem is not ShareableWindow selected) return;
        // The finally block clears the field only if it still holds this request, so a newer
        // request's token is not dropped.
        using var request = new CancellationTokenSource();
        _previewRequest = request;
        PreviewStatus.Text = "Загружаем предпросмотр…";
        GraphicsCaptureItem? item = null;
        try
        {
            item = WindowScreenCapture.SelectWindow(selected);
            var preview = await Task.Run(() => CapturePreview(item, request.Token), request.Token);
            // The selection may have changed while the capture ran, and a stale preview is
            // discarded.
            if (request.IsCancellationRequested) return;
            SelectedWindow = item;
            PreviewImage.Source = preview;
            PreviewStatus.Text = "";
            ShareButton.IsEnabled = true;
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception)
        {
            // Errors from superseded requests are not shown, so the current request's status
            // stays.
            if (!request.IsCancellationRequested) PreviewStatus.Text = "Предпросмотр недоступен. Открой окно и выбери его снова.";
        }
        finally { if (ReferenceEquals(_previewRequest, request)) _previewRequest = null; }
    }

    /// <summary>
    /// Polls for the first frame for up to two seconds, waiting about 35 ms between tries. It
    /// throws if no frame arrives or the window closes.
    /// </summary>
    static BitmapSource CapturePreview(GraphicsCaptureItem item, CancellationToken cancellationToken)
    {
        using var capture = new WindowScreenCapture(item);
        // 512 × 288 pixels at 4 bytes each is 589,824 bytes, with a stride of 2048.
        var pixels = new byte[512 * 288 * 4];
        // The Bitmap uses the pinned array as its pixel memory, so drawing through graphics lands
        // in pixels.
        var pin = System.Runtime.InteropServices.GCHandle.Alloc(pixels, System.Runtime.InteropServices.GCHandleType.Pinned);
        try
        {
            using var bitmap = new System.Drawing.Bitmap(512, 288, 512 * 4, System.Drawing.Imaging.PixelFormat.Format32bppRgb, pin.AddrOfPinnedObject());
            using var graphics = System.Drawing.Graphics.FromImage(bitmap);
            var startedAt = System.Diagnostics.Stopwatch.GetTimestamp();
            while (!capture.Closed && System.Diagnostics.Stopwatch.GetElapsedTime(startedAt) < TimeSpan.FromSeconds(2))
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (capture.TryReadFrame(512, 288, pixels, graphics))
                {
                    // Bgr32 matches Format32bppRgb's four-byte layout. Freezing lets the UI thread
                    // use a bitmap made on the worker thread.
                    var preview = BitmapSource.Create(512, 288, 96, 96, PixelFormats.Bgr32, null, pixels, 512 * 4);
                    preview.Freeze();
                    return preview;
                }
                // The wait wakes early on cancellation, and the next loop turn then throws.
                cancellationToken.WaitHandle.WaitOne(35);
            }
            throw new InvalidOperationException("Окно не выдало кадр.");
        }
        finally
        {
            // The using declarations inside try have already disposed the bitmap and graphics
            // before the unpin.
            pin.Free();
        }
    }

    void Share_Click(object sender, RoutedEventArgs e)
    {
        // The button does nothing until a preview has succeeded for the current selection.
        if (SelectedWindow is not null) DialogResult = true;
    }

    protected override void OnClosed(EventArgs e)
    {
        _previewRequest?.Cancel();
        base.OnClosed(e);
    }
}
