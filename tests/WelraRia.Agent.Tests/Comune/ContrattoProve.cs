/*
 * Tests parsing and ordering of agent versions, and reading of dates and of an agent request from
 * the contract JSON.
 */
using System;
using System.Linq;
using WelraRia.Agent.Comune;
using WelraRia.Agent.Comune.Contratto;
using Xunit;

namespace WelraRia.Agent.Tests.Comune
{
    /// <summary>
    /// Versione dell'agente e JSON del contratto con il gateway.
    /// </summary>
    public class ContrattoProve
    {
        /// <summary>
        /// Only three decimal parts without leading zeros are accepted, and a six-digit part is
        /// rejected. An accepted text prints back unchanged.
        /// </summary>
        [Theory]
        [InlineData("1.20.300", "1.20.300")]
        [InlineData("01.2.3", null)]
        [InlineData("1.2", null)]
        [InlineData("1.2.3.4", null)]
        [InlineData("1.2.x", null)]
        [InlineData("123456.1.1", null)]
        public void VersioneLetta(string testo, string attesa)
        {
            Assert.Equal(attesa, VersioneAgente.ProvaLeggi(testo)?.ToString());
        }

        [Fact]
        public void VersioniOrdinatePerParti()
        {
            // Ordering compares the parts as numbers, not as text, so 1.9.10 comes after 1.9.9 and
            // 1.10.0 after both.
            var ordinate = new[] { "2.0.0", "1.10.0", "1.9.10", "1.9.9" }.Select(VersioneAgente.Leggi).OrderBy(v => v);

            Assert.Equal(new[] { "1.9.9", "1.9.10", "1.10.0", "2.0.0" }, ordinate.Select(v => v.ToString()));
            Assert.True(VersioneAgente.Leggi("1.2.3") == new VersioneAgente(1, 2, 3));
            Assert.True(VersioneAgente.Leggi("1.2.3") < VersioneAgente.Leggi("1.3.0"));
            // Leggi throws FormatException on the input that ProvaLeggi answers with null.
            Assert.Throws<FormatException>(() => VersioneAgente.Leggi("1.2"));
        }

        /// <summary>
        /// A date is accepted only with Z or an explicit offset. It is written back in UTC with
        /// seven fractional digits, so 18:00+01:00 becomes 17:00:00.0000000Z.
        /// </summary>
        [Theory]
        [InlineData("2030-01-31T17:00:00Z", "2030-01-31T17:00:00.0000000Z")]
        [InlineData("2030-01-31T18:00:00.5+01:00", "2030-01-31T17:00:00.5000000Z")]
        [InlineData("2030-01-31T17:00:00", null)]
        [InlineData("2030-13-31T17:00:00Z", null)]
        public void DataLettaSoloConFuso(string testo, string attesa)
        {
            var istante = JsonContratto.ProvaLeggiData(testo);
            Assert.Equal(attesa, istante.HasValue ? JsonContratto.ScriviData(istante.Value) : null);
        }

        [Fact]
        public void RichiestaLettaDalJson()
        {
            // Keys are camelCase. Scadenza and the minimum version arrive as strings and are
            // parsed separately, and algorithms arrive as names of AlgoritmoFirma members.
            var richiesta = JsonContratto.Leggi<RichiestaAgente>(@"{""stato"":""daFirmare"",
                ""ente"":{""codice"":""c001"",""denominazione"":""Comune di Prova""},""operatore"":{""nome"":""Anna Bianchi""},
                ""scadenza"":""2030-01-31T18:00:00+01:00"",""versioneMinimaAgente"":""1.2.0"",
                ""documenti"":[{""numero"":1,""nome"":""delibera.pdf"",""dimensione"":1234,""sha256"":""" + new string('a', 64) + @"""}],
                ""vincoli"":{""algoritmi"":[""RsaPkcs1Sha256"",""EcdsaP256""]}}");

            Assert.Equal("daFirmare", richiesta.Stato);
            Assert.Equal("Comune di Prova", richiesta.Ente.Denominazione);
            Assert.Equal("Anna Bianchi", richiesta.Operatore.Nome);
            var documento = Assert.Single(richiesta.Documenti);
            Assert.Equal(1234, documento.Dimensione);
            Assert.Equal("delibera.pdf", documento.Nome);
            Assert.Equal(new[] { AlgoritmoFirma.RsaPkcs1Sha256, AlgoritmoFirma.EcdsaP256 },
                richiesta.Vincoli.Algoritmi.Select(n => (AlgoritmoFirma)Enum.Parse(typeof(AlgoritmoFirma), n)).ToArray());
            Assert.Equal(new DateTimeOffset(2030, 1, 31, 17, 0, 0, TimeSpan.Zero), JsonContratto.ProvaLeggiData(richiesta.Scadenza));
            Assert.Equal(new VersioneAgente(1, 2, 0), VersioneAgente.ProvaLeggi(richiesta.VersioneMinimaAgente));
            // A number where the document array is expected makes Leggi throw FormatException.
            Assert.Throws<FormatException>(() => JsonContratto.Leggi<RichiestaAgente>(@"{""documenti"":5}"));
        }
    }
}
