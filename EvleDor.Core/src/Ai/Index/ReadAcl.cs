using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;

namespace EvleDor.Core.Ai.Index
{
    internal static class ReadAcl
    {
        // ACE rights (winnt.h):
        private const uint FileReadData = 0x1;
        private const uint GenericAll = 0x10000000;
        private const uint GenericRead = 0x80000000;
        private const uint MaximumAllowed = 0x02000000;

        // GetNamedSecurityInfoW object type and requested information, by value.
        private const int SeFileObject = 1;
        private const uint DaclSecurityInformation = 0x00000004;
        private const uint SddlRevision1 = 1;

        // MSDN GetNamedSecurityInfoW — only the security descriptor is requested; the
        // owner, group, DACL and SACL pointers are passed as null. The descriptor is
        // LocalAlloc'd and released with LocalFree below.
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern uint GetNamedSecurityInfoW(
            string pObjectName,
            int objectType,
            uint securityInfo,
            nint ppsidOwner,
            nint ppsidGroup,
            nint ppDacl,
            nint ppSacl,
            out nint ppSecurityDescriptor);

        // MSDN ConvertSecurityDescriptorToStringSecurityDescriptorW — returns a
        // LocalAlloc'd wide-string SDDL the caller frees with LocalFree.
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool ConvertSecurityDescriptorToStringSecurityDescriptorW(
            nint securityDescriptor,
            uint requestedStringSdRevision,
            uint securityInformation,
            out nint stringSecurityDescriptor,
            out uint length);

        // MSDN LocalFree — releases the SD and the SDDL buffer regardless of outcome.
        [DllImport("kernel32.dll")]
        private static extern nint LocalFree(nint hMem);

        internal sealed class ReaderSet
        {
            internal bool Everyone;
            internal readonly HashSet<string> Allowed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            internal readonly HashSet<string> Denied = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }

        internal static ReaderSet Readers(string path)
        {
            try
            {
                string sddl = SddlOf(path);
                // null == could not read the SD; the caller treats that as strictly less trusted.
                return sddl == null ? null : Parse(sddl);
            }
            catch (Exception)
            {
                return null;
            }
        }

        // Reader-set containment: every reader the file denies must also be denied at the
        // root, and every reader the root allows (and does not deny) must also be allowed
        // by the file. False when either set is missing.
        internal static bool CoversRoot(ReaderSet file, ReaderSet root)
        {
            if (file == null || root == null) return false;
            // A denial on the file that the root lacks hides the file from someone the root lets
            // read, so containment fails before any allow is checked.
            foreach (string readerSid in file.Denied)
                if (!root.Denied.Contains(readerSid)) return false;
            // Checked only after denies: a file open to everyone still fails if it denies a reader
            // the root does not deny.
            if (file.Everyone) return true;
            // The file lacks the everyone shortcut here, so a root open to everyone has readers
            // the file cannot be shown to cover.
            if (root.Everyone) return false;
            // A file readable by Everyone covers any root reader. A file readable by
            // authenticated users covers every root reader except Everyone and
            // anonymous logon.
            bool fileReadsAsWorld = file.Allowed.Contains("WD")
                || file.Allowed.Contains("S-1-1-0");
            bool fileReadsAsAuth = file.Allowed.Contains("AU")
                || file.Allowed.Contains("S-1-5-11");
            foreach (string readerSid in root.Allowed)
                if (!root.Denied.Contains(readerSid)
                    && !file.Allowed.Contains(readerSid)
                    && !fileReadsAsWorld)
                {
                    // Authenticated users stand in for any named account, but not for Everyone or
                    // anonymous logon, which include unauthenticated callers.
                    if (fileReadsAsAuth && !IsWorldOrAnonymous(readerSid)) continue;
                    return false;
                }
            return true;
        }

        // ── SDDL parsing — testable, so every part of the rule gets checked ──────────────

