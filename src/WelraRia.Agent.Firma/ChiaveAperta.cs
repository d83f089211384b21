/*
 * Opens a certificate's private key with CryptAcquireCertificatePrivateKey and holds the handle
 * until disposal. Apri chooses flags from the key mode and from whether the call must be silent,
 * and returns a normalized Windows code instead of throwing. On success exactly one of NCrypt or
 * Capi is set, depending on the key spec Windows returns, and callers use Cng to pick the signing
 * path.
 */
namespace WelraRia.Agent.Firma;

using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using WelraRia.Agent.Firma.Nativo;

// La chiave privata del certificato scelto, aperta con CryptAcquireCertificatePrivateKey:
// una maniglia NCrypt per le chiavi CNG, oppure un contesto CAPI col suo keySpec.
internal sealed class ChiaveAperta : IDisposable
{
    /// <summary>
    /// Returned when the native call fails but leaves no last error, so a failure can never read as
    /// 0, which means success.
    /// </summary>
    public const int ErroreGenerico = unchecked((int)0x80004005);

    private const uint AcquisisciUsaInfoProvider = 0x00000002;
    private const uint AcquisisciSenzaRiparazione = 0x00000008;
    private const uint AcquisisciSilenzioso = 0x00000040;
    private const uint AcquisisciFinestraPadre = 0x00000080;
    private const uint AcquisisciAmmettiNCrypt = 0x00010000;
    private const uint AcquisisciPreferisciNCrypt = 0x00020000;
    private const uint ChiaveNCrypt = 0xFFFFFFFF;

    private ChiaveAperta(ManigliaNCrypt ncrypt, ManigliaProviderCapi capi, int keySpec)
    {
        NCrypt = ncrypt;
        Capi = capi;
        KeySpec = keySpec;
    }

    public ManigliaNCrypt NCrypt { get; }
    public ManigliaProviderCapi Capi { get; }
    public int KeySpec { get; }
    public bool Cng => NCrypt != null;

    // Restituisce 0 se la chiave e' aperta, altrimenti il codice di Windows normalizzato.
    public static int Apri(X509Certificate2 certificato, ModalitaChiave modalita,
                           bool silenziosa, IntPtr finestraPadre, out ChiaveAperta chiave)
    {
        chiave = null;
        // Provider info from the certificate and no repair are always requested; ComeRegistrata
        // only allows an NCrypt handle, while every other mode prefers one.
        var flag = AcquisisciUsaInfoProvider | AcquisisciSenzaRiparazione
                 | (modalita == ModalitaChiave.ComeRegistrata ? AcquisisciAmmettiNCrypt : AcquisisciPreferisciNCrypt);
        if (silenziosa) flag |= AcquisisciSilenzioso;
        // Con una finestra padre e senza silenzio, il provider mostra le sue richieste
        // (PIN) sopra quella finestra.
        IntPtr maniglia;
        bool appartiene;
        uint spec;
        var handle = certificato.Handle;
        // Only this branch passes the parent window, by reference and with its flag; a silent
        // opening or a zero window uses the overload with IntPtr.Zero.
        var ok = !silenziosa && finestraPadre != IntPtr.Zero
            ? Crypt32.CryptAcquireCertificatePrivateKey(handle,
                                                        flag | AcquisisciFinestraPadre,
                                                        ref finestraPadre, out maniglia, out spec, out appartiene)
            : Crypt32.CryptAcquireCertificatePrivateKey(handle, flag, IntPtr.Zero,
                                                        out maniglia, out spec, out appartiene);
        var errore = ok ? 0 : Marshal.GetLastWin32Error();
        // Keeps the certificate, and so its Handle, alive until the native call and the read of
        // the last error are finished.
        GC.KeepAlive(certificato);
        if (!ok) return errore != 0 ? TraduzioneErroriCarta.Normalizza(errore) : ErroreGenerico;
        chiave = spec == ChiaveNCrypt
            ? new ChiaveAperta(new ManigliaNCrypt(maniglia, appartiene), null, 0)
            : new ChiaveAperta(null, new ManigliaProviderCapi(maniglia, appartiene), (int)spec);
        return 0;
    }

    public void Dispose()
    {
        NCrypt?.Dispose();
        Capi?.Dispose();
    }
}
