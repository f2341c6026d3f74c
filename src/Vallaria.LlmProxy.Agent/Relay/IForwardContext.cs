using Vallaria.LlmProxy.Contracts.Messages;

namespace Vallaria.LlmProxy.Agent.Relay;

/// <summary>
/// Trasporto delle risposte inoltrate. In produzione e' la connessione
/// WebSocket verso il server; nei test e' un sink in memoria. Questa
/// interfaccia rende BackendForwarder verificabile senza rete.
/// </summary>
public interface IForwardContext
{
    /// <summary>
    /// The forwarder calls MarkStarted before the first reply it sends. After that, Started stays
    /// true, and errors are sent as not retryable because output already reached the client.
    /// </summary>
    string RequestId { get; }
    bool Started { get; }
    void MarkStarted();

    /// <summary>Invia un messaggio al server. False se la connessione non e'
    /// aperta o l'invio fallisce.</summary>
    Task<bool> SendAsync(AgentMessage message);
}