        // Everyone (WD / S-1-1-0) or anonymous logon (AN / S-1-5-7).
        private static bool IsWorldOrAnonymous(string t)
        {
            return t.Equals("WD", StringComparison.OrdinalIgnoreCase)
                || t.Equals("S-1-1-0", StringComparison.OrdinalIgnoreCase)
                || t.Equals("AN", StringComparison.OrdinalIgnoreCase)
                || t.Equals("S-1-5-7", StringComparison.OrdinalIgnoreCase);
        }

        // D:PAI(A;OICI;FA;;;S-1-1-0)(A;ID;FA;;;BA) → the set of sids allowed FileReadData
        // (directly or via generic or maximum-allowed rights) and the set denied it.
        // Inherit-only entries are skipped. No DACL, or NO_ACCESS_CONTROL, means
        // everyone. Returns null on anything unrecognisable — null suppresses.
        internal static ReaderSet Parse(string sddl)
        {
            ReaderSet set = new ReaderSet();
            int d = sddl.IndexOf("D:", StringComparison.Ordinal);
            // The search is for the first "D:" anywhere, so the text before it is not checked to
            // be a DACL marker.
            if (d < 0) { set.Everyone = true; return set; }      // no DACL → no deny → everyone
            int start = d + 2;
            // The DACL runs up to a following SACL section, or to the end; with DACL-only
            // information requested there is usually no "S:".
            int sEnd = sddl.IndexOf("S:", start, StringComparison.Ordinal);
            if (sEnd < 0) sEnd = sddl.Length;
            string dacl = sddl.Substring(start, sEnd - start);
            // The DACL control flags (P, AI, AR) may precede the null-DACL marker.
            int firstAce = dacl.IndexOf('(');
            string daclFlags = firstAce < 0 ? dacl : dacl.Substring(0, firstAce);
            if (daclFlags.IndexOf("NO_ACCESS_CONTROL", StringComparison.Ordinal) >= 0)
            { set.Everyone = true; return set; }
            int i = 0;
            while (i < dacl.Length)
            {
                int open = dacl.IndexOf('(', i);
                if (open < 0) break;
                int close = dacl.IndexOf(')', open);
                // An unterminated entry makes the whole set unknown rather than partial, since a
                // dropped deny would widen the readers.
                if (close < 0) return null;
                string[] a = dacl.Substring(open + 1, close - open - 1).Split(';');
                i = close + 1;
                // An SDDL ACE has six fields: type, flags, rights, object guid, inherit guid, sid.
                if (a.Length < 6) return null;
                string type = a[0], flags = a[1], rights = a[2], sid = a[5];
                // An empty SID cannot be matched against the root, so the DACL is
                // treated as unrecognisable.
                if (sid.Length == 0) return null;
                if (HasFlag(flags, "IO")) continue;              // inherit-only: examines no object
                uint? mask = MaskOf(rights);
                if (mask == null) return null;
                // Only entries touching read data, generic read, generic all or maximum allowed
                // matter; a write-only grant neither adds nor removes a reader.
                if ((mask.Value & (FileReadData | GenericRead | GenericAll | MaximumAllowed)) == 0) continue;
                // Object and callback variants count like plain allow and deny entries; any other
                // type, such as audit, is ignored.
                if (type == "A" || type == "XA" || type == "OA") set.Allowed.Add(sid);
                else if (type == "D" || type == "XD" || type == "OD") set.Denied.Add(sid);
            }
            return set;
        }

        private static bool HasFlag(string flags, string code)
        {
            // Flags are read as two-letter codes at even offsets, so "OICIIO" matches "IO" at
            // offset 4; an odd trailing character is ignored.
            for (int i = 0; i + 1 < flags.Length; i += 2)
                if (string.CompareOrdinal(flags, i, code, 0, 2) == 0) return true;
            return false;
        }

