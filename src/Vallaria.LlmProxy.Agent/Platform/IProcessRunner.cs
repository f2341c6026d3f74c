namespace Vallaria.LlmProxy.Agent.Platform;

/// <summary>
/// Führt einen Unterprozess mit Zeitlimit aus.
/// </summary>
public interface IProcessRunner
{
    /// <summary>
    /// Runs fileName with arguments, limited by timeout; ct can stop it sooner.
    /// </summary>
    Task<ProcessResult> RunAsync(string fileName, IReadOnlyList<string> arguments, TimeSpan timeout, CancellationToken ct);
}
