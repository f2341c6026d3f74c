namespace Vallaria.LlmProxy.Agent.Switching;

public enum SwitchPhase
{
    /// <summary>
    /// First member has value zero, so default(SwitchPhase) reads as Loading.
    /// </summary>
    Loading,
    Ready,
    Draining,
    Unloading,
    GpuWait,
    Paused,
}
