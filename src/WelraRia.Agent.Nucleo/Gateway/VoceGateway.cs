using System;
using System.Configuration;
using WelraRia.Agent.Comune;

namespace WelraRia.Agent.Nucleo.Gateway
{
    /// <summary>Un gateway che l'agente conosce: l'alias dei suoi link e l'indirizzo di base, dalla voce
    /// <c>&lt;add key="gateway:&lt;alias&gt;" value="https://…/" /&gt;</c> degli appSettings del programma.</summary>
    public sealed class VoceGateway
    {
        public VoceGateway(string alias, Uri indirizzo)
        {
            Alias = alias;
            Indirizzo = indirizzo;
        }

        public string Alias { get; }

        /// <summary>L'indirizzo di base, con la barra finale: le chiamate vi si aggiungono.</summary>
        public Uri Indirizzo { get; }

        /// <summary>La voce dell'alias del link; un alias senza voce, o con un indirizzo non valido, blocca la firma.</summary>
        public static VoceGateway Da(string alias)
        {
            // Reads the key "gateway:" plus the alias, so alias "demo" reads "gateway:demo". A
            // missing key gives null.
            var valore = ConfigurationManager.AppSettings["gateway:" + alias];
            if (valore == null || !Uri.TryCreate(valore.TrimEnd('/') + "/", UriKind.Absolute, out var indirizzo))
                throw new FirmaBloccataException(MotivoBlocco.AliasSconosciuto);
            return new VoceGateway(alias, indirizzo);
        }
    }
}
