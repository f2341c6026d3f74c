using Vallaria.LlmProxy.Contracts.Messages;

namespace Vallaria.LlmProxy.Agent.Switching;

/// <summary>
/// Vista dei modelli e del cambio per hello/heartbeat verso il server e per lo
/// stato locale; riceve le richieste di profilo (demand).
/// </summary>
public interface IModelReport
{
    string? ActiveProfile { get; }
    /// <summary>
    /// Loaded models and standby models; the status file stores them as Models and Standby.
    /// </summary>
    ModelLists Lists();
    SwitchStatus Switching();
    void OnDemand(DemandMessage demand);
}
