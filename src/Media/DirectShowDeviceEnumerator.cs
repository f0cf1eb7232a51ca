/*
 * Lists the friendly names of video input devices through DirectShow's system device enumerator.
 * It creates the enumerator from its CLSID and asks for a moniker enumerator over the video input
 * category. For each moniker it binds a property bag and reads the FriendlyName value. Every COM
 * object it obtains is released in a finally block, and a COM failure returns the list gathered so
 * far instead of throwing.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace SyroTro.Native.Media;

/// <summary>
/// Reads video capture friendly names from DirectShow. COM exceptions end the enumeration
/// with the names read so far.
/// </summary>
internal static class DirectShowDeviceEnumerator
{
    private static readonly Guid VideoInputDeviceCategory = new("860BB310-5D01-11D0-BD3B-00A0C911CE86");
    private static readonly Guid PropertyBagId = typeof(IPropertyBag).GUID;

    public static IReadOnlyList<string> CameraNames()
    {
        var names = new List<string>();
        object? enumeratorObject = null;
        IEnumMoniker? monikers = null;
        try
        {
            enumeratorObject = Activator.CreateInstance(Type.GetTypeFromCLSID(
                new Guid("62BE5D10-60EB-11D0-BD3B-00A0C911CE86"), throwOnError: true)!);
            var enumerator = (ICreateDevEnum)enumeratorObject!;
            var category = VideoInputDeviceCategory;
            // A nonzero result or a null enumerator means nothing can be listed, so the empty list
            // is returned.
            if (enumerator.CreateClassEnumerator(ref category, out monikers, 0) != 0 ||
                monikers == null) return names;
            var fetchedCount = nint.Zero;
            var monikerBuffer = new IMoniker[1];
            // Fetches one moniker at a time until Next reports something other than success. The
            // fetched-count argument is passed as a zero pointer.
            while (monikers.Next(1, monikerBuffer, fetchedCount) == 0)
            {
                var moniker = monikerBuffer[0];
                object? bagObject = null;
                // A COM exception while reading one device skips only that device. One raised by
                // the enumerator itself reaches the outer catch and ends the loop with the names
                // gathered so far.
                try
                {
                    var id = PropertyBagId;
                    moniker.BindToStorage(null, null, ref id, out bagObject);
                    // Only nonblank names are kept, trimmed, and duplicates are not removed.
                    if (bagObject is IPropertyBag bag && bag.Read("FriendlyName", out var value, nint.Zero) == 0 &&
                        value is string name && !string.IsNullOrWhiteSpace(name)) names.Add(name.Trim());
                }
                catch (COMException) { }
                finally
                {
                    if (bagObject != null && Marshal.IsComObject(bagObject)) Marshal.ReleaseComObject(bagObject);
                    if (Marshal.IsComObject(moniker)) Marshal.ReleaseComObject(moniker);
                }
            }
        }
        catch (COMException) { }
        finally
        {
            if (monikers != null && Marshal.IsComObject(monikers)) Marshal.ReleaseComObject(monikers);
            if (enumeratorObject != null && Marshal.IsComObject(enumeratorObject))
                Marshal.ReleaseComObject(enumeratorObject);
        }
        return names;
    }

    [ComImport, Guid("29840822-5B84-11D0-BD3B-00A0C911CE86"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface ICreateDevEnum
    {
        /// <summary>
        /// PreserveSig returns the HRESULT as an int instead of turning a failure into an
        /// exception, so callers compare the result with zero.
        /// </summary>
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int CreateClassEnumerator([In] ref Guid category, out IEnumMoniker? enumMoniker, int flags);
    }

    [ComImport, Guid("55272A00-42CB-11CE-8135-00AA004BB851"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IPropertyBag
    {
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int Read([MarshalAs(UnmanagedType.LPWStr)] string name, [MarshalAs(UnmanagedType.Struct)] out object? value,
            nint errorLog);
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int Write([MarshalAs(UnmanagedType.LPWStr)] string name,
            [In, MarshalAs(UnmanagedType.Struct)] ref object value);
    }
}
