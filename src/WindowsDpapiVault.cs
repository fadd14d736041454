/*
 * Encrypts and decrypts a keystore passphrase with user-scoped DPAPI by calling crypt32 directly.
 * Both directions derive the same entropy from the keystore path and copy their inputs into
 * unmanaged blobs. They call the native function, copy its output into a managed array, and free
 * every buffer in a finally block. Input and entropy buffers come from AllocHGlobal and are
 * released with FreeHGlobal, while the output buffer is allocated by Windows and released with
 * LocalFree.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace SanDesktop;

/// <summary>
/// Stores the passphrase for a keystore at rest, encrypted by Windows DPAPI
/// (Crypt32 `CryptProtectData`/`CryptUnprotectData`) — the same user-scoped
/// ("current user") protection Windows uses for its own stored secrets.
/// </summary>
internal static class WindowsDpapiVault
{
    /// <summary>
    /// Makes DPAPI fail rather than show any prompt, so these calls never wait on user interaction.
    /// </summary>
    private const uint CryptProtectUiForbidden = 0x1;

    [DllImport("crypt32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CryptProtectData(
        ref DataBlob pDataIn,
        string szDataDescr,
        ref DataBlob pOptionalEntropy,
        nint pvReserved,
        nint pPromptStruct,
        uint dwFlags,
        out DataBlob pDataOut);

    [DllImport("crypt32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CryptUnprotectData(
        ref DataBlob pDataIn,
        nint ppszDataDescr,
        ref DataBlob pOptionalEntropy,
        nint pvReserved,
        nint pPromptStruct,
        uint dwFlags,
        out DataBlob pDataOut);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint LocalFree(nint hMem);

    [StructLayout(LayoutKind.Sequential)]
    private struct DataBlob
    {
        public int cbData;
        public nint pbData;
    }

    private static byte[] EntropyFor(string keystorePath)
    {
        // The path is made absolute and lower-cased before hashing, so relative or differently
        // cased spellings of one location yield the same 32-byte entropy, while any other location
        // yields different entropy.
        var normalizedPath = Path.GetFullPath(keystorePath);
        return SHA256.HashData(Encoding.UTF8.GetBytes($"SAN-DESKTOP-DPAPI-V1|{normalizedPath.ToLowerInvariant()}"));
    }

    /// <summary>
    /// Copies the bytes into unmanaged memory, and the caller must release pbData with FreeHGlobal.
    /// </summary>
    private static DataBlob AllocBlob(byte[] data)
    {
        var ptr = Marshal.AllocHGlobal(data.Length);
        Marshal.Copy(data, 0, ptr, data.Length);
        return new DataBlob { cbData = data.Length, pbData = ptr };
    }

    /// <summary>Encrypts a passphrase so that only the current Windows user
    /// (on this machine) can recover it. The keystore file path itself
    /// is mixed in as entropy, so decryption fails if the keystore is
    /// moved to a different path.</summary>
    public static byte[] ProtectForCurrentUser(string passphrase, string keystorePath)
    {
        var plaintext = Encoding.UTF8.GetBytes(passphrase);
        var entropy = EntropyFor(keystorePath);
        var inBlob = AllocBlob(plaintext);
        var entropyBlob = AllocBlob(entropy);
        // Starts zeroed so the finally block can tell whether Windows allocated an output buffer
        // that needs LocalFree.
        var outBlob = default(DataBlob);
        try
        {
            if (!CryptProtectData(ref inBlob, "SAN Testnet Wallet Unlock", ref entropyBlob, IntPtr.Zero, IntPtr.Zero, CryptProtectUiForbidden, out outBlob))
            {
                throw new CryptographicException($"Windows DPAPI protect failed (Win32 error {Marshal.GetLastWin32Error()}).");
            }
            // cbData gives the ciphertext length, so the copy takes exactly the bytes Windows
            // produced.
            var result = new byte[outBlob.cbData];
            Marshal.Copy(outBlob.pbData, result, 0, outBlob.cbData);
            return result;
        }
        finally
        {
            // Wipes the managed plaintext copy whether or not protection succeeded.
            CryptographicOperations.ZeroMemory(plaintext);
            Marshal.FreeHGlobal(inBlob.pbData);
            Marshal.FreeHGlobal(entropyBlob.pbData);
            if (outBlob.pbData != IntPtr.Zero)
            {
                LocalFree(outBlob.pbData);
            }
        }
    }

    public static string UnprotectForCurrentUser(byte[] protectedBytes, string keystorePath)
    {
        var entropy = EntropyFor(keystorePath);
        var inBlob = AllocBlob(protectedBytes);
        var entropyBlob = AllocBlob(entropy);
        var outBlob = default(DataBlob);
        try
        {
            // Throws when the data was protected by another user or with entropy from a different
            // keystore path.
            if (!CryptUnprotectData(ref inBlob, IntPtr.Zero, ref entropyBlob, IntPtr.Zero, IntPtr.Zero, CryptProtectUiForbidden, out outBlob))
            {
                throw new CryptographicException($"Windows DPAPI unprotect failed (Win32 error {Marshal.GetLastWin32Error()}).");
            }
            var bytes = new byte[outBlob.cbData];
            try
            {
                Marshal.Copy(outBlob.pbData, bytes, 0, outBlob.cbData);
                return Encoding.UTF8.GetString(bytes);
            }
            finally
            {
                // Wipes the decrypted byte copy once it is decoded, on both success and failure.
                CryptographicOperations.ZeroMemory(bytes);
            }
        }
        finally
        {
            Marshal.FreeHGlobal(inBlob.pbData);
            Marshal.FreeHGlobal(entropyBlob.pbData);
            if (outBlob.pbData != IntPtr.Zero)
            {
                LocalFree(outBlob.pbData);
            }
        }
    }
}
