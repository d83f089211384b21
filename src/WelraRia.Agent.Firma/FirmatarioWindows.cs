/*
 * Signs one to ten SHA-256 digests with the private key of a chosen certificate. Firma checks and
 * copies the inputs and derives the expected signature length from the certificate. It checks key
 * presence silently, then opens the key with the caller's parent window so the provider can ask
 * for a PIN. It sets the usage context once and signs each digest through CNG or CAPI, according
 * to the handle obtained. Each raw signature is verified against the certificate before it is
 * kept, and every failure becomes an ErroreCarta.
 */
namespace WelraRia.Agent.Firma;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using WelraRia.Agent.Comune;
using WelraRia.Agent.Firma.Nativo;

// Firma da 1 a 10 impronte SHA-256 con la chiave del certificato scelto, tramite CNG o CAPI.
// Ogni firma e' verificata sul certificato prima di essere restituita.
public static class FirmatarioWindows
{
    /// <summary>
    /// Output buffer for one signature; each result is trimmed to the length the provider reports.
    /// </summary>
    private const int SpazioFirma = 1024;
    private const int MassimoImpronte = 10;
    private const int CalgSha256 = 0x800C;
    private const int ParametroValoreHash = 2;
    private const int PaddingPkcs1 = 2;
    private const int ParametroContestoCapi = 44;
    private const string ProprietaContesto = "Use Context";

    // Decide la presenza della chiave aprendola in silenzio: nessuna finestra e nessun PIN.
    public static PresenzaChiave VerificaPresenza(X509Certificate2 certificato,
                                           ModalitaChiave modalita, out int codiceWindows)
    {
        if (certificato == null) throw new ArgumentNullException(nameof(certificato));
        ChiaveAperta chiave;
        // Opens the key with no window and in silence, so no PIN prompt can appear; the handle is
        // closed at once and only the returned code decides the verdict.
        codiceWindows = ChiaveAperta.Apri(certificato, modalita, silenziosa: true,
                                          finestraPadre: IntPtr.Zero, out chiave);
        chiave?.Dispose();
        return TraduzioneErroriCarta.Presenza(codiceWindows);
    }

    public static RisultatoFirma Firma(X509Certificate2 certificato,
                                       IReadOnlyList<byte[]> impronteSha256,
                                       IntPtr finestraPadre,
                                       string contesto,
                                       ModalitaChiave modalita = ModalitaChiave.PreferisciCng,
                                       Action<int> primaDiOgniFirma = null)
    {
        // The digests are cloned, so later changes the caller makes to its arrays cannot alter
        // what gets signed.
        var impronte = ControllaInput(certificato, impronteSha256, contesto);
        var info = InfoCertificato.Da(certificato);
        var lunghezzaAttesa = LunghezzaFirma(info);
        // Zero means an algorithm other than RSA PKCS#1 SHA-256, ECDSA P-256 or P-384, and it is
        // rejected before any key is opened.
        if (lunghezzaAttesa == 0)
            throw new ErroreCarta(CodiceCarta.AlgoritmoNonSupportato, 0);
        var presenza = VerificaPresenza(certificato, modalita, out var codice);
        // Only Assente stops here; Indeterminata goes on to the interactive opening, which may
        // still succeed once the user enters a PIN.
        if (presenza == PresenzaChiave.Assente)
            throw new ErroreCarta(CodiceAssente(codice), codice);
        var provider = ChiaveRegistrata.Leggi(certificato)?.Provider ?? string.Empty;
        int aperto;
        ChiaveAperta chiave;
        aperto = ChiaveAperta.Apri(certificato, modalita, silenziosa: false,
                                   finestraPadre: finestraPadre, out chiave);
        // A non-zero code that Codice cannot map gives Sconosciuto, and the message then shows
        // that code in hex.
        if (aperto != 0 || chiave == null)
            throw new ErroreCarta(TraduzioneErroriCarta.Codice(aperto), aperto);
        using (chiave)
        {
            // A blank or whitespace-only context becomes the default text with the digest count;
            // for example, 3 digests give "WELRARIA: firma di 3 documenti".
            ImpostaContesto(chiave, string.IsNullOrWhiteSpace(contesto) ? ContestoPredefinito(impronte.Length) : contesto);
            var firme = new byte[impronte.Length][];
            for (var i = 0; i < impronte.Length; i++)
            {
                // The callback gets the zero-based index, while errors carry i + 1 as the document
                // number.
                if (primaDiOgniFirma != null) primaDiOgniFirma(i);
                var rawSignature = chiave.Cng
                    ? FirmaCng(chiave.NCrypt, info.Algoritmo, impronte[i], i + 1)
                    : FirmaCapi(chiave.Capi, chiave.KeySpec, impronte[i], i + 1);
                // A signature is stored only after its length and verification checks pass; a
                // failure on any digest throws, and no signatures are returned, not even those
                // already made.
                ControllaFirma(certificato, impronte[i], rawSignature, lunghezzaAttesa, i + 1);
                firme[i] = rawSignature;
            }
            return new RisultatoFirma(info.Algoritmo, Array.AsReadOnly(firme), chiave.Cng, provider);
        }
    }

