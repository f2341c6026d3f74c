using System.Diagnostics;
using System.Text;

namespace Vallaria.LlmProxy.Agent.Platform;

/// <summary>Ergebnis eines Programmlaufs.</summary>
public sealed record ProcessResult(int ExitCode, string StandardOutput);

/// <summary>Ein gestarteter Kindprozess.</summary>
public interface IChildProcess : IDisposable
{
    int Id { get; }

    /// <summary>Die PIDs des Prozessbaums. Standard: nur der eigene.</summary>
    IReadOnlyCollection<int> ProcessIds => [Id];

    bool HasExited { get; }

    /// <summary>
    /// Merkt alle Nachfahren, solange der Wurzelprozess lebt. Standard: ohne Wirkung.
    /// </summary>
    void TrackDescendants()
    {
    }

    Task<int> WaitForExitAsync(CancellationToken ct = default);

    void Kill();

    /// <summary>Beendet die zuletzt belegten PIDs, die noch leben. Standard: keine.</summary>
    Task<int> KillOrphansAsync(TimeSpan wait)
    {
        return Task.FromResult(0);
    }
}

/// <summary>
/// Führt ein Programm aus und wartet auf sein Ende.
/// </summary>
public sealed class ProcessRunner : IProcessRunner
{
    /// <summary>Startet das Programm und wartet höchstens <paramref name="timeout"/> aufs Ende.</summary>
    public async Task<ProcessResult?> RunAsync(string fileName, IReadOnlyList<string> arguments, TimeSpan timeout, CancellationToken ct)
    {
        // UseShellExecute must be false for the stream redirection below. ArgumentList passes each
        // argument as its own entry, so callers never quote or escape anything.
        ProcessStartInfo startInfo = new ProcessStartInfo(fileName)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
            StandardOutputEncoding = Encoding.UTF8
        };
        foreach (string argument in arguments)
        {
            startInfo.ArgumentList.Add(argument);
        }

        Process process;
        try
        {
            process = Process.Start(startInfo) ?? throw new InvalidOperationException("Process.Start returned null");
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception || ex is InvalidOperationException || ex is FileNotFoundException)
        {
            // A program that cannot be started gives null, the same as a timeout, so callers
            // handle both as "no result" without catching exceptions.
            return null;
        }

        using (process)
        {
        using CancellationTokenSource timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeoutCts.CancelAfter(timeout);
        try
        {
            // Both pipes are drained at the same time as the wait. If a child fills the stderr
            // pipe and nobody reads it, the child blocks and never exits. Stderr is read only to
            // keep that pipe empty.
            Task<string> readOutput = process.StandardOutput.ReadToEndAsync(timeoutCts.Token);
            Task<string> readError = process.StandardError.ReadToEndAsync(timeoutCts.Token);
            await process.WaitForExitAsync(timeoutCts.Token);
            string stdout = await readOutput;
            await readError;
            return new ProcessResult(process.ExitCode, stdout);
        }
        catch (OperationCanceledException)
        {
            TryKill(process);
            // A cancellation from the caller is rethrown. Only the runner's own timeout turns into
            // null.
            if (ct.IsCancellationRequested)
            {
                throw;
            }

            return null;
        }
        }
    }

    /// <summary>Beendet den Prozess samt seiner Kindprozesse. Stille bei Fehlschlag.</summary>
    internal static void TryKill(Process process)
    {
        try
        {
            if (!process.HasExited)
            {
                // entireProcessTree also ends the children the program started, so none keep
                // running after a timeout.
                process.Kill(entireProcessTree: true);
            }
        }
        catch (Exception ex) when (ex is InvalidOperationException || ex is System.ComponentModel.Win32Exception || ex is NotSupportedException)
        {
        }
    }
}
