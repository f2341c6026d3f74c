/*
 * Starts backend programs directly through Process.Start with an argument list, so no shell parses
 * the arguments, and wraps each one in a ChildProcess. On Linux, the wrapper can scan /proc to
 * find every descendant of the child, identifying each one by PID plus start time. Those
 * descendants feed ProcessIds and can be killed once the child is gone. Start failures reach
 * callers as InvalidOperationException.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;

namespace Vallaria.LlmProxy.Agent.Platform;

/// <summary>
/// Startet Backends als echte Kindprozesse: ohne Shell, mit der Umgebung des
/// Agenten und den angegebenen Variablen darüber. Standardausgabe und
/// -fehler erbt der Kindprozess vom Agenten.
/// </summary>
public sealed class ProcessLauncher : IProcessLauncher
{
    /// <inheritdoc />
    /// <exception cref="InvalidOperationException">Das Programm lässt sich nicht starten.</exception>
    public IChildProcess Start(string fileName, IReadOnlyList<string> arguments,
        IReadOnlyDictionary<string, string>? environment = null)
    {
        var startInfo = new ProcessStartInfo(fileName) { UseShellExecute = false };
        foreach (var argument in arguments)
            startInfo.ArgumentList.Add(argument);
        // Given variables override inherited ones with the same name, and a null dictionary adds
        // nothing.
        foreach (var (name, value) in environment ?? new Dictionary<string, string>())
            startInfo.Environment[name] = value;
        try
        {
            // A null result from Process.Start is turned into the same exception type as a start
            // failure.
            return new ChildProcess(Process.Start(startInfo)
                ?? throw new InvalidOperationException($"{fileName} wurde nicht gestartet."));
        }
        catch (Win32Exception ex)
        {
            // A Win32Exception, for example for a missing or non-executable file, is wrapped and
            // kept as the inner exception.
            throw new InvalidOperationException($"{fileName} lässt sich nicht starten: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Ein gestarteter Kindprozess. Unter Linux merkt er sich über die
    /// Elternverweise in <c>/proc</c> seine Nachfahren (PID samt Startzeit,
    /// damit eine wiederverwendete PID nicht als eigene gilt).
    /// </summary>
    private sealed class ChildProcess(Process process) : IChildProcess
    {
        /// <summary>
        /// TrackDescendants builds a new dictionary and swaps in the reference. Readers such as
        /// ProcessIds and KillOrphansAsync therefore see either the old or the new snapshot, never
        /// a partly filled one.
        /// </summary>
        private volatile IReadOnlyDictionary<int, long> _descendants = new Dictionary<int, long>();

        public int Id { get; } = process.Id;

        public bool HasExited => process.HasExited;

        /// <summary>
        /// The child's own Id always comes first. Descendants appear only after TrackDescendants
        /// has run on Linux.
        /// </summary>
        public IReadOnlyCollection<int> ProcessIds => [Id, .. _descendants.Keys];

        public void TrackDescendants()
        {
            if (!OperatingSystem.IsLinux() || process.HasExited)
                return;
            // Walks breadth-first from the child through the parent index. Example: child 100 has
            // 101 and 102, and 102 has 103, so found becomes {101, 102, 103}; TryAdd keeps a PID
            // from being queued twice.
            var all = ReadAllStats();
            var children = all.ToLookup(entry => entry.Value.Parent, entry => entry.Key);
            var found = new Dictionary<int, long>();
            var queue = new Queue<int>([Id]);
            while (queue.TryDequeue(out var pid))
            {
                foreach (var child in children[pid])
                {
                    if (found.TryAdd(child, all[child].StartTime))
                        queue.Enqueue(child);
                }
            }
            // Früher gemerkte Nachfahren, die sich vom Baum gelöst haben, bleiben gemerkt, solange sie leben.
            foreach (var (pid, startTime) in _descendants)
            {
                // A remembered PID is kept only if its start time still matches, so a PID reused
                // by an unrelated process drops out.
                if (all.TryGetValue(pid, out var stat) && stat.StartTime == startTime)
                    found.TryAdd(pid, startTime);
            }
            _descendants = found;
        }

        public async Task<int> WaitForExitAsync(CancellationToken ct = default)
        {
            await process.WaitForExitAsync(ct);
            // ExitCode is read only after the wait has completed.
            return process.ExitCode;
        }

        public void Kill() => ProcessRunner.TryKill(process);

        /// <summary>
        /// Runs on Linux only; everywhere else it returns 0 without doing anything. Each remembered
        /// descendant still alive is killed together with its tree. The method then polls every 100
        /// ms until all of them are gone or the wait has elapsed. The count returned is the number
        /// of kill calls that went through, not the number of processes confirmed gone.
        /// </summary>
        public async Task<int> KillOrphansAsync(TimeSpan wait)
        {
            if (!OperatingSystem.IsLinux())
                return 0;
            var killed = new List<KeyValuePair<int, long>>();
            foreach (var entry in _descendants)
            {
                // Checking the start time before killing keeps a reused PID from being killed.
                if (!IsAlive(entry.Key, entry.Value))
                    continue;
                try
                {
                    using var orphan = Process.GetProcessById(entry.Key);
                    orphan.Kill(entireProcessTree: true);
                    killed.Add(entry);
                }
                catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or Win32Exception)
                {
                    // inzwischen beendet
                }
            }
            var started = Stopwatch.GetTimestamp();
            while (killed.Any(entry => IsAlive(entry.Key, entry.Value)) && Stopwatch.GetElapsedTime(started) < wait)
                await Task.Delay(100);
            return killed.Count;
        }

        public void Dispose() => process.Dispose();

        private static bool IsAlive(int pid, long startTime) =>
            TryReadStat(pid, out var stat) && stat.StartTime == startTime;

        /// <summary>Alle lebenden Prozesse mit Elternprozess und Startzeit.</summary>
        private static Dictionary<int, ProcStat> ReadAllStats()
        {
            var result = new Dictionary<int, ProcStat>();
            foreach (var directory in Directory.EnumerateDirectories("/proc"))
            {
                // Only numeric directory names in /proc are processes, so entries such as self are
                // skipped.
                if (int.TryParse(Path.GetFileName(directory), NumberStyles.None, CultureInfo.InvariantCulture, out var pid)
                    && TryReadStat(pid, out var stat))
                    result[pid] = stat;
            }
            return result;
        }

        /// <summary>
        /// Liest Elternprozess (Feld 4) und Startzeit (Feld 22) aus <c>/proc/&lt;pid&gt;/stat</c>;
        /// <b>false</b> für einen beendeten Prozess oder einen Zombie.
        /// </summary>
        private static bool TryReadStat(int pid, out ProcStat stat)
        {
            stat = default;
            string text;
            try
            {
                // A process that exits between the directory listing and this read gives an
                // IOException, which is returned as false.
                text = File.ReadAllText($"/proc/{pid.ToString(CultureInfo.InvariantCulture)}/stat");
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return false;
            }
            // Der Programmname in Klammern darf Leerzeichen und Klammern enthalten.
            var end = text.LastIndexOf(')');
            // end + 2 skips the closing parenthesis and the following space. In "123 (my prog) S 1
            // …", fields[0] is the state "S" and fields[1] is the parent "1", and fields[19] is
            // field 22.
            if (end < 0 || end + 2 > text.Length)
                return false;
            var fields = text[(end + 2)..].Split(' ');
            // A zombie, fewer than 20 fields or an unparsable parent or start time all count as
            // not alive.
            if (fields.Length < 20 || fields[0] == "Z"
                || !int.TryParse(fields[1], NumberStyles.None, CultureInfo.InvariantCulture, out var parent)
                || !long.TryParse(fields[19], NumberStyles.None, CultureInfo.InvariantCulture, out var startTime))
                return false;
            stat = new ProcStat(parent, startTime);
            return true;
        }

        /// <summary>
        /// StartTime is the value of field 22 in /proc stat, counted in clock ticks since boot.
        /// Only equality between two readings matters here.
        /// </summary>
        private readonly record struct ProcStat(int Parent, long StartTime);
    }
}
