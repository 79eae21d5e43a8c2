/*
 * Encrypts strings for the current Windows user through DPAPI via P/Invoke. Protect turns text
 * into UTF-8 bytes, encrypts them and returns base64. Unprotect reverses those steps and returns
 * an empty string on any failure. Both share Run, which copies the bytes into unmanaged memory,
 * calls the API with prompts forbidden, copies the result back and frees both buffers.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace OldSnap.Core;

/// <summary>
/// Encryption tied to the Windows user (DPAPI), to keep a secret on
/// disk without it being plain text.
/// </summary>
public static class Secret
{
    /// <summary>
    /// Sequential layout keeps the native order of a byte count followed by a pointer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct DATA_BLOB
    {
        public int cbData;
        public nint pbData;
    }

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptProtectData(
        ref DATA_BLOB dataIn, string descr, nint entropy, nint reserved,
        nint prompt, int flags, ref DATA_BLOB dataOut);

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptUnprotectData(
        ref DATA_BLOB dataIn, nint descr, nint entropy, nint reserved,
        nint prompt, int flags, ref DATA_BLOB dataOut);

    [DllImport("kernel32.dll")]
    private static extern nint LocalFree(nint mem);

    private const int CRYPTPROTECT_UI_FORBIDDEN = 0x1;

    public static string Protect(string plain)
    {
        // Empty or null input maps to "" without calling DPAPI, so it round-trips.
        if (string.IsNullOrEmpty(plain)) return "";
        byte[] data = Encoding.UTF8.GetBytes(plain);
        byte[] outBytes = Run(data, true);
        return Convert.ToBase64String(outBytes);
    }

    public static string Unprotect(string b64)
    {
        if (string.IsNullOrEmpty(b64)) return "";
        try
        {
            byte[] data = Convert.FromBase64String(b64);
            byte[] outBytes = Run(data, false);
            return Encoding.UTF8.GetString(outBytes);
        }
        catch
        {
            // Bad base64 and decryption failures, such as a blob from another user, also end here,
            // so callers cannot tell them from a stored empty value.
            return "";
        }
    }

    private static byte[] Run(byte[] data, bool protect)
    {
        var blobIn = new DATA_BLOB { cbData = data.Length, pbData = Marshal.AllocHGlobal(data.Length) };
        DATA_BLOB blobOut = default;
        try
        {
            Marshal.Copy(data, 0, blobIn.pbData, data.Length);

            bool ok = protect
                ? CryptProtectData(ref blobIn, "OldSnap", 0, 0, 0, CRYPTPROTECT_UI_FORBIDDEN, ref blobOut)
                : CryptUnprotectData(ref blobIn, 0, 0, 0, 0, CRYPTPROTECT_UI_FORBIDDEN, ref blobOut);

            // On failure blobOut stays default, and finally skips LocalFree.
            if (!ok) throw new InvalidOperationException("DPAPI");
            byte[] outBytes = new byte[blobOut.cbData];
            Marshal.Copy(blobOut.pbData, outBytes, 0, blobOut.cbData);
            return outBytes;
        }
        finally
        {
            Marshal.FreeHGlobal(blobIn.pbData);
            // The API allocates the output buffer, so it is released with LocalFree, and a zero
            // pointer means nothing was allocated.
            if (blobOut.pbData != 0) LocalFree(blobOut.pbData);
        }
    }
}
