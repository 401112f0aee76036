/*
 * Encrypts and decrypts an API key string with Windows DPAPI through crypt32 calls, bound to fixed
 * default entropy unless the caller passes other entropy. Protect throws when the platform is
 * unsupported or DPAPI fails. TryUnprotect turns each of those cases, and a null or empty blob,
 * into null. Both go through Run, which pins the managed buffers for the native call, copies the
 * native output into a managed array, then zeroes and frees the native buffer. WriteFile stores
 * blobs through AtomicFile, and ReadFile returns null for a missing or unreadable file.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using EvleDor.Core.Infra;

namespace EvleDor.Core.Ai.Providers.Engines
{
    internal static class EngineKeyBlob
    {
        /// <summary>
        /// Blobs must be unprotected with the same entropy they were protected with, so changing
        /// these bytes makes existing blobs yield null from TryUnprotect.
        /// </summary>
        internal static readonly byte[] DefaultEntropy = Encoding.UTF8.GetBytes("solrivel.engine.v1");

        /// <summary>
        /// Forbids any DPAPI prompt, so an operation that would need user interaction fails instead
        /// of showing UI.
        /// </summary>
        private const int CRYPTPROTECT_UI_FORBIDDEN = 0x1;

        /// <summary>
        /// Mirrors the native DATA_BLOB layout: a byte count followed by a pointer, and the field
        /// order must stay as is.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct DataBlob
        {
            public int cbData;
            public IntPtr pbData;
        }

        [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool CryptProtectData(
            ref DataBlob pDataIn, string szDataDescr,
            ref DataBlob pOptionalEntropy, IntPtr pvReserved,
            IntPtr pPromptStruct, int dwFlags, ref DataBlob pDataOut);

        [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool CryptUnprotectData(
            ref DataBlob pDataIn, IntPtr ppszDataDescr,
            ref DataBlob pOptionalEntropy, IntPtr pvReserved,
            IntPtr pPromptStruct, int dwFlags, ref DataBlob pDataOut);

        [DllImport("kernel32.dll")]
        private static extern IntPtr LocalFree(IntPtr hMem);

        /// <summary>
        /// Only Win32NT platforms are accepted, because crypt32 and kernel32 exist only on Windows.
        /// </summary>
        public static bool Supported
        {
            get { return Environment.OSVersion.Platform == PlatformID.Win32NT; }
        }

        public static byte[] Protect(string key, byte[] entropy = null)
        {
            if (!Supported) { throw new PlatformNotSupportedException(); }
            // A null key is protected as an empty string; the plaintext bytes are cleared in
            // finally whether Run returns or throws.
            var plain = Encoding.UTF8.GetBytes(key ?? "");
            try { return Run(plain, entropy ?? DefaultEntropy, true); }
            finally { Array.Clear(plain, 0, plain.Length); }
        }

        public static string TryUnprotect(byte[] blob, byte[] entropy = null)
        {
            if (!Supported || blob == null || blob.Length == 0) { return null; }
            byte[] raw = null;
            try
            {
                // No flags select machine scope, so the blob is tied to the current user; a DPAPI
                // failure throws inside Run and is caught below, so a foreign or damaged blob
                // gives null.
                raw = Run(blob, entropy ?? DefaultEntropy, false);
                return Encoding.UTF8.GetString(raw);
            }
            catch (Exception) { return null; }
            finally { if (raw != null) { Array.Clear(raw, 0, raw.Length); } }
        }

        /// <summary>
        /// Goes through AtomicFile, so an existing blob file is swapped only after the new bytes
        /// are fully written.
        /// </summary>
        public static void WriteFile(string path, byte[] blob) { AtomicFile.Write(path, blob); }

        /// <summary>
        /// A missing file and a read error both give null, and TryUnprotect also maps a null blob
        /// to null.
        /// </summary>
        public static byte[] ReadFile(string path)
        {
            try { return System.IO.File.Exists(path) ? System.IO.File.ReadAllBytes(path) : null; }
            catch (Exception) { return null; }
        }

        private static byte[] Run(byte[] input, byte[] entropy, bool protect)
        {
            // Pinned so the garbage collector cannot move the arrays while native code reads them
            // through raw pointers.
            var pin = GCHandle.Alloc(input, GCHandleType.Pinned);
            var pinEnt = GCHandle.Alloc(entropy, GCHandleType.Pinned);
            var output = new DataBlob();
            try
            {
                var inBlob = new DataBlob { cbData = input.Length, pbData = pin.AddrOfPinnedObject() };
                var entBlob = new DataBlob { cbData = entropy.Length, pbData = pinEnt.AddrOfPinnedObject() };
                bool ok = protect
                    ? CryptProtectData(ref inBlob, null, ref entBlob, IntPtr.Zero, IntPtr.Zero,
                        CRYPTPROTECT_UI_FORBIDDEN, ref output)
                    : CryptUnprotectData(ref inBlob, IntPtr.Zero, ref entBlob, IntPtr.Zero, IntPtr.Zero,
                        CRYPTPROTECT_UI_FORBIDDEN, ref output);
                // Throws rather than returning, so the finally block below still cleans up, and
                // callers decide whether to surface the failure.
                if (!ok) { throw new InvalidOperationException("dpapi"); }
                var result = new byte[output.cbData];
                Marshal.Copy(output.pbData, result, 0, output.cbData);
                return result;
            }
            finally
            {
                // DPAPI allocates the output with LocalAlloc, so it must be released with
                // LocalFree; it is zeroed byte by byte first so decrypted key bytes do not stay in
                // freed memory.
                if (output.pbData != IntPtr.Zero)
                {
                    for (int i = 0; i < output.cbData; i++)
                    {
                        Marshal.WriteByte(output.pbData, i, 0);
                    }
                    LocalFree(output.pbData);
                }
                // Handles are released only after the native call has finished with the pinned
                // addresses.
                pin.Free();
                pinEnt.Free();
            }
        }
    }
}
