using System.Threading.Tasks;
using Vallaria.LlmProxy.Contracts.Messages;

namespace Vallaria.LlmProxy.Agent.Relay;

/// <summary>
/// Trasporto host-agnostico delle risposte forwardate. In produzione e' il
/// tunnel WebSocket verso l'hub; nei test e' un sink in memoria. Separare
/// questa interfaccia dalla direzione matchmaker rende ForwardCoordinator
/// verificabile senza rete (specifica §3, §4.4 passi 5-6).
/// </summary>
public interface IForwardContext
{
    string RequestId { get; }
    bool Started { get; }
    void MarkStarted();

    /// <summary>Invia un messaggio al client. False se kill flag o trasporto
    /// cancellati/non disponibili: il caller puo' mappare in 0x07.</summary>
    Task<bool> SendAsync(AgentMessage message);
}
