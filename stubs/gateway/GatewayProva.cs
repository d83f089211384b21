// Sostituto del gateway di firma (il server che emette il link e riceve le firme), solo per le prove:
// serve su 127.0.0.1 il protocollo dell'agente e fa il lavoro davvero con la libreria Comune.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using WelraRia.Agent.Comune;
using WelraRia.Agent.Comune.Contratto;

namespace WelraRia.Gateway.Prova
{
    /// <summary>
    /// Gateway di prova: prepara i PDF, emette il link e risponde alle chiamate dell'agente.
    /// Porta 0 vuol dire una porta libera.
    /// </summary>
    public sealed class GatewayProva : IDisposable
    {
        private const string ByteRangeVuoto = "[0000000000 0000000000 0000000000 0000000000]";
        private const int CifreContents = 16384;
        private static readonly Encoding Latin1 = Encoding.GetEncoding(28591);

        private readonly (string Nome, byte[] Pdf)[] documenti;
        private readonly (byte[] Pdf, long[] ByteRange, byte[] Impronta)[] preparati;
        private readonly Dictionary<string, (X509Certificate2 Certificato, byte[][] Attributi)> preparazioni =
            new Dictionary<string, (X509Certificate2, byte[][])>();
        private HttpListener ascoltatore;
        private string codice;
        private string sessione;

        public GatewayProva(params (string Nome, byte[] Pdf)[] documenti)
        {
            this.documenti = documenti;
            preparati = documenti.Select(d => Prepara(d.Pdf)).ToArray();
        }

        public string Alias { get; set; } = "prova";
        public int Porta { get; set; }
        public string Ente { get; set; } = "Comune di Prova";
        public string Operatore { get; set; } = "Ufficio protocollo";
        public string CodiceFiscale { get; set; } = "RSSMRA80A01H501U";
        public DateTimeOffset Scadenza { get; set; } = DateTimeOffset.UtcNow.AddHours(1);
        public string VersioneMinima { get; set; } = "1.0.0";
        public string PaginaDownload { get; set; } = "https://example.org/welraria/agente";
        public string Pacchetto { get; set; }

        public string Indirizzo { get; private set; }
        public string Link { get; private set; }
        public string MotivoRifiuto { get; private set; }
        public bool Firmata { get; private set; }

        public void Avvia()
        {
            if (Porta == 0)
            {
                var libera = new TcpListener(IPAddress.Loopback, 0);
                libera.Start();
                Porta = ((IPEndPoint)libera.LocalEndpoint).Port;
                libera.Stop();
            }
            Indirizzo = "http://127.0.0.1:" + Porta + "/";
            codice = CodiceMonouso.Genera();
            Link = LinkFirma.Componi(Alias, codice, documenti.Select(d => OriginaleAtteso.DaContenuto(d.Pdf)).ToList());
            ascoltatore = new HttpListener();
            ascoltatore.Prefixes.Add(Indirizzo);
            ascoltatore.Start();
            new Thread(Ascolta) { IsBackground = true }.Start();
            Console.WriteLine("Link: " + Link);
        }

        public void Ferma() { ascoltatore?.Close(); }

        public void Dispose() { Ferma(); }

