/*
 * Checks how numeric Windows error codes become a card code, a key-presence state and a user
 * message.
 */
using WelraRia.Agent.Firma;
using Xunit;

namespace WelraRia.Agent.Tests.Firma
{
    public class TraduzioneErroriCartaTest
    {
        /// <summary>
        /// The unchecked casts are needed because these codes are above int.MaxValue and only fit
        /// an int as negative values. Zero and the unlisted code 5 both map to Sconosciuto, but
        /// only zero counts as key present.
        /// </summary>
        [Theory]
        [InlineData(0, CodiceCarta.Sconosciuto, PresenzaChiave.Presente)]
        [InlineData(unchecked((int)0x8010006B), CodiceCarta.PinErrato, PresenzaChiave.Indeterminata)]
        [InlineData(unchecked((int)0x80100069), CodiceCarta.CartaEstratta, PresenzaChiave.Assente)]
        [InlineData(unchecked((int)0x80090016), CodiceCarta.ChiaveNonTrovata, PresenzaChiave.Assente)]
        [InlineData(unchecked((int)0x8010001E), CodiceCarta.ServizioSmartCardFermo, PresenzaChiave.Assente)]
        [InlineData(unchecked((int)0x8009200B), CodiceCarta.CertificatoSenzaChiave, PresenzaChiave.Assente)]
        [InlineData(1223, CodiceCarta.Annullata, PresenzaChiave.Indeterminata)] // ERROR_CANCELLED Win32
        [InlineData(5, CodiceCarta.Sconosciuto, PresenzaChiave.Indeterminata)]
        public void CodiceDiWindowsDiventaCodiceCartaEPresenza(int codiceWindows, CodiceCarta codice,
                                                               PresenzaChiave presenza)
        {
            Assert.Equal(codice, TraduzioneErroriCarta.Codice(codiceWindows));
            Assert.Equal(presenza, TraduzioneErroriCarta.Presenza(codiceWindows));
        }

        /// <summary>
        /// Win32 code 5 appears in the text as 0x80070005, the usual HRESULT form of a Win32 code,
        /// so the message always shows an eight-digit HRESULT.
        /// </summary>
        [Fact]
        public void CodiceSconosciutoMostraLHresultNormalizzato()
        {
            Assert.Equal("Errore del dispositivo di firma (codice 0x80070005).",
                         TraduzioneErroriCarta.Messaggio(CodiceCarta.Sconosciuto, 5));
        }
    }
}
