/*
 * Builds the parameters for a process-loopback activation in unmanaged memory, wraps them in a
 * blob PROPVARIANT, and asks Mmdevapi to activate an audio client on the virtual loopback device.
 * The call returns at once; a Completion handler receives the result on another thread and sets an
 * event, which Activate waits on for up to TimeoutMs before turning the result into an NAudio
 * AudioClient or an exception. The two unmanaged buffers are freed when Activate returns or
 * throws.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;

namespace Solrivel.Recorder.Devices
{
    // Opens an audio client on one process's output and its children's (Windows 10 build 20348
    // and later): mmdevapi's virtual loopback device, activated asynchronously.
    internal static class ProcessLoopbackActivation
    {
        private const string DevicePath = "VAD\\Process_Loopback";
        private static readonly Guid IidAudioClient = new Guid("1CB9AD4C-DBFA-4c32-B178-C2F568A703B2");
        private const ushort VtBlob = 65;
        private const int ActivationTypeProcessLoopback = 1;
        /// <summary>
        /// The loopback mode written at offset 8; 0 is the mode that takes in the target process
        /// and its whole tree, so a child's audio is caught as well.
        /// </summary>
        private const int IncludeTargetProcessTree = 0;
        private const int TimeoutMs = 5000;

        /// <summary>
        /// With PreserveSig false, a failing HRESULT from starting the call throws at once; only
        /// the asynchronous result needs the check after the wait.
        /// </summary>
        [DllImport("Mmdevapi.dll", ExactSpelling = true, PreserveSig = false)]
        private static extern void ActivateAudioInterfaceAsync(
            [MarshalAs(UnmanagedType.LPWStr)] string deviceInterfacePath,
            [MarshalAs(UnmanagedType.LPStruct)] Guid riid,
            IntPtr activationParams,
            IActivateAudioInterfaceCompletionHandler completionHandler,
            out IActivateAudioInterfaceAsyncOperation activationOperation);

        public static AudioClient Activate(int pid)
        {
            // AUDIOCLIENT_ACTIVATION_PARAMS: the activation type, then the target pid and the
            // loopback mode.
            IntPtr p = Marshal.AllocHGlobal(12);
            // The blob in pv points at p, so p must stay allocated while the activation reads it.
            IntPtr pv = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(PropVariantBlob)));
            try
            {
                Marshal.WriteInt32(p, 0, ActivationTypeProcessLoopback);
                Marshal.WriteInt32(p, 4, pid);
                Marshal.WriteInt32(p, 8, IncludeTargetProcessTree);
                // fDeleteOld is false because pv is fresh memory with nothing in it to free.
                Marshal.StructureToPtr(new PropVariantBlob { vt = VtBlob, cb = 12, ptr = p }, pv, false);

                var done = new Completion();
                IActivateAudioInterfaceAsyncOperation op;
                ActivateAudioInterfaceAsync(DevicePath, IidAudioClient, pv, done, out op);
                if (!done.Wait(TimeoutMs)) throw new TimeoutException("process loopback activation");
                // A negative HRESULT is a failure; ThrowExceptionForHR raises the matching
                // exception in place of returning an empty client.
                if (done.Result < 0) Marshal.ThrowExceptionForHR(done.Result);
                return new AudioClient((IAudioClient)done.Client);
            }
            finally
            {
                Marshal.FreeHGlobal(pv);
                Marshal.FreeHGlobal(p);
            }
        }

        [ComImport]
        [Guid("94ea2b94-e9cc-49e0-c0ff-ee64ca8f5b90")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        internal interface IAgileObject { }

        // The completion is called on a worker thread, so the handler must be agile.
        private sealed class Completion : IActivateAudioInterfaceCompletionHandler, IAgileObject
        {
            private readonly ManualResetEvent _done = new ManualResetEvent(false);
            public int Result;
            public object Client;

            public void ActivateCompleted(IActivateAudioInterfaceAsyncOperation op)
            {
                // A thrown COMException keeps its code as the result, and the finally sets the
                // event in every case, so the waiter sees the failure at once rather than at the
                // timeout.
                try { op.GetActivateResult(out Result, out Client); }
                catch (COMException e) { Result = e.ErrorCode; }
                finally { _done.Set(); }
            }

            public bool Wait(int ms) { return _done.WaitOne(ms); }
        }
    }
}
