/*
 * Converts between SecureString and plain strings, and encrypts text for storage with AES-GCM
 * under a per-user master key. The key is generated once and written as Base64 to a file under the
 * user's local application data folder. It is loaded lazily on the first EncryptString or
 * DecryptString call, and every later call in the process shares it. EncryptString writes a
 * prefixed Base64 blob of nonce, tag and ciphertext. DecryptString reads that format back, falls
 * back to DPAPI for unprefixed input on Windows, and turns any failure inside it into an empty
 * SecureString.
 */
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Text;

namespace Dormetia.Core.Extensions;

[SuppressUnmanagedCodeSecurity]
public static class SecureStringExtensions
{
    /// <summary>
    /// Prefix for ciphertext produced by <see cref="EncryptString"/>.
    /// Legacy data carries no prefix and uses Windows DPAPI.
    /// </summary>
    private const string VersionPrefix = "AXV2:";

    /// <summary>
    /// 32 bytes selects AES-256; a stored key of any other length is rejected on load.
    /// </summary>
    private const int KeySizeBytes = 32;

    private static readonly byte[] LegacyEntropy = Encoding.Unicode.GetBytes("Dormetia");

    /// <summary>
    /// These resolve to 12 and 16 bytes, which fix the offsets DecryptString slices the blob by.
    /// </summary>
    private static readonly int NonceSizeBytes = AesGcm.NonceByteSizes.MaxSize;
    private static readonly int TagSizeBytes = AesGcm.TagByteSizes.MaxSize;

    /// <summary>
    /// Lazy in its default thread mode runs LoadOrCreateMasterKey at most once per process; if the
    /// loader throws, that exception is cached and rethrown on every later access.
    /// </summary>
    private static readonly Lazy<byte[]> MasterKey = new(LoadOrCreateMasterKey);

    public static string ToUnsecuredString(this SecureString secureString)
    {
        // Null and empty both give string.Empty, so callers such as EncryptString need no null
        // check.
        if (secureString is null || secureString.Length == 0)
        {
            return string.Empty;
        }

        IntPtr ptr = IntPtr.Zero;
        try
        {
            // The characters are copied into an unmanaged BSTR; the finally block zeroes and frees
            // it even if building the managed string fails.
            ptr = Marshal.SecureStringToBSTR(secureString);
            return Marshal.PtrToStringBSTR(ptr);
        }
        finally
        {
            if (ptr != IntPtr.Zero)
            {
                Marshal.ZeroFreeBSTR(ptr);
            }
        }
    }

    /// <summary>
    /// The destination is cleared first, so its content is replaced, not appended to; a null
    /// destination throws at Clear, while a null source copies nothing.
    /// </summary>
    public static void CopyInto(this SecureString source, SecureString destination)
    {
        // Clear destination and copy characters from source
        destination.Clear();
        string sourceString = source.ToUnsecuredString();
        foreach (char c in sourceString)
        {
            destination.AppendChar(c);
        }
    }

    public static SecureString ToSecuredString(this string plainString)
    {
        // Null or empty input gives a new, empty SecureString, never null.
        if (string.IsNullOrEmpty(plainString))
        {
            return new SecureString();
        }

        SecureString secureString = new SecureString();
        foreach (char c in plainString)
        {
            secureString.AppendChar(c);
        }

        return secureString;
    }

    private static string KeyFilePath()
    {
        string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Dormetia");
        Directory.CreateDirectory(folder);
        return Path.Combine(folder, "secret.key");
    }

    private static byte[] LoadOrCreateMasterKey()
    {
        string path = KeyFilePath();
        // The key is drawn before it is known whether the file exists; it is discarded when an
        // earlier run or another process already created one.
        byte[] newKey = RandomNumberGenerator.GetBytes(KeySizeBytes);

        try
        {
            // Atomic create-if-absent avoids a read-then-create race between processes.
            using var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
            // The file holds the key as Base64 text: 32 bytes become 44 characters.
            byte[] encoded = Encoding.ASCII.GetBytes(Convert.ToBase64String(newKey));
            stream.Write(encoded, 0, encoded.Length);

            // Outside Windows the file is narrowed to owner read and write; a failure there is
            // ignored and the new key is still returned.
            if (!OperatingSystem.IsWindows())
            {
                try
                {
                    File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
                }
                catch
                {
                }
            }

            return newKey;
        }
        catch (IOException)
        {
            // The key file already exists – use its key.
            byte[] existing = Convert.FromBase64String(File.ReadAllText(path).Trim());
            if (existing.Length == KeySizeBytes)
            {
                return existing;
            }

            throw new InvalidOperationException($"Dormetia master key file at '{path}' is corrupt (unexpected length).");
        }
    }

