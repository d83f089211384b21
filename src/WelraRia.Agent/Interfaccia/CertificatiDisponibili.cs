using System;
using System.Collections.Generic;
using WelraRia.Agent.Firma;
using WelraRia.Agent.Nucleo.Diagnostica;
using WelraRia.Agent.Nucleo.Firma;

namespace WelraRia.Agent.Interfaccia
{
    /// <summary>
    /// I certificati che si possono scegliere per una richiesta: ammessi alla
    /// firma, con un algoritmo che la richiesta accetta e la carta inserita.
    /// Chiuderlo chiude i certificati.
    /// </summary>
    internal sealed class CertificatiDisponibili : IDisposable
    {
        private CertificatiDisponibili(IReadOnlyList<VoceCertificato> voci, int nonDisponibili)
        {
            Voci = voci;
            NonDisponibili = nonDisponibili;
        }

        /// <summary>In ordine: carta presente, poi tipo di firma, poi scadenza più lontana.</summary>
        public IReadOnlyList<VoceCertificato> Voci { get; }

        /// <summary>Certificati ammessi la cui chiavetta o smart card non è inserita.</summary>
        public int NonDisponibili { get; }

        /// <summary>Esamina il magazzino dei certificati dell'utente per la richiesta.</summary>
        public static CertificatiDisponibili Carica(RichiestaLetta richiesta, IRegistroLocale registro)
        {
            // One instant serves the store examination and every choice, so a certificate expiring
            // right now is judged the same way by both.
            DateTime adesso = DateTime.UtcNow;
            EsameCertificati esame = CertificatiFirma.Esamina(adesso);
            var voci = new List<VoceCertificato>();
            int nonDisponibili = 0;
            foreach (CertificatoProposto proposto in esame.Proposti)
            {
                SceltaCertificato scelta = SceltaCertificato.Da(proposto.Certificato, adesso, richiesta);
                // Kept entries belong to this object and are disposed in Dispose. Every other
                // proposal is disposed in this loop.
                if (scelta.Ammesso && proposto.Presenza != PresenzaChiave.Assente)
                {
                    voci.Add(new VoceCertificato(proposto, scelta));
                    continue;
                }
                // Only admitted certificates count here, so a rejected certificate is never
                // reported as a missing card.
                if (scelta.Ammesso)
                {
                    nonDisponibili++;
                }
                proposto.Dispose();
            }

            // Only counts are logged, no certificate data.
            RegistroLocaleEstensioni.Informazione(
                registro,
                "certificati",
                CampoLog.Numero("disponibili", voci.Count),
                CampoLog.Numero("nonDisponibili", nonDisponibili),
                CampoLog.Numero("senzaChiave", esame.SenzaChiave));

            // Ordina receives the presence as an int key; the order promised on Voci depends on
            // it.
            return new CertificatiDisponibili(
                SceltaCertificato.Ordina(voci, v => v.Scelta, v => (int)v.Proposto.Presenza),
                nonDisponibili);
        }

        /// <summary>
        /// Disposes only the listed entries; the rest were disposed while loading.
        /// </summary>
        public void Dispose()
        {
            foreach (VoceCertificato voce in Voci)
            {
                voce.Proposto.Dispose();
            }
        }
    }

    /// <summary>Un certificato dell'elenco, col testo della sua riga.</summary>
    internal sealed class VoceCertificato
    {
        public VoceCertificato(CertificatoProposto proposto, SceltaCertificato scelta)
        {
            Proposto = proposto;
            Scelta = scelta;
            // The row text is computed once, when the entry is built.
            Testo = TestiInterfaccia.Certificato(scelta);
        }

        public CertificatoProposto Proposto { get; }

        public SceltaCertificato Scelta { get; }

        public string Testo { get; }
    }
}
