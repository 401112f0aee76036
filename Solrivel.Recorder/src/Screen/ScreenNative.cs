/*
 * Media Foundation COM interface declarations for the attribute store and media buffers. These are
 * IUnknown-based imports, so calls bind by vtable slot. Members must keep their declared order,
 * and none may be removed or inserted, or calls will reach the wrong native method.
 */
using System;
using System.Runtime.InteropServices;

namespace Solrivel.Recorder.Screen
{
    [ComImport]
    [Guid("2cd2d921-c447-44a7-a13c-4adabfc247e3")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IMFAttributes
    {
        /// <summary>
        /// Several methods share a line, but each still takes its own slot in declaration order.
        /// PROPVARIANT values are passed as raw IntPtr.
        /// </summary>
        void GetItem(ref Guid k, IntPtr v); void GetItemType(ref Guid k, out int t);
        void CompareItem(ref Guid k, IntPtr v, out bool r);
        void Compare(IMFAttributes o, int t, out bool r);
        void GetUINT32(ref Guid k, out int v); void GetUINT64(ref Guid k, out long v);
        void GetDouble(ref Guid k, out double v); void GetGUID(ref Guid k, out Guid v);
        void GetStringLength(ref Guid k, out int l);
        void GetString(ref Guid k, IntPtr b, int n, out int l);
        void GetAllocatedString(ref Guid k, out IntPtr b, out int l);
        void GetBlobSize(ref Guid k, out int s);
        void GetBlob(ref Guid k, IntPtr b, int n, out int s);
        void GetAllocatedBlob(ref Guid k, out IntPtr b, out int s);
        void GetUnknown(ref Guid k, ref Guid iid, out IntPtr o);
        void SetItem(ref Guid k, IntPtr v); void DeleteItem(ref Guid k);
        void DeleteAllItems();
        void SetUINT32(ref Guid k, int v); void SetUINT64(ref Guid k, long v);
        void SetDouble(ref Guid k, double v); void SetGUID(ref Guid k, ref Guid v);
        void SetString(ref Guid k, [MarshalAs(UnmanagedType.LPWStr)] string v);
        void SetBlob(ref Guid k, IntPtr b, int n);
        void SetUnknown(ref Guid k, [MarshalAs(UnmanagedType.IUnknown)] object o);
        void LockStore(); void UnlockStore(); void GetCount(out int c);
        void GetItemByIndex(int i, out Guid k, IntPtr v); void CopyAllItems(IMFAttributes d);
    }

    [ComImport]
    [Guid("045FA593-8799-42b8-BC8D-8968C6453507")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IMFMediaBuffer
    {
        /// <summary>
        /// Lock returns the buffer pointer, its capacity and the length of valid data. The pointer
        /// may be used only until Unlock, which must follow each Lock.
        /// </summary>
        void Lock(out IntPtr buf, out int max, out int cur); void Unlock();
        /// <summary>
        /// SetCurrentLength sets how many bytes of the buffer hold valid data.
        /// </summary>
        void GetCurrentLength(out int l); void SetCurrentLength(int l);
        void GetMaxLength(out int l);
    }
}
