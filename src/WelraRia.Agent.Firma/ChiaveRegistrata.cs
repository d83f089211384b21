namespace WelraRia.Agent.Firma;

using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using WelraRia.Agent.Firma.Nativo;

// IL PROPRIETARIO DELLA CHIAVE E' REGISTRATO SUL CERTIFICATO
// Il CSP/KSP registra il proprio nome, il tipo di provider e il tipo di chiave nella
// proprieta' CERT_KEY_PROV_INFO_PROP_ID del certificato. Senza questa proprieta' il
// certificato non ha una chiave privata su questo PC.
internal sealed class ChiaveRegistrata
{
    private const uint ProprietaInfoProvider = 2;

    private ChiaveRegistrata(string provider, uint tipoProvider, uint keySpec)
    {
        Provider = provider;
        TipoProvider = tipoProvider;
        KeySpec = keySpec;
    }

    public string Provider { get; }
    public uint TipoProvider { get; }
    public uint KeySpec { get; }

    // Tipo di provider 0: la chiave sta in un provider CNG.
    public bool Cng => TipoProvider == 0u;

    /// <summary>
    /// Returns null when the certificate carries no provider property or it cannot be read, so
    /// callers must check for null.
    /// </summary>
    public static ChiaveRegistrata Leggi(X509Certificate2 certificato)
    {
        var lunghezza = 0u;
        var handle = certificato.Handle;
        // The first call passes no buffer and only asks for the size. A size smaller than the
        // structure cannot hold a valid record.
        if (!Crypt32.CertGetCertificateContextProperty(handle, ProprietaInfoProvider,
                                                       IntPtr.Zero, ref lunghezza)
            || lunghezza < Marshal.SizeOf<CRYPT_KEY_PROV_INFO>())
        {
            // Keeps the certificate alive while its raw handle is in use, so finalisation cannot
            // release the handle during the native calls.
            GC.KeepAlive(certificato);
            return null;
        }
        // Sized from the first call and freed in finally on every path, including the failed
        // second read.
        var buffer = Marshal.AllocHGlobal((int)lunghezza);
        try
        {
            if (!Crypt32.CertGetCertificateContextProperty(handle, ProprietaInfoProvider,
                                                           buffer, ref lunghezza))
                return null;
            var info = Marshal.PtrToStructure<CRYPT_KEY_PROV_INFO>(buffer);
            // A missing provider name becomes an empty string, so Provider is never null.
            var provider = info.pwszProvName == IntPtr.Zero
                ? string.Empty
                : Marshal.PtrToStringUni(info.pwszProvName) ?? string.Empty;
            return new ChiaveRegistrata(provider, info.dwProvType, info.dwKeySpec);
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
            GC.KeepAlive(certificato);
        }
    }
}