    public static string ContestoPredefinito(int documenti)
        => "WELRARIA: firma di " + documenti.ToString(CultureInfo.InvariantCulture)
           + (documenti == 1 ? " documento" : " documenti");

    private static byte[][] ControllaInput(X509Certificate2 certificato, IReadOnlyList<byte[]> impronteSha256,
                                           string contesto)
    {
        if (certificato == null) throw new ArgumentNullException(nameof(certificato));
        if (impronteSha256 == null) throw new ArgumentNullException(nameof(impronteSha256));
        if (contesto == null) throw new ArgumentNullException(nameof(contesto));
        if (impronteSha256.Count < 1 || impronteSha256.Count > MassimoImpronte)
            throw new ArgumentException("Servono da 1 a " + MassimoImpronte.ToString(CultureInfo.InvariantCulture) + " impronte.", nameof(impronteSha256));
        var copie = new byte[impronteSha256.Count][];
        for (var i = 0; i < copie.Length; i++)
        {
            var impronta = impronteSha256[i];
            if (impronta == null || impronta.Length != 32)
                throw new ArgumentException("Ogni impronta deve essere uno SHA-256 di 32 byte.", nameof(impronteSha256));
            copie[i] = (byte[])impronta.Clone();
        }
        return copie;
    }

    private static int LunghezzaFirma(InfoCertificato info)
    {
        switch (info.Algoritmo)
        {
            case AlgoritmoFirma.RsaPkcs1Sha256:
                // The RSA signature length is the modulus size in bytes, rounded up; a 2048-bit
                // key gives (2048 + 7) / 8 = 256.
                return (info.BitChiave + 7) / 8;
            case AlgoritmoFirma.EcdsaP256:
                // Raw ECDSA signatures are r and s placed side by side: 32 bytes each for P-256,
                // and 48 bytes each, 96 in all, for P-384.
                return 64;
            case AlgoritmoFirma.EcdsaP384:
                return 96;
            default:
                return 0;
        }
    }

    // Un codice che non si sa tradurre vale, qui, carta assente.
    private static CodiceCarta CodiceAssente(int codiceWindows)
    {
        var codice = TraduzioneErroriCarta.Codice(codiceWindows);
        return codice != CodiceCarta.Sconosciuto ? codice : CodiceCarta.CartaAssente;
    }

    // Il contesto d'uso e' il testo che il provider puo' mostrare nella richiesta del PIN.
    private static void ImpostaContesto(ChiaveAperta chiave, string contesto)
    {
        // The text is encoded as UTF-16 with a terminating null, which the byte length includes.
        // The results of both setter calls are ignored, so signing goes on whether or not the
        // provider accepts the context.
        var valore = Encoding.Unicode.GetBytes(contesto + "\0");
        if (chiave.Cng)
            NCrypt.NCryptSetProperty(chiave.NCrypt, ProprietaContesto, valore, valore.Length, 0);
        else
            Advapi32.CryptSetProvParam(chiave.Capi, ParametroContestoCapi, valore, 0);
    }