        // Access-mask codes an SDDL rights field can carry.
        private static readonly Dictionary<string, uint> RightCodes = new Dictionary<string, uint>(StringComparer.Ordinal)
        {
            ["GA"] = 0x10000000, ["GR"] = 0x80000000, ["GW"] = 0x40000000, ["GX"] = 0x20000000,
            ["FA"] = 0x001F01FF, ["FR"] = 0x00120089, ["FW"] = 0x00120116, ["FX"] = 0x001200A0,
            ["KA"] = 0x000F003F, ["KR"] = 0x00020019, ["KW"] = 0x00020006, ["KX"] = 0x00020019,
            ["RC"] = 0x00020000, ["SD"] = 0x00010000, ["WD"] = 0x00040000, ["WO"] = 0x00080000,
            ["CC"] = 1, ["DC"] = 2, ["LC"] = 4, ["SW"] = 8, ["RP"] = 16, ["WP"] = 32,
            ["DT"] = 64, ["LO"] = 128, ["CR"] = 0x00000100,
            // NR/NW/NX apply to SACLs only — meaningless in a DACL, so parsing NONE as a
            // grant would only over-suppress. Modelled as no-ops, not silently omitted.
            ["NR"] = 0, ["NW"] = 0, ["NX"] = 0,
        };

        private static uint? MaskOf(string rights)
        {
            // "0x1200a9" hex or a decimal value; else the concatenation of 2-letter codes.
            if (rights.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            {
                uint v;
                if (!uint.TryParse(rights.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out v)) return null;
                return v;
            }
            // A leading digit means a plain decimal mask, e.g. "1179785"; anything not parseable
            // as uint, including overflow, yields null.
            if (rights.Length > 0 && char.IsDigit(rights[0]))
            {
                uint v;
                if (!uint.TryParse(rights, NumberStyles.Integer, CultureInfo.InvariantCulture, out v)) return null;
                return v;
            }
            // Code strings are pairs, so an odd length cannot be valid; e.g. "FRWD" becomes
            // 0x00120089 | 0x00040000.
            if (rights.Length % 2 != 0) return null;
            uint m = 0;
            for (int k = 0; k < rights.Length; k += 2)
            {
                uint bit;
                if (!RightCodes.TryGetValue(rights.Substring(k, 2), out bit)) return null;
                m |= bit;
            }
            return m;
        }

        // ── win32 boundary ───────────────────────────────────────────────────────────────

        // Swappable for the tests, which supply SDDL without touching the real system.
        internal static Func<string, string> SddlOf = ReadSddl;

        // Reads the DACL of `path` as SDDL; null off Windows or on any failure.
        private static string ReadSddl(string path)
        {
            if (Environment.OSVersion.Platform != PlatformID.Win32NT || string.IsNullOrEmpty(path)) return null;
            string p = path;
            // Long paths get the extended-length prefix:
            // raw "\\?\C:\…" for drive paths; UNC paths own the "UNC\" segment.
            if (p.Length >= 248 && !p.StartsWith("\\\\?\\", StringComparison.Ordinal))
                p = p.StartsWith("\\\\", StringComparison.Ordinal)
                    ? "\\\\?\\UNC\\" + p.Substring(2) : "\\\\?\\" + p;
            IntPtr sd = IntPtr.Zero, buf = IntPtr.Zero;
            try
            {
                if (GetNamedSecurityInfoW(p, SeFileObject, DaclSecurityInformation,
                    IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, out sd) != 0u
                    || sd == IntPtr.Zero) return null;
                uint len;
                if (!ConvertSecurityDescriptorToStringSecurityDescriptorW(sd, SddlRevision1,
                    DaclSecurityInformation, out buf, out len)) return null;
                return Marshal.PtrToStringUni(buf);
            }
            finally
            {
                // Both buffers come from LocalAlloc and are freed on every path, including the
                // early returns.
                if (buf != IntPtr.Zero) LocalFree(buf);
                if (sd != IntPtr.Zero) LocalFree(sd);
            }
        }
    }
}