        /// <summary>
        /// Originale intatto, poi un aggiornamento incrementale col dizionario di firma:
        /// ByteRange a cifre fisse e segnaposto /Contents di zeri.
        /// </summary>
        private static (byte[], long[], byte[]) Prepara(byte[] originale)
        {
            var testo = Latin1.GetString(originale);
            var numero = int.Parse(Ultimo(testo, @"/Size\s+(\d+)"));
            var coda = "\n" + numero + " 0 obj\n<</Type/Sig/Filter/Adobe.PPKLite/SubFilter/ETSI.CAdES.detached/ByteRange "
                + ByteRangeVuoto + "/Contents <" + new string('0', CifreContents) + ">>>\nendobj\n";
            coda += "xref\n" + numero + " 1\n" + (originale.Length + 1).ToString("D10") + " 00000 n \ntrailer\n<</Size " + (numero + 1)
                + "/Root " + Ultimo(testo, @"/Root\s+(\d+\s+\d+\s+R)") + "/Prev " + Ultimo(testo, @"startxref\s+(\d+)")
                + ">>\nstartxref\n" + (originale.Length + coda.Length) + "\n%%EOF\n";
            long a = originale.Length + coda.IndexOf("<0", StringComparison.Ordinal), b = a + CifreContents + 2;
            var byteRange = new[] { 0, a, b, originale.Length + coda.Length - b };
            coda = coda.Replace(ByteRangeVuoto, "[" + string.Join(" ", byteRange.Select(v => v.ToString("D10"))) + "]");
            var pdf = originale.Concat(Latin1.GetBytes(coda)).ToArray();
            using (var sha = SHA256.Create())
            {
                sha.TransformBlock(pdf, 0, (int)a, null, 0);
                sha.TransformFinalBlock(pdf, (int)b, pdf.Length - (int)b);
                return (pdf, byteRange, sha.Hash);
            }
        }

        private static string Ultimo(string testo, string modello)
        {
            var trovati = Regex.Matches(testo, modello);
            if (trovati.Count == 0) throw new ArgumentException("Il documento non ha " + modello + ": serve un PDF col suo trailer.");
            return trovati[trovati.Count - 1].Groups[1].Value;
        }

        private void Ascolta()
        {
            while (true)
            {
                HttpListenerContext contesto;
                try { contesto = ascoltatore.GetContext(); }
                catch (Exception) { return; }
                var stato = 200;
                byte[] corpo;
                contesto.Response.ContentType = "application/json; charset=utf-8";
                try { corpo = Rispondi(contesto.Request, contesto.Response); }
                catch (Exception errore)
                {
                    var (s, c) = errore is ErroreProva p ? (p.Stato, p.Codice)
                        : errore is FirmaBloccataException f ? (422, f.Motivo.ToString())
                        : errore is FormatException || errore is ArgumentException ? (400, "RichiestaNonValida") : (500, "ErroreInterno");
                    stato = s;
                    corpo = Json(new ErroreGateway { Codice = c, Messaggio = errore.Message });
                }
                try
                {
                    contesto.Response.StatusCode = stato;
                    contesto.Response.ContentLength64 = corpo.Length;
                    contesto.Response.OutputStream.Write(corpo, 0, corpo.Length);
                    contesto.Response.Close();
                }
                catch (Exception) { } // l'agente ha gia' chiuso la connessione
            }
        }