    private static byte[] FirmaCng(ManigliaNCrypt chiave, AlgoritmoFirma algoritmo,
                                   byte[] impronta, int documento)
    {
        var firma = new byte[SpazioFirma];
        int lunghezza;
        // RSA: padding PKCS#1 su SHA-256. ECDSA: senza padding.
        int esito;
        if (algoritmo == AlgoritmoFirma.RsaPkcs1Sha256)
        {
            var padding = new BCRYPT_PKCS1_PADDING_INFO { pszAlgId = "SHA256" };
            esito = NCrypt.NCryptSignHash(chiave, ref padding, impronta, impronta.Length,
                                          firma, firma.Length, out lunghezza,
                                          PaddingPkcs1);
        }
        else
        {
            esito = NCrypt.NCryptSignHash(chiave, IntPtr.Zero, impronta, impronta.Length,
                                          firma, firma.Length, out lunghezza, 0);
        }
        // NCrypt returns its status directly instead of setting the last error, so the status is
        // normalized here before it is mapped and reported.
        if (esito != 0)
            throw new ErroreCarta(TraduzioneErroriCarta.Codice(esito),
                                  TraduzioneErroriCarta.Normalizza(esito), documento: documento);
        return Taglia(firma, lunghezza, documento);
    }

    private static byte[] FirmaCapi(ManigliaProviderCapi provider, int keySpec,
                                    byte[] impronta, int documento)
    {
        ManigliaHashCapi hash;
        if (!Advapi32.CryptCreateHash(provider, CalgSha256, IntPtr.Zero, 0, out hash))
        {
            var errore = Marshal.GetLastWin32Error();
            // The handle returned through the out parameter is disposed even when creation fails,
            // before the error is thrown.
            hash.Dispose();
            throw ErroreWin32(errore, documento);
        }
        using (hash)
        {
            // The digest is set directly as the hash value, so CAPI signs the given SHA-256
            // without hashing any data again.
            if (!Advapi32.CryptSetHashParam(hash, ParametroValoreHash, impronta, 0))
                throw ErroreWin32(Marshal.GetLastWin32Error(), documento);
            var firma = new byte[SpazioFirma];
            var lunghezza = firma.Length;
            if (!Advapi32.CryptSignHashW(hash, keySpec, null, 0, firma, ref lunghezza))
                throw ErroreWin32(Marshal.GetLastWin32Error(), documento);
            var raw = Taglia(firma, lunghezza, documento);
            // CAPI restituisce la firma in little-endian: si rovescia.
            Array.Reverse(raw);
            return raw;
        }
    }

    private static ErroreCarta ErroreWin32(int errore, int documento)
    {
        // A failure that leaves no last error becomes ErroreGenerico, which maps to Sconosciuto
        // and to a message showing the code in hex.
        var normalizzato = errore == 0 ? ChiaveAperta.ErroreGenerico
                                       : TraduzioneErroriCarta.Normalizza(errore);
        return new ErroreCarta(TraduzioneErroriCarta.Codice(normalizzato),
                               normalizzato, documento: documento);
    }

    private static byte[] Taglia(byte[] firma, int lunghezza, int documento)
    {
        // A reported length of zero, or one larger than the 1024-byte buffer, is treated as a
        // signature that does not match.
        if (lunghezza <= 0 || lunghezza > firma.Length)
            throw new ErroreCarta(CodiceCarta.FirmaNonCorrispondente, 0, documento: documento);
        var copia = new byte[lunghezza];
        Buffer.BlockCopy(firma, 0, copia, 0, lunghezza);
        return copia;
    }

    private static void ControllaFirma(X509Certificate2 certificato, byte[] impronta, byte[] firma,
                                       int lunghezzaAttesa, int documento)
    {
        // The expected length comes from LunghezzaFirma, for example 256 bytes for a 2048-bit RSA
        // key; a different length fails before verification is tried.
        if (firma.Length != lunghezzaAttesa)
            throw new ErroreCarta(CodiceCarta.FirmaNonCorrispondente, 0, documento: documento);
        // La firma grezza e' verificata sulla chiave pubblica del certificato.
        try
        {
            FirmaGrezza.Verifica(certificato, impronta, firma, documento);
        }
        catch (FirmaBloccataException e)
        {
            // The original exception is kept as the inner exception, but the user only sees
            // FirmaNonCorrispondente.
            throw new ErroreCarta(CodiceCarta.FirmaNonCorrispondente, 0, documento: documento,
                                  interna: e);
        }
    }
}