    public static string EncryptString(this SecureString input)
    {
        // UTF-16 little-endian, matching the decoding in DecryptString. Each call draws a fresh
        // nonce, so the same text encrypts differently every time. For example, "abc" is 6 bytes,
        // giving a 12 + 16 + 6 = 34-byte blob and 48 Base64 characters after the prefix.
        byte[] plaintext = Encoding.Unicode.GetBytes(input.ToUnsecuredString());
        byte[] nonce = RandomNumberGenerator.GetBytes(NonceSizeBytes);
        byte[] tag = new byte[TagSizeBytes];
        byte[] ciphertext = new byte[plaintext.Length];

        using (var aesGcm = new AesGcm(MasterKey.Value, TagSizeBytes))
        {
            aesGcm.Encrypt(nonce, plaintext, ciphertext, tag);
        }

        // DecryptString depends on exactly this order (nonce, tag, ciphertext) and these sizes.
        byte[] blob = new byte[nonce.Length + tag.Length + ciphertext.Length];
        Buffer.BlockCopy(nonce, 0, blob, 0, nonce.Length);
        Buffer.BlockCopy(tag, 0, blob, nonce.Length, tag.Length);
        Buffer.BlockCopy(ciphertext, 0, blob, nonce.Length + tag.Length, ciphertext.Length);

        return VersionPrefix + Convert.ToBase64String(blob);
    }

    public static SecureString DecryptString(this string encryptedData)
    {
        if (string.IsNullOrEmpty(encryptedData))
        {
            return new SecureString();
        }

        try
        {
            // This is an ordinal, case-sensitive match: only the exact prefix selects AES-GCM, and
            // anything else is treated as DPAPI data.
            if (encryptedData.StartsWith(VersionPrefix, StringComparison.Ordinal))
            {
                // A blob shorter than 28 bytes makes AsSpan throw, and the catch turns that into
                // an empty result.
                byte[] blob = Convert.FromBase64String(encryptedData[VersionPrefix.Length..]);
                ReadOnlySpan<byte> nonce = blob.AsSpan(0, NonceSizeBytes);
                ReadOnlySpan<byte> tag = blob.AsSpan(NonceSizeBytes, TagSizeBytes);
                ReadOnlySpan<byte> ciphertext = blob.AsSpan(NonceSizeBytes + TagSizeBytes);
                byte[] plaintext = new byte[ciphertext.Length];

                using (var aesGcm = new AesGcm(MasterKey.Value, TagSizeBytes))
                {
                    // A different master key or altered bytes fail the tag check and throw a
                    // CryptographicException, which is caught below.
                    aesGcm.Decrypt(nonce, ciphertext, tag, plaintext);
                }

                return Encoding.Unicode.GetString(plaintext).ToSecuredString();
            }

            // No prefix: legacy data protected with DPAPI.
            if (OperatingSystem.IsWindows())
            {
                // Outside Windows, unprefixed input skips this and falls through to the empty
                // result.
                return DecryptLegacyDpapi(encryptedData);
            }
        }
        catch
        {
            // Swallow – an empty SecureString is returned.
        }

        return new SecureString();
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static SecureString DecryptLegacyDpapi(string encryptedData)
    {
        // This uses CurrentUser scope with the fixed LegacyEntropy, so only data protected by the
        // same Windows user with the same entropy can be unprotected.
        byte[] dataBytes = ProtectedData.Unprotect(Convert.FromBase64String(encryptedData), LegacyEntropy, DataProtectionScope.CurrentUser);
        return Encoding.Unicode.GetString(dataBytes).ToSecuredString();
    }
}