        private byte[] Rispondi(HttpListenerRequest richiesta, HttpListenerResponse risposta)
        {
            var chiamata = richiesta.HttpMethod + " " + richiesta.Url.AbsolutePath;
            if (chiamata == "GET /agente/versioni")
                return Json(new VersioniAgente { PaginaDownload = PaginaDownload, Pacchetto = Pacchetto });
            if (chiamata == "POST /agente/sessioni")
            {
                if (CodiceMonouso.ProvaNormalizza(Leggi<AperturaSessione>(richiesta).Codice) != codice)
                    throw new ErroreProva(401, "CodiceNonValido", "Codice del link sconosciuto.");
                sessione = Guid.NewGuid().ToString("N");
                return Json(new SessioneAgente { Sessione = sessione, Scadenza = JsonContratto.ScriviData(Scadenza) });
            }
            if (sessione == null || richiesta.Headers["Authorization"] != "Bearer " + sessione)
                throw new ErroreProva(401, "SessioneNonValida", "Sessione assente o non valida.");
            if (chiamata == "GET /agente/richiesta")
                return Json(new RichiestaAgente
                {
                    Stato = Firmata ? "firmata" : "daFirmare",
                    Ente = new EnteAgente { Codice = Alias, Denominazione = Ente },
                    Operatore = new OperatoreAgente { Nome = Operatore },
                    Scadenza = JsonContratto.ScriviData(Scadenza),
                    Documenti = documenti.Select((d, i) => new DocumentoOriginale { Numero = i + 1, Nome = d.Nome,
                        Dimensione = d.Pdf.Length, Sha256 = OriginaleAtteso.DaContenuto(d.Pdf).Sha256Esadecimale }).ToList(),
                    Vincoli = new VincoliFirma { Algoritmi = new List<string> { "RsaPkcs1Sha256", "EcdsaP256", "EcdsaP384" } },
                    VersioneMinimaAgente = VersioneMinima,
                });
            if (chiamata == "POST /agente/rifiuto")
            {
                MotivoRifiuto = Leggi<RifiutoAgente>(richiesta).Motivo;
                Console.WriteLine("Richiesta rifiutata: " + MotivoRifiuto);
                return new byte[0];
            }
            if (chiamata == "POST /agente/preparazioni")
                return Json(Preparazione(Convert.FromBase64String(Leggi<RichiestaPreparazione>(richiesta).Certificato)));

            // preparazioni/<id>/documenti/<numero> e preparazioni/<id>/firme
            var parti = richiesta.Url.AbsolutePath.Split('/');
            if (parti.Length > 4 && parti[2] == "preparazioni" && preparazioni.TryGetValue(parti[3], out var preparazione))
            {
                if (chiamata.StartsWith("GET ") && parti.Length == 6 && parti[4] == "documenti"
                    && int.TryParse(parti[5], out var numero) && numero >= 1 && numero <= preparati.Length)
                {
                    risposta.ContentType = "application/pdf";
                    return preparati[numero - 1].Pdf;
                }
                if (chiamata.StartsWith("POST ") && parti.Length == 5 && parti[4] == "firme")
                {
                    var firme = Leggi<ConsegnaFirme>(richiesta).Firme;
                    if (firme == null || firme.Count != preparati.Length)
                        throw new ErroreProva(422, "NumeroFirme", "Serve una firma per ogni documento.");
                    for (var i = 0; i < firme.Count; i++)
                        FirmaGrezza.Verifica(preparazione.Certificato, AttributiFirmati.ImprontaDaFirmare(preparazione.Attributi[i]),
                            Convert.FromBase64String(firme[i]), i + 1);
                    Firmata = true;
                    Console.WriteLine("Richiesta firmata.");
                    return new byte[0];
                }
            }
            throw new ErroreProva(404, "NonTrovato", "Chiamata sconosciuta.");
        }

        /// <remarks>
        /// Il certificato deve portare il codice fiscale del firmatario; gli attributi firmati
        /// di ogni documento vanno sul suo messageDigest e sul certificato.
        /// </remarks>
        private PreparazioneAgente Preparazione(byte[] der)
        {
            var info = InfoCertificato.Da(der);
            if (CodiceFiscaleCertificato.Confronta(CodiceFiscale, CodiceFiscaleCertificato.Estrai(info)) != ConfrontoCodiceFiscale.Uguale)
                throw new ErroreProva(422, "CodiceFiscaleDiverso", "Il certificato non è del firmatario.");
            var attributi = preparati.Select(p => AttributiFirmati.Costruisci(p.Impronta, info)).ToArray();
            var id = Guid.NewGuid().ToString("N");
            preparazioni[id] = (new X509Certificate2(der), attributi);
            return new PreparazioneAgente
            {
                IdPreparazione = id,
                Documenti = preparati.Select((p, i) => new DocumentoPreparato { Numero = i + 1, Dimensione = p.Pdf.Length,
                    ByteRange = p.ByteRange.ToList(), Attributi = Convert.ToBase64String(attributi[i]) }).ToList(),
            };
        }

        private static T Leggi<T>(HttpListenerRequest richiesta) where T : class
        {
            return JsonContratto.Leggi<T>(richiesta.InputStream);
        }

        private static byte[] Json<T>(T valore) where T : class
        {
            return JsonContratto.ScriviUtf8(valore);
        }

        private sealed class ErroreProva : Exception
        {
            public ErroreProva(int stato, string codice, string messaggio) : base(messaggio)
            {
                Stato = stato;
                Codice = codice;
            }

            public int Stato { get; }
            public string Codice { get; }
        }
    }
}
