/*
 * Stores the tunnel configuration encrypted with Windows DPAPI in a folder under the common
 * application data directory. Save locks down the folder's ACL, encrypts the normalized text and
 * writes it to a temporary file that then replaces or becomes the stored file. Load checks the
 * folder's owner and access rules, reads at most 100000 bytes, decrypts and validates again
 * through ConfigParser.Parse. Protect is the shared encrypt and decrypt step, and RejectLinks
 * refuses reparse points on the folder or file before either is used.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;

namespace BadassVpn
{
    public static class ConfigStore
    {
        public const string TunnelName = "BadassVPN";
        public static readonly string Folder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "BADASS-VPN");
        /// <summary>
        /// Engine installs the tunnel service from this path and matches it against the service's
        /// ImagePath.
        /// </summary>
        public static readonly string PathName = Path.Combine(Folder, "BadassVPN.conf.dpapi");

        /// <summary>
        /// Mirrors the native data blob that DPAPI takes and returns: a byte count followed by a
        /// pointer.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct Blob
        {
            public int Size;
            public IntPtr Data;
        }

        [DllImport("crypt32.dll", SetLastError=true, CharSet=CharSet.Unicode)]
        private static extern bool CryptProtectData(ref Blob input, string description,
            IntPtr entropy, IntPtr reserved, IntPtr prompt, uint flags, out Blob output);

        [DllImport("crypt32.dll", SetLastError=true, CharSet=CharSet.Unicode)]
        private static extern bool CryptUnprotectData(ref Blob input, out IntPtr description,
            IntPtr entropy, IntPtr reserved, IntPtr prompt, uint flags, out Blob output);

        [DllImport("kernel32.dll")]
        private static extern IntPtr LocalFree(IntPtr ptr);

        /// <summary>
        /// Encrypts when decrypt is false and decrypts when true. The input is copied to unmanaged
        /// memory for the call, and the result is copied back into a new managed array. Encryption
        /// tags the data with TunnelName as its description, and decryption refuses data whose
        /// description differs with InvalidDataException.
        /// </summary>
        public static byte[] Protect(byte[] input, bool decrypt)
        {
            Blob source = new Blob();
            Blob result = new Blob();
            IntPtr description = IntPtr.Zero;
            source.Size = input.Length;
            source.Data = Marshal.AllocHGlobal(input.Length);
            try
            {
                Marshal.Copy(input, 0, source.Data, input.Length);
                bool ok = decrypt ?
                    CryptUnprotectData(ref source, out description, IntPtr.Zero,
                        IntPtr.Zero, IntPtr.Zero, 1, out result) :
                    CryptProtectData(ref source, TunnelName, IntPtr.Zero,
                        IntPtr.Zero, IntPtr.Zero, 4 | 1, out result);
                // GetLastWin32Error is read right after the call so the failing call's error code
                // is kept.
                if (!ok)
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                if (decrypt && Marshal.PtrToStringUni(description) != TunnelName)
                    throw new InvalidDataException();
                byte[] output = new byte[result.Size];
                Marshal.Copy(result.Data, output, 0, output.Length);
                return output;
            }
            finally
            {
                // The copied input and the API's output are both zeroed before being freed, in
                // either direction and also when the call failed.
                for (int i = 0; i < source.Size; i++)
                    Marshal.WriteByte(source.Data, i, 0);
                Marshal.FreeHGlobal(source.Data);
                if (result.Data != IntPtr.Zero)
                {
                    for (int i = 0; i < result.Size; i++)
                        Marshal.WriteByte(result.Data, i, 0);
                    // Memory returned by DPAPI is released with LocalFree.
                    LocalFree(result.Data);
                }
                if (description != IntPtr.Zero)
                    LocalFree(description);
            }
        }

        /// <summary>
        /// Replaces the folder's ACL with a protected one: inheritance from the parent is cut
        /// without copying inherited rules, Administrators become owner, and only SYSTEM and
        /// Administrators get full control, inherited by subfolders and files. Load checks for this
        /// shape before reading.
        /// </summary>
        public static void SecureFolder()
        {
            Directory.CreateDirectory(Folder);
            // Checked after creation so a folder that already existed as a link is refused before
            // its ACL is changed.
            RejectLinks();
            DirectorySecurity security = new DirectorySecurity();
            security.SetAccessRuleProtection(true, false);
            security.SetOwner(new SecurityIdentifier(
                WellKnownSidType.BuiltinAdministratorsSid, null));
            foreach (WellKnownSidType sid in new[] { WellKnownSidType.LocalSystemSid,
                                                     WellKnownSidType.BuiltinAdministratorsSid })
                security.AddAccessRule(new FileSystemAccessRule(
                    new SecurityIdentifier(sid, null), FileSystemRights.FullControl,
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                    PropagationFlags.None, AccessControlType.Allow));
            Directory.SetAccessControl(Folder, security);
        }

        /// <summary>
        /// Refuses the folder or the stored file when either is a reparse point, such as a symbolic
        /// link or junction, so a path that points elsewhere is not read or written.
        /// </summary>
        private static void RejectLinks()
        {
            if (Directory.Exists(Folder) &&
                (File.GetAttributes(Folder) & FileAttributes.ReparsePoint) != 0)
                throw new IOException();
            if (File.Exists(PathName) &&
                (File.GetAttributes(PathName) & FileAttributes.ReparsePoint) != 0)
                throw new IOException();
        }

        /// <summary>
        /// Returns null when no file exists. Otherwise it throws UnauthorizedAccessException for an
        /// unexpected owner or rule, InvalidDataException for an oversized file or a foreign
        /// description, and FormatException from Parse for invalid text.
        /// </summary>
        public static SafeConfig Load()
        {
            RejectLinks();
            if (!File.Exists(PathName))
                return null;
            // The folder must be as SecureFolder leaves it: owned by Administrators, with rules for
            // SYSTEM and Administrators only, so a file planted before any save is refused.
            DirectorySecurity security = Directory.GetAccessControl(Folder);
            SecurityIdentifier system = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
            SecurityIdentifier administrators = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
            if (!administrators.Equals(security.GetOwner(typeof(SecurityIdentifier))))
                throw new UnauthorizedAccessException();
            // Explicit and inherited rules are both returned here, so an inherited rule for any
            // other account also fails the check.
            foreach (FileSystemAccessRule rule in security.GetAccessRules(true, true, typeof(SecurityIdentifier)))
                if (!system.Equals(rule.IdentityReference) && !administrators.Equals(rule.IdentityReference))
                    throw new UnauthorizedAccessException();
            byte[] protectedBytes;
            using (FileStream input = new FileStream(PathName, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // The limit is checked on the reported length and again while reading, since the
                // file can change between the two.
                if (input.Length > 100000)
                    throw new InvalidDataException();
                using (MemoryStream stored = new MemoryStream())
                {
                    byte[] block = new byte[4096];
                    int bytes;
                    while ((bytes = input.Read(block, 0, block.Length)) > 0)
                    {
                        if (stored.Length + bytes > 100000)
                            throw new InvalidDataException();
                        stored.Write(block, 0, bytes);
                    }
                    protectedBytes = stored.ToArray();
                }
            }
            byte[] plain = Protect(protectedBytes, true);
            try
            {
                // The decrypted text goes through Parse again, so a stored file must meet the same
                // rules as an imported one and yields a full SafeConfig.
                return ConfigParser.Parse(new UTF8Encoding(false, true).GetString(plain));
            }
            finally
            {
                Array.Clear(plain, 0, plain.Length);
            }
        }

        public static void Save(SafeConfig config)
        {
            SecureFolder();
            // Only the normalized Text is stored, not the caller's original input.
            byte[] input = Encoding.UTF8.GetBytes(config.Text);
            byte[] stored;
            try { stored = Protect(input, false); }
            finally { Array.Clear(input, 0, input.Length); }
            // A random name in the same folder keeps the final step a rename within one volume,
            // and the new file picks up the folder's inherited rules.
            string temp = Path.Combine(Folder, Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                using (FileStream output = new FileStream(temp, FileMode.CreateNew,
                    FileAccess.Write, FileShare.None))
                {
                    output.Write(stored, 0, stored.Length);
                    // Flush(true) writes the data through to disk before the rename.
                    output.Flush(true);
                }
                // File.Replace needs an existing destination, so File.Move covers the first save.
                if (File.Exists(PathName))
                    File.Replace(temp, PathName, null);
                else
                    File.Move(temp, PathName);
            }
            finally
            {
                // After a failure the temp file is removed; after a successful move or replace it
                // no longer exists.
                if (File.Exists(temp))
                    File.Delete(temp);
            }
        }
    }
}
