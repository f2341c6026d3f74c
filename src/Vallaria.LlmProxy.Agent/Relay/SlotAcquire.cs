using System.Collections.Concurrent;
using Vallaria.LlmProxy.Contracts.Messages;
using Microsoft.Extensions.Logging;

namespace Vallaria.LlmProxy.Agent.Relay;

/// <summary>Esito dello slot di concorrenza per-profilo consegnato dal
/// processor all'engine adapter (specifica §3.2, §4.4 step 4).</summary>
public enum SlotAcquire
{
    Acquired,

    /// <summary>Non si sa (boot race): l'adapter decide dalla propria
    /// capacita' e ritenta in Admit se accettata ma assente.</summary>
    Unknown,

    /// <summary>Capacita' confermata assente: passare al caricamento</summary>
    NotLoaded,

    /// <summary>Capacita' confermata esaurita (&gt;= max_concurrency)</summary>
    Full,
}
