/*
 * Declares the Windows calls and handle types for signing with a certificate's private key through
 * either CNG (ncrypt) or the older CAPI (advapi32), after crypt32 reads the key's registration on
 * the certificate. Each SafeHandle subclass frees its handle with the matching native call, and
 * only when the caller owns it. The signing functions get a precomputed hash, not the data. The
 * ncrypt functions return a status code (0 on success) instead of setting the last Win32 error,
 * which is why only the crypt32 and advapi32 imports ask for SetLastError.
 */
namespace WelraRia.Agent.Firma.Nativo;

using System;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

// Le chiamate a crypt32.dll, ncrypt.dll e advapi32.dll usate per leggere la chiave registrata
// sul certificato, aprirla e firmare; le maniglie sono rilasciate con la chiamata propria.
internal static class Crypt32
{
    /// <summary>
    /// With pvData set to IntPtr.Zero, the Win32 API writes only the needed size into pcbData, so a
    /// caller can size a buffer first and then read into it.
    /// </summary>
    [DllImport("crypt32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool CertGetCertificateContextProperty(IntPtr pCertContext, uint dwPropId,
                                                                IntPtr pvData, ref uint pcbData);

    /// <summary>
    /// The ref overload passes the address of a value as pvParameters; the one below passes a plain
    /// pointer such as IntPtr.Zero. pfCallerFreeProvOrNCryptKey says whether the caller must free
    /// the returned handle, which maps onto the appartiene argument of the handle classes.
    /// </summary>
    [DllImport("crypt32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool CryptAcquireCertificatePrivateKey(IntPtr pCert, uint dwFlags, ref IntPtr pvParameters,
        out IntPtr phCryptProvOrNCryptKey, out uint pdwKeySpec, [MarshalAs(UnmanagedType.Bool)] out bool pfCallerFreeProvOrNCryptKey);

    [DllImport("crypt32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool CryptAcquireCertificatePrivateKey(IntPtr pCert, uint dwFlags, IntPtr pvParameters,
        out IntPtr phCryptProvOrNCryptKey, out uint pdwKeySpec, [MarshalAs(UnmanagedType.Bool)] out bool pfCallerFreeProvOrNCryptKey);
}

internal static class NCrypt
{
    /// <summary>
    /// The property name is marshalled as a UTF-16 string because of CharSet.Unicode.
    /// </summary>
    [DllImport("ncrypt.dll", CharSet = CharSet.Unicode)]
    public static extern int NCryptSetProperty(ManigliaNCrypt hObject, string pszProperty, byte[] pbInput,
                                               int cbInput, int dwFlags);

    /// <summary>
    /// The RSA PKCS#1 form: the padding structure names the hash algorithm.
    /// </summary>
    [DllImport("ncrypt.dll", CharSet = CharSet.Unicode)]
    public static extern int NCryptSignHash(ManigliaNCrypt hKey, ref BCRYPT_PKCS1_PADDING_INFO pPaddingInfo,
        byte[] pbHashValue, int cbHashValue, byte[] pbSignature, int cbSignature, out int pcbResult, int dwFlags);

    /// <summary>
    /// This form takes a raw pointer for the padding info, so IntPtr.Zero can be passed when a key
    /// needs no padding structure.
    /// </summary>
    [DllImport("ncrypt.dll", CharSet = CharSet.Unicode)]
    public static extern int NCryptSignHash(ManigliaNCrypt hKey, IntPtr pPaddingInfo,
        byte[] pbHashValue, int cbHashValue, byte[] pbSignature, int cbSignature, out int pcbResult, int dwFlags);

    /// <summary>
    /// Takes a raw IntPtr because ManigliaNCrypt.ReleaseHandle calls it with the handle field; 0
    /// means success.
    /// </summary>
    [DllImport("ncrypt.dll")]
    public static extern int NCryptFreeObject(IntPtr hObject);
}

internal static class Advapi32
{
    /// <summary>
    /// Taking the SafeHandle keeps the provider context from being released while the call runs.
    /// </summary>
    [DllImport("advapi32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool CryptSetProvParam(ManigliaProviderCapi hProv, int dwParam, byte[] pbData, int dwFlags);

    /// <summary>
    /// The marshaller builds the out ManigliaHashCapi through its private parameterless
    /// constructor, so the new hash is owned and destroyed later.
    /// </summary>
    [DllImport("advapi32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool CryptCreateHash(ManigliaProviderCapi hProv, int algid, IntPtr hKey, int dwFlags,
                                              out ManigliaHashCapi phHash);

    [DllImport("advapi32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool CryptSetHashParam(ManigliaHashCapi hHash, int dwParam, byte[] pbData, int dwFlags);

    /// <summary>
    /// pdwSigLen is in/out: it goes in as the buffer size and comes back as the signature length.
    /// </summary>
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool CryptSignHashW(ManigliaHashCapi hHash, int dwKeySpec, string szDescription, int dwFlags,
                                             byte[] pbSignature, ref int pdwSigLen);

    [DllImport("advapi32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool CryptReleaseContext(IntPtr hProv, int dwFlags);

    [DllImport("advapi32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool CryptDestroyHash(IntPtr hHash);
}

// Chiave NCrypt: liberata con NCryptFreeObject solo se appartiene al chiamante.
internal sealed class ManigliaNCrypt : SafeHandleZeroOrMinusOneIsInvalid
{
    /// <summary>
    /// The base constructor's argument is ownsHandle. When appartiene is false, ReleaseHandle is
    /// never called, so a key that the system keeps for the caller is not freed.
    /// </summary>
    public ManigliaNCrypt(IntPtr maniglia, bool appartiene) : base(appartiene) { SetHandle(maniglia); }

    protected override bool ReleaseHandle() => NCrypt.NCryptFreeObject(handle) == 0;
}

// Contesto CAPI: rilasciato con CryptReleaseContext solo se appartiene al chiamante.
internal sealed class ManigliaProviderCapi : SafeHandleZeroOrMinusOneIsInvalid
{
    public ManigliaProviderCapi(IntPtr maniglia, bool appartiene) : base(appartiene) { SetHandle(maniglia); }

    protected override bool ReleaseHandle() => Advapi32.CryptReleaseContext(handle, 0);
}

// Hash CAPI: distrutto con CryptDestroyHash.
internal sealed class ManigliaHashCapi : SafeHandleZeroOrMinusOneIsInvalid
{
    /// <summary>
    /// Used only by the marshaller for out parameters. Passing true means every hash made by
    /// CryptCreateHash is destroyed.
    /// </summary>
    private ManigliaHashCapi() : base(true) { }

    public ManigliaHashCapi(IntPtr maniglia, bool appartiene) : base(appartiene) { SetHandle(maniglia); }

    protected override bool ReleaseHandle() => Advapi32.CryptDestroyHash(handle);
}

/// <summary>
/// Sequential layout that matches the native structure. The two name fields are raw pointers, not
/// marshalled strings.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal struct CRYPT_KEY_PROV_INFO
{
    public IntPtr pwszContainerName;
    public IntPtr pwszProvName;
    public uint dwProvType;
    public uint dwFlags;
    public uint cProvParam;
    public IntPtr rgProvParam;
    public uint dwKeySpec;
}

/// <summary>
/// With CharSet.Unicode, pszAlgId goes to native code as a UTF-16 pointer that names the algorithm
/// of the hash being signed.
/// </summary>
[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
internal struct BCRYPT_PKCS1_PADDING_INFO
{
    public string pszAlgId;
}
