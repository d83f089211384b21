/*
 * Reads options given as --name value pairs and one to ten PDF paths, configures a GatewayProva
 * with the file names and contents, starts it and then blocks forever. Any other count of PDFs
 * prints usage and exits with code 2.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;

namespace WelraRia.Gateway.Prova
{
    /// <summary>
    /// Avvia il gateway di prova dalla riga di comando: opzioni --nome valore, poi da 1 a 10 PDF.
    /// </summary>
    public static class Programma
    {
        public static int Main(string[] argomenti)
        {
            var opzioni = new Dictionary<string, string>();
            var pdf = new List<string>();
            for (var i = 0; i < argomenti.Length; i++)
                if (argomenti[i].StartsWith("--", StringComparison.Ordinal) && i + 1 < argomenti.Length) opzioni[argomenti[i].Substring(2)] = argomenti[++i];
                else pdf.Add(argomenti[i]);
            if (pdf.Count < 1 || pdf.Count > 10)
            {
                Console.Error.WriteLine("Uso: WelraRia.Gateway.Prova.exe [--alias prova] [--porta 8765] [--ente …] [--operatore …] [--codice-fiscale …]"
                    + " [--scadenza <ISO 8601>] [--versione-minima 1.0.0] [--pagina-download <url> | --pacchetto <testo>] documento.pdf…");
                return 2;
            }
            string O(string nome) => opzioni.TryGetValue(nome, out var valore) ? valore : null;
            var gateway = new GatewayProva(pdf.Select(p => (Path.GetFileName(p), File.ReadAllBytes(p))).ToArray());
            gateway.Alias = O("alias") ?? gateway.Alias;
            gateway.Porta = int.Parse(O("porta") ?? "8765", CultureInfo.InvariantCulture);
            gateway.Ente = O("ente") ?? gateway.Ente;
            gateway.Operatore = O("operatore") ?? gateway.Operatore;
            gateway.CodiceFiscale = O("codice-fiscale") ?? gateway.CodiceFiscale;
            if (O("scadenza") != null) gateway.Scadenza = DateTimeOffset.Parse(O("scadenza"), CultureInfo.InvariantCulture);
            gateway.VersioneMinima = O("versione-minima") ?? gateway.VersioneMinima;
            gateway.Pacchetto = O("pacchetto");
            gateway.PaginaDownload = O("pagina-download") ?? (gateway.Pacchetto == null ? gateway.PaginaDownload : null);
            gateway.Avvia();
            Console.WriteLine("Gateway di prova su " + gateway.Indirizzo + " (Ctrl+C per fermarlo)");
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
