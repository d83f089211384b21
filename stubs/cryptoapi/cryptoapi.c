// SOSTITUTO DI WINDOWS (crypt32.dll, ncrypt.dll, advapi32.dll) E DELLA SMART CARD
//
// Non e' Windows: e' un sostituto per Linux/Mono delle sole funzioni che chiamano le
// dichiarazioni di src/WelraRia.Agent.Firma/Nativo/Nativo.cs, con la crittografia vera di OpenSSL.
// La "carta" e' la cartella indicata da WELRARIA_CARTA, con coppie <nome>.cer (DER) e
// <nome>.key (PKCS#8 PEM); <nome>.capi, se c'e', dice che la chiave e' registrata con un
// CSP (CAPI), altrimenti con un KSP (CNG). Un certificato del magazzino il cui DER e' un
// .cer della cartella ha la chiave registrata; se manca il suo .key la carta e' assente.
// Il certificato ricevuto (X509Certificate2.Handle) e' un X509* di BoringSSL di Mono: il
// suo DER si legge con le funzioni esportate da libmono-btls-shared.so.
// Gli errori Win32 vanno in errno, che Mono legge per Marshal.GetLastWin32Error; le
// funzioni NCrypt restituiscono l'HRESULT.

#include <dirent.h>
#include <dlfcn.h>
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <openssl/ecdsa.h>
#include <openssl/evp.h>
#include <openssl/pem.h>
#include <openssl/rsa.h>

#define CRYPT_E_NOT_FOUND 0x80092004u
#define CRYPT_E_NO_KEY_PROPERTY 0x8009200Bu
#define SCARD_E_NO_SMARTCARD 0x8010000Cu
#define NTE_FAIL 0x80090020u
#define ERROR_MORE_DATA 234
#define PREFERISCI_NCRYPT 0x00020000u

typedef struct
{
    uint16_t *pwszContainerName;
    uint16_t *pwszProvName;
    uint32_t dwProvType;
    uint32_t dwFlags;
    uint32_t cProvParam;
    void *rgProvParam;
    uint32_t dwKeySpec;
} CRYPT_KEY_PROV_INFO;

// Una maniglia (chiave NCrypt, contesto CAPI o hash CAPI): la chiave e l'impronta.
typedef struct
{
    EVP_PKEY *chiave;
    unsigned char impronta[32];
} Oggetto;

static int fallisce(unsigned int codice)
{
    errno = (int)codice;
    return 0;
}

static unsigned char *leggi(const char *percorso, long *lunghezza)
{
    FILE *f = fopen(percorso, "rb");
    if (!f) return NULL;
    fseek(f, 0, SEEK_END);
    *lunghezza = ftell(f);
    rewind(f);
    unsigned char *dati = malloc(*lunghezza);
    *lunghezza = (long)fread(dati, 1, *lunghezza, f);
    fclose(f);
    return dati;
}

// Il DER del certificato di Mono, confrontato coi .cer della carta: in base resta
// "<cartella>/<nome>" e in nome il nome della voce.
static int trova(void *x509, char *base, const char **nome)
{
    void *btls = dlopen("libmono-btls-shared.so", RTLD_NOW | RTLD_NOLOAD);
    void *(*bioNuovo)(void) = dlsym(btls, "mono_btls_bio_mem_new");
    int (*derDi)(void *, void *, int) = dlsym(btls, "mono_btls_x509_get_raw_data");
    int (*datiBio)(void *, void **) = dlsym(btls, "mono_btls_bio_mem_get_data");
    void (*liberaBio)(void *) = dlsym(btls, "mono_btls_bio_free");
    void *bio = bioNuovo();
    void *der = NULL;
    derDi(x509, bio, 1);
    long lunghezzaDer = datiBio(bio, &der);
    const char *cartella = getenv("WELRARIA_CARTA");
    DIR *d = cartella ? opendir(cartella) : NULL;
    int trovato = 0;
    struct dirent *voce;
    while (d && !trovato && (voce = readdir(d)))
    {
        size_t n = strlen(voce->d_name);
        if (n < 5 || strcmp(voce->d_name + n - 4, ".cer")) continue;
        snprintf(base, 4096, "%s/%.*s", cartella, (int)(n - 4), voce->d_name);
        char percorso[4200];
        snprintf(percorso, sizeof percorso, "%s.cer", base);
        long lunghezza;
        unsigned char *cer = leggi(percorso, &lunghezza);
        trovato = cer && lunghezza == lunghezzaDer && !memcmp(cer, der, lunghezza);
        free(cer);
    }
    if (d) closedir(d);
    liberaBio(bio);
    dlclose(btls);
    if (trovato) *nome = strrchr(base, '/') + 1;
    return trovato;
}

static int capi(const char *base)
{
    char percorso[4200];
    snprintf(percorso, sizeof percorso, "%s.capi", base);
    FILE *f = fopen(percorso, "rb");
    if (f) fclose(f);
    return f != NULL;
}

static uint16_t *copiaUtf16(uint16_t *destinazione, const char *testo)
{
    while ((*destinazione++ = (unsigned char)*testo++)) { }
    return destinazione;
}

