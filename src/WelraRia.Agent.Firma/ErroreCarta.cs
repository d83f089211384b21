namespace WelraRia.Agent.Firma;

using System;

// Errore del dispositivo di firma: il codice della carta, il codice di Windows, il
// documento a cui si riferisce e il messaggio per l'utente.
public sealed class ErroreCarta : Exception
{
    /// <summary>
    /// The message depends on codice. codiceWindows shows in the text only for codes without their
    /// own message.
    /// </summary>
    internal ErroreCarta(CodiceCarta codice, int codiceWindows, int? documento = null,
                         Exception interna = null)
        : base(TraduzioneErroriCarta.Messaggio(codice, codiceWindows), interna)
    {
        Codice = codice;
        CodiceWindows = codiceWindows;
        Documento = documento;
        // Same text as Message, exposed under its own name.
        MessaggioUtente = Message;
    }

    public CodiceCarta Codice { get; }
    public int CodiceWindows { get; }
    public int? Documento { get; }
    public string MessaggioUtente { get; }
}
