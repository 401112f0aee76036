/*
 * Encrypts and decrypts strings with Windows DPAPI in the current user's scope and mixes an
 * entropy string into the key, so a blob only opens for the same user with the same entropy. Both
 * public methods go through Run, which pins the byte arrays and hands them to crypt32 as DataBlob
 * structs. Run then copies the native result into a managed array. ProtectString lets any failure
 * propagate, while TryUnprotectString maps four failure types to null.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace EvleDor.Core.Infra;

/// <summary>
/// User-context DPAPI (<c>CryptProtectData</c> with <c>CRYPTPROTECT_UI_FORBIDDEN</c>) with an
/// op-specific UTF-8 entropy.
///
/// Strings in, base64 out — callers keep their own file format unchanged. Entropy-mismatch /
/// corrupt input ⇒ null, never a crash.
/// </summary>
public static class UserDpapi
{
    private const Int32 CRYPTPROTECT_UI_FORBIDDEN = 1;

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern Boolean CryptProtectData(
        ref DataBlob pDataIn, String szDataDescr, ref DataBlob pOptionalEntropy,
        IntPtr pvReserved, IntPtr pPromptStruct, Int32 dwFlags, ref DataBlob pDataOut);

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern Boolean CryptUnprotectData(
        ref DataBlob pDataIn, IntPtr ppszDataDescr, ref DataBlob pOptionalEntropy,
        IntPtr pvReserved, IntPtr pPromptStruct, Int32 dwFlags, ref DataBlob pDataOut);

    [DllImport("kernel32.dll")]
    private static extern IntPtr LocalFree(IntPtr hMem);

    /// <summary>
    /// Mirrors the native DATA_BLOB: a 32-bit byte count followed by a pointer, in that order,
    /// which sequential layout keeps.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct DataBlob
    {
        public Int32 cbData;
        public IntPtr pbData;
    }

    /// <summary>Protect with <c>CRYPTPROTECT_UI_FORBIDDEN</c>; returns base64.</summary>
    public static String ProtectString(String plain, String entropy)
    {
        // A null plain or entropy throws ArgumentNullException from GetBytes, and nothing here
        // catches it.
        Byte[] protectedBytes = Run(Encoding.UTF8.GetBytes(plain), entropy, protect: true);
        return Convert.ToBase64String(protectedBytes);
    }

    /// <summary>Unprotect base64 written by <see cref="ProtectString"/>; null on failure
    /// (entropy mismatch, corrupt/truncated input, DPAPI unavailable).</summary>
    public static String? TryUnprotectString(String protectedBase64, String entropy)
    {
        try
        {
            Byte[] protectedBytes = Convert.FromBase64String(protectedBase64);
            // An ArgumentNullException from a null argument is not among the caught types and
            // still escapes.
            return Encoding.UTF8.GetString(Run(protectedBytes, entropy, protect: false));
        }
        catch (FormatException) // truncated / corrupt base64
        {
            return null;
        }
        catch (InvalidOperationException) // CryptUnprotectData failed: wrong entropy or corrupt bytes
        {
            return null;
        }
        catch (DllNotFoundException) // not Windows
        {
            return null;
        }
        catch (EntryPointNotFoundException)
        {
            return null;
        }
    }

    private static Byte[] Run(Byte[] input, String entropy, Boolean protect)
    {
        Byte[] entropyBytes = Encoding.UTF8.GetBytes(entropy);
        // Pinning keeps the garbage collector from moving the arrays while native code holds their
        // addresses.
        GCHandle pinIn = GCHandle.Alloc(input, GCHandleType.Pinned);
        GCHandle pinEnt = GCHandle.Alloc(entropyBytes, GCHandleType.Pinned);
        DataBlob outBlob = default;
        try
        {
            DataBlob inBlob = new DataBlob { cbData = input.Length, pbData = pinIn.AddrOfPinnedObject() };
            DataBlob entBlob = new DataBlob { cbData = entropyBytes.Length, pbData = pinEnt.AddrOfPinnedObject() };
            Boolean ok = protect
                ? CryptProtectData(ref inBlob, null, ref entBlob, IntPtr.Zero, IntPtr.Zero,
                                   CRYPTPROTECT_UI_FORBIDDEN, ref outBlob)
                : CryptUnprotectData(ref inBlob, IntPtr.Zero, ref entBlob, IntPtr.Zero, IntPtr.Zero,
                                     CRYPTPROTECT_UI_FORBIDDEN, ref outBlob);
            // GetLastWin32Error is meaningful here because the imports set SetLastError = true.
            if (ok == false)
                throw new InvalidOperationException("DPAPI failed, error "
                    + Marshal.GetLastWin32Error());

            Byte[] result = new Byte[outBlob.cbData];
            Marshal.Copy(outBlob.pbData, result, 0, outBlob.cbData);
            return result;
        }
        finally
        {
            // DPAPI allocates the output buffer natively, so it is released with LocalFree.
            // outBlob starts as default, so nothing is freed when the call failed without
            // allocating.
            if (outBlob.pbData != IntPtr.Zero)
                LocalFree(outBlob.pbData);
            // Unpinned in finally, so a throw from DPAPI or Marshal.Copy never leaves the arrays
            // pinned.
            pinIn.Free();
            pinEnt.Free();
        }
    }
}