int CertGetCertificateContextProperty(void *cert, uint32_t prop, void *dati, uint32_t *lunghezza)
{
    char base[4096];
    const char *nome;
    if (prop != 2 || !trova(cert, base, &nome)) return fallisce(CRYPT_E_NOT_FOUND);
    int csp = capi(base);
    const char *provider = csp ? "Microsoft Base Smart Card Crypto Provider"
                               : "Microsoft Smart Card Key Storage Provider";
    uint32_t serve = sizeof(CRYPT_KEY_PROV_INFO) + 2 * (strlen(nome) + strlen(provider) + 2);
    if (!dati) { *lunghezza = serve; return 1; }
    if (*lunghezza < serve) { *lunghezza = serve; return fallisce(ERROR_MORE_DATA); }
    CRYPT_KEY_PROV_INFO *info = dati;
    memset(info, 0, sizeof *info);
    info->pwszContainerName = (uint16_t *)(info + 1);
    info->pwszProvName = copiaUtf16(info->pwszContainerName, nome);
    copiaUtf16(info->pwszProvName, provider);
    info->dwProvType = csp ? 1 : 0;
    info->dwKeySpec = csp ? 2 : 0;
    *lunghezza = serve;
    return 1;
}

int CryptAcquireCertificatePrivateKey(void *cert, uint32_t flag, void *parametri, Oggetto **chiave,
                                      uint32_t *keySpec, int *appartiene)
{
    char base[4096], percorso[4200];
    const char *nome;
    if (!trova(cert, base, &nome)) return fallisce(CRYPT_E_NO_KEY_PROPERTY);
    snprintf(percorso, sizeof percorso, "%s.key", base);
    FILE *f = fopen(percorso, "r");
    if (!f) return fallisce(SCARD_E_NO_SMARTCARD);
    *chiave = calloc(1, sizeof(Oggetto));
    (*chiave)->chiave = PEM_read_PrivateKey(f, NULL, NULL, NULL);
    fclose(f);
    *keySpec = capi(base) && !(flag & PREFERISCI_NCRYPT) ? 2 : 0xFFFFFFFFu;
    *appartiene = 1;
    return 1;
}

// Firma un'impronta SHA-256: RSA PKCS#1 v1.5, oppure ECDSA riportata a r||s.
static int firma(EVP_PKEY *chiave, const unsigned char *impronta, int lunghezzaImpronta,
                 unsigned char *firma, size_t *lunghezza)
{
    EVP_PKEY_CTX *contesto = EVP_PKEY_CTX_new(chiave, NULL);
    int rsa = EVP_PKEY_get_base_id(chiave) == EVP_PKEY_RSA;
    int ok = EVP_PKEY_sign_init(contesto) > 0
             && (!rsa || (EVP_PKEY_CTX_set_rsa_padding(contesto, RSA_PKCS1_PADDING) > 0
                          && EVP_PKEY_CTX_set_signature_md(contesto, EVP_sha256()) > 0))
             && EVP_PKEY_sign(contesto, firma, lunghezza, impronta, lunghezzaImpronta) > 0;
    EVP_PKEY_CTX_free(contesto);
    if (!ok || rsa) return ok;
    const unsigned char *p = firma;
    ECDSA_SIG *ecdsa = d2i_ECDSA_SIG(NULL, &p, (long)*lunghezza);
    int n = (EVP_PKEY_get_bits(chiave) + 7) / 8;
    ok = ecdsa && BN_bn2binpad(ECDSA_SIG_get0_r(ecdsa), firma, n) == n
               && BN_bn2binpad(ECDSA_SIG_get0_s(ecdsa), firma + n, n) == n;
    ECDSA_SIG_free(ecdsa);
    *lunghezza = 2 * n;
    return ok;
}

static void libera(Oggetto *oggetto)
{
    EVP_PKEY_free(oggetto->chiave);
    free(oggetto);
}

uint32_t NCryptSetProperty(Oggetto *oggetto, const uint16_t *proprieta, const void *dati, int lunghezza,
                           int flag)
{
    return 0;
}

uint32_t NCryptSignHash(Oggetto *chiave, void *padding, const unsigned char *impronta, int lunghezzaImpronta,
                        unsigned char *firmaOut, int spazio, int *lunghezza, int flag)
{
    size_t n = spazio;
    if (!firma(chiave->chiave, impronta, lunghezzaImpronta, firmaOut, &n)) return NTE_FAIL;
    *lunghezza = (int)n;
    return 0;
}

uint32_t NCryptFreeObject(Oggetto *oggetto)
{
    libera(oggetto);
    return 0;
}

int CryptSetProvParam(Oggetto *provider, int parametro, const void *dati, int flag)
{
    return 1;
}

int CryptCreateHash(Oggetto *provider, int algid, void *chiave, int flag, Oggetto **hash)
{
    *hash = calloc(1, sizeof(Oggetto));
    EVP_PKEY_up_ref(provider->chiave);
    (*hash)->chiave = provider->chiave;
    return 1;
}

int CryptSetHashParam(Oggetto *hash, int parametro, const unsigned char *dati, int flag)
{
    memcpy(hash->impronta, dati, sizeof hash->impronta);
    return 1;
}

// CAPI restituisce la firma RSA in little-endian.
int CryptSignHashW(Oggetto *hash, int keySpec, const uint16_t *descrizione, int flag,
                   unsigned char *firmaOut, int *lunghezza)
{
    size_t n = *lunghezza;
    if (!firma(hash->chiave, hash->impronta, sizeof hash->impronta, firmaOut, &n))
        return fallisce(NTE_FAIL);
    for (size_t i = 0; i < n / 2; i++)
    {
        unsigned char b = firmaOut[i];
        firmaOut[i] = firmaOut[n - 1 - i];
        firmaOut[n - 1 - i] = b;
    }
    *lunghezza = (int)n;
    return 1;
}

int CryptReleaseContext(Oggetto *provider, int flag)
{
    libera(provider);
    return 1;
}

int CryptDestroyHash(Oggetto *hash)
{
    libera(hash);
    return 1;
}
