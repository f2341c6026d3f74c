using Vallaria.LlmProxy.Contracts.Messages;

namespace Vallaria.LlmProxy.Agent.Switching;

/// <summary>
/// Vista read-only del coordinator per gli StateReport verso l'hub
/// (specifica §6.3).
/// </summary>
public interface IModelReport
{
    string? ActiveProfile { get; }
    ModelLists Lists();
    SwitchStatus Switching();
    void OnDemand(DemandMessage demand);
}
