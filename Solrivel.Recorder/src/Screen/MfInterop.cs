/*
 * Declares the Media Foundation calls and COM interfaces needed to write H.264 video into an
 * MPEG-4 file through a sink writer. The flat functions start and stop the platform and create the
 * writer, media types, memory buffers and samples. The interfaces are bound by vtable slot, so
 * their member order follows the native headers. The Guid keys go to IMFAttributes setters, and
 * Pack builds the two-part UINT64 values some of them take. MFStartup must run before the other
 * creators and is paired with MFShutdown.
 */
using System;
using System.Runtime.InteropServices;

namespace Solrivel.Recorder.Screen
{
    /// Media Foundation entry points and attribute keys the H.264 segment writer uses. A failed
    /// call throws its HRESULT as a COMException.
    internal static class MF
    {
        /// <summary>
        /// Other Media Foundation functions fail until this has succeeded in the process, and each
        /// successful call needs a matching MFShutdown.
        /// </summary>
        [DllImport("mfplat.dll", ExactSpelling = true, PreserveSig = false)]
        public static extern void MFStartup(int version, int flags);
        [DllImport("mfplat.dll", ExactSpelling = true, PreserveSig = false)]
        public static extern void MFShutdown();
        [DllImport("mfplat.dll", ExactSpelling = true, PreserveSig = false)]
        public static extern void MFCreateAttributes(out IMFAttributes attributes, int initialSize);
        /// <summary>
        /// With a zero byteStream the writer creates the file at url itself. The container comes
        /// from the CONTAINER attribute when that is set, otherwise from the file extension.
        /// </summary>
        [DllImport("mfreadwrite.dll", ExactSpelling = true, PreserveSig = false)]
        public static extern void MFCreateSinkWriterFromURL([MarshalAs(UnmanagedType.LPWStr)] string url,
            IntPtr byteStream, IMFAttributes attributes, out IMFSinkWriter writer);
        [DllImport("mfplat.dll", ExactSpelling = true, PreserveSig = false)]
        public static extern void MFCreateMediaType(out IMFMediaType type);
        [DllImport("mfplat.dll", ExactSpelling = true, PreserveSig = false)]
        public static extern void MFCreateMemoryBuffer(int maxLength, out IMFMediaBuffer buffer);
        [DllImport("mfplat.dll", ExactSpelling = true, PreserveSig = false)]
        public static extern void MFCreateSample(out IMFSample sample);

        /// Two 32-bit values in one UINT64 attribute, high first (width/height, numerator/denominator).
        public static long Pack(int high, int low) { return ((long)high << 32) | (uint)low; }

        /// <summary>
        /// The first three keys configure the sink writer and go on the attributes given to
        /// MFCreateSinkWriterFromURL; the rest describe a stream's media type.
        /// </summary>
        public static readonly Guid ENABLE_HW = new Guid("a634a91c-822b-41b9-a494-4de4643612b0");          // MF_READWRITE_ENABLE_HARDWARE_TRANSFORMS
        public static readonly Guid DISABLE_THROTTLING = new Guid("08b845d8-2b74-4afe-9d53-be16d2d5ae4f"); // MF_SINK_WRITER_DISABLE_THROTTLING
        public static readonly Guid CONTAINER = new Guid("150ff23f-4abc-478b-ac4f-e1916fba1cca");          // MF_TRANSCODE_CONTAINERTYPE
        public static readonly Guid CONTAINER_MPEG4 = new Guid("dc6cd05d-b9d0-40ef-bd35-fa622c1ab28a");    // MFTranscodeContainerType_MPEG4
        public static readonly Guid MAJOR_TYPE = new Guid("48eba18e-f8c9-4687-bf11-0a74c9f96a8f");         // MF_MT_MAJOR_TYPE
        public static readonly Guid VIDEO = new Guid("73646976-0000-0010-8000-00aa00389b71");              // MFMediaType_Video
        public static readonly Guid SUBTYPE = new Guid("f7e34c9a-42e8-4714-b74b-cb29d72c35e5");            // MF_MT_SUBTYPE
        public static readonly Guid H264 = new Guid("34363248-0000-0010-8000-00aa00389b71");               // MFVideoFormat_H264
        public static readonly Guid RGB32 = new Guid("00000016-0000-0010-8000-00aa00389b71");              // MFVideoFormat_RGB32
        public static readonly Guid AVG_BITRATE = new Guid("20332624-fb0d-4d9e-bd0d-cbf6786c102e");        // MF_MT_AVG_BITRATE
        public static readonly Guid MAX_KEYFRAME_SPACING = new Guid("c16eb52b-73a1-476f-8d62-839d6a020652"); // MF_MT_MAX_KEYFRAME_SPACING
        public static readonly Guid INTERLACE_MODE = new Guid("e2724bb8-e676-4806-b4b2-a8d6efb44ccd");     // MF_MT_INTERLACE_MODE
        /// <summary>
        /// FRAME_SIZE, FRAME_RATE and PIXEL_ASPECT take UINT64 values built with Pack: 1920×1080 is
        /// Pack(1920, 1080), 30 fps is Pack(30, 1) and square pixels are Pack(1, 1). The uint cast
        /// in Pack keeps a negative low half from sign-extending over the high half.
        /// </summary>
        public static readonly Guid FRAME_SIZE = new Guid("1652c33d-d6b2-4012-b834-72030849a37d");         // MF_MT_FRAME_SIZE
        public static readonly Guid FRAME_RATE = new Guid("c459a2e8-3d2c-4e44-b132-fee5156c7bb0");         // MF_MT_FRAME_RATE
        public static readonly Guid PIXEL_ASPECT = new Guid("c6376a1e-8d0a-4027-be45-6d9a0ad39bb6");       // MF_MT_PIXEL_ASPECT_RATIO
    }

