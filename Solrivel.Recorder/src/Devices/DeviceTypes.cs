/*
 * COM interop declarations for asynchronous audio interface activation and the PROPVARIANT blob
 * that activation takes, plus an event contract for sources that follow device changes.
 */
using System;
using System.Runtime.InteropServices;

namespace Solrivel.Recorder.Devices
{
    [ComImport]
    [Guid("41D949AB-9862-444A-80F6-C261334DA5EB")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IActivateAudioInterfaceCompletionHandler
    {
        void ActivateCompleted(IActivateAudioInterfaceAsyncOperation op);
    }

    [ComImport]
    [Guid("72A22D78-CDE4-431D-B8CC-843A71199B6D")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IActivateAudioInterfaceAsyncOperation
    {
        /// <summary>
        /// activateResult receives the activation HRESULT. activatedInterface is meaningful only
        /// when that result indicates success.
        /// </summary>
        void GetActivateResult(out int activateResult,
            [MarshalAs(UnmanagedType.IUnknown)] out object activatedInterface);
    }

    // PROPVARIANT carrying a blob, as passed to ActivateAudioInterfaceAsync.
    [StructLayout(LayoutKind.Explicit, Size = 24)]
    internal struct PropVariantBlob
    {
        /// <summary>
        /// vt sits at offset 0, the blob byte count at 8 and the data pointer at 16, within a fixed
        /// 24-byte struct.
        /// </summary>
        [FieldOffset(0)] public ushort vt;
        [FieldOffset(8)] public int cb;
        [FieldOffset(16)] public IntPtr ptr;
    }

    /// <summary>A source that follows device changes and reports its
    /// connection state.</summary>
    internal interface IResilientSource
    {
        event Action<string> DeviceChanged;
        event Action<bool, string> ConnectionChanged; // connected, device id
    }
}