    /// <summary>
    /// Methods bind by vtable position, not by name, so this order must match the native interface,
    /// and each member is kept so that the ones after it land in the right slot.
    /// </summary>
    [ComImport]
    [Guid("3137f1cd-fe5e-4805-a5d8-fb477448cb3d")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IMFSinkWriter
    {
        /// <summary>
        /// The returned index names the stream in SetInputMediaType, WriteSample and the other
        /// per-stream calls.
        /// </summary>
        void AddStream(IMFMediaType targetType, out int streamIndex);
        /// <summary>
        /// The input type describes the frames handed in, such as RGB32, and the target type from
        /// AddStream describes the encoded output; the writer places an encoder between them.
        /// </summary>
        void SetInputMediaType(int streamIndex, IMFMediaType inputType, IMFAttributes encodingParameters);
        /// <summary>
        /// Valid only after each stream has its input type; WriteSample fails before this call.
        /// </summary>
        void BeginWriting();
        void WriteSample(int streamIndex, IMFSample sample);
        void SendStreamTick(int streamIndex, long timestamp);
        void PlaceMarker(int streamIndex, IntPtr context);
        void NotifyEndOfSegment(int streamIndex);
        void Flush(int streamIndex);
        /// IMFSinkWriter::Finalize, named apart from Object.Finalize.
        void DoFinalize();
    }

    /// Used through its IMFAttributes face only.
    [ComImport]
    [Guid("44ae0fa8-ea31-4109-8d2e-4cae4997c555")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IMFMediaType : IMFAttributes
    {
    }

    /// A COM interface's own methods follow its base's in the vtable, so the 30 IMFAttributes
    /// methods are declared again ahead of the sample's.
    [ComImport]
    [Guid("c40a00f2-b93a-4d80-ae8c-5a1c634f58e4")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IMFSample : IMFAttributes
    {
        new void GetItem(ref Guid k, IntPtr v); new void GetItemType(ref Guid k, out int t);
        new void CompareItem(ref Guid k, IntPtr v, out bool r);
        new void Compare(IMFAttributes o, int t, out bool r);
        new void GetUINT32(ref Guid k, out int v); new void GetUINT64(ref Guid k, out long v);
        new void GetDouble(ref Guid k, out double v); new void GetGUID(ref Guid k, out Guid v);
        new void GetStringLength(ref Guid k, out int l);
        new void GetString(ref Guid k, IntPtr b, int n, out int l);
        new void GetAllocatedString(ref Guid k, out IntPtr b, out int l);
        new void GetBlobSize(ref Guid k, out int s);
        new void GetBlob(ref Guid k, IntPtr b, int n, out int s);
        new void GetAllocatedBlob(ref Guid k, out IntPtr b, out int s);
        new void GetUnknown(ref Guid k, ref Guid iid, out IntPtr o);
        new void SetItem(ref Guid k, IntPtr v); new void DeleteItem(ref Guid k);
        new void DeleteAllItems();
        new void SetUINT32(ref Guid k, int v); new void SetUINT64(ref Guid k, long v);
        new void SetDouble(ref Guid k, double v); new void SetGUID(ref Guid k, ref Guid v);
        new void SetString(ref Guid k, [MarshalAs(UnmanagedType.LPWStr)] string v);
        new void SetBlob(ref Guid k, IntPtr b, int n);
        new void SetUnknown(ref Guid k, [MarshalAs(UnmanagedType.IUnknown)] object o);
        new void LockStore(); new void UnlockStore(); new void GetCount(out int c);
        new void GetItemByIndex(int i, out Guid k, IntPtr v); new void CopyAllItems(IMFAttributes d);

        void GetSampleFlags(out int flags); void SetSampleFlags(int flags);
        /// <summary>
        /// Times and durations are in 100-nanosecond units, so at 30 fps one frame lasts 10,000,000
        /// / 30 ≈ 333,333.
        /// </summary>
        void GetSampleTime(out long hns); void SetSampleTime(long hns);
        void GetSampleDuration(out long hns); void SetSampleDuration(long hns);
        void GetBufferCount(out int count);
        void GetBufferByIndex(int index, out IMFMediaBuffer buffer);
        void ConvertToContiguousBuffer(out IMFMediaBuffer buffer);
        /// <summary>
        /// A sample holds no frame data until a buffer, such as one from MFCreateMemoryBuffer, is
        /// attached here.
        /// </summary>
        void AddBuffer(IMFMediaBuffer buffer);
    }
}
