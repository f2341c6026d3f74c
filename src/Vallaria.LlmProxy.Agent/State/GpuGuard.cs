using System.Globalization;

using Vallaria.LlmProxy.Agent.Hardware;
using Vallaria.LlmProxy.Contracts.Messages;

namespace Vallaria.LlmProxy.Agent.State;

/// <summary>
/// Rohdaten eines GPU-Samples: die Compute-Prozesse, die Auslastung je Gerät
/// (<c>UtilPct</c>) sowie, ob der Agent zuletzt untätig war.
/// </summary>
public sealed record GpuSample(
    IReadOnlyList<GpuProcess>? Processes,
    IReadOnlyCollection<int> OwnProcessIds,
    IReadOnlyList<GpuInfo> Gpus,
    bool AgentIdle);

/// <summary>Schwellenwerte des GPU-Wächters, aus der Konfiguration übernommen.</summary>
public sealed record GpuGuardSettings(
    IReadOnlyCollection<string> AllowList,
    TimeSpan ClearAfter,
    int ForeignUtilizationPercent);

/// <summary>
/// Erkennt, dass ein anderer Prozess die GPU belegt — auf Basis der gelieferten
/// Samples, ohne selbst abzufragen.
/// </summary>
public sealed class GpuGuard(TimeProvider timeProvider)
{
    /// <summary>Wie lange eine Hochlast ohne fremden Compute-Prozess bestehen muss.</summary>
    public static readonly TimeSpan ForeignLoadFor = TimeSpan.FromSeconds(20);

    /// <summary>Zeitfenster ohne Agent-Anfrage, ab dem der Agent als untätig gilt.</summary>
    public static readonly TimeSpan AgentIdleAfter = TimeSpan.FromSeconds(15);

    /// <summary>
    /// State is kept across calls and nothing in the class synchronizes it, so Update must come
    /// from one caller at a time.
    /// </summary>
    public bool IsBlocked { get; private set; }

    public string? Reason { get; private set; }

    public string? ForeignProcess { get; private set; }

    public DateTimeOffset? BlockedSince { get; private set; }

    /// <summary>Rückwärtskompatible Prozess-Form; ohne GPU-Daten kein Hochlast-Kriterium.</summary>
    public bool Update(
        IReadOnlyList<GpuProcess>? processes,
        IReadOnlyCollection<int> ownPids,
        IReadOnlyCollection<string> allowList,
        TimeSpan clearAfter)
    {
        // A threshold of 0 and AgentIdle false turn the load criterion off entirely.
        return Update(new GpuSample(processes, ownPids, Array.Empty<GpuInfo>(), false),
            new GpuGuardSettings(allowList, clearAfter, 0));
    }

    /// <returns><c>true</c>, wenn sich der Sperrzustand geändert hat.</returns>
    public bool Update(GpuSample sample, GpuGuardSettings settings)
    {
        var now = timeProvider.GetUtcNow();

        // Kriterium 1: fremder Prozess auf der GPU, der nicht auf der
        // Erlaubt-Liste steht.
        GpuProcess? foreign = sample.Processes?.FirstOrDefault(p =>
            !sample.OwnProcessIds.Contains(p.Pid) && !IsAllowed(p.ProcessName, settings.AllowList));

        // Kriterium 2: GPU-Auslastung über der Schwelle, während der Agent
        // untätig ist.
        var utilization = MaxUtilization(sample.Gpus);
        // A threshold of 0 or less disables this criterion. If no device reports a percentage,
        // utilization is null and never counts as high.
        var loadedHigh = settings.ForeignUtilizationPercent > 0
            && sample.AgentIdle
            && utilization is { } u
            && u >= settings.ForeignUtilizationPercent;
        if (loadedHigh)
        {
            // ??= keeps the first time it was seen. A single sample below the threshold resets the
            // timer, so 20 s of high load must be unbroken.
            _highLoadSince ??= now;
        }
        else
        {
            _highLoadSince = null;
        }

        var highLoadConfirmed = _highLoadSince is { } since
            && now - since >= ForeignLoadFor;

        // Sperre wegen Fremdlast halten, solange der Agent noch arbeitet.
        var holdLoadDrain = IsBlocked
            && Reason == "foreign-gpu-load"
            && !sample.AgentIdle;

        var before = IsBlocked;
        if (foreign is not null || highLoadConfirmed || holdLoadDrain)
        {
            // Refreshed on every blocking sample, so ClearAfter counts from the last one.
            _lastForeignSeen = now;
            // A foreign process takes precedence over load. During holdLoadDrain, Reason and
            // ForeignProcess keep their previous values.
            if (foreign is not null)
            {
                Reason = "foreign-gpu-process";
                ForeignProcess = NormalizeName(foreign.ProcessName);
            }
            else if (highLoadConfirmed)
            {
                Reason = "foreign-gpu-load";
                ForeignProcess = string.Create(
                    CultureInfo.InvariantCulture,
                    $"GPU-Auslastung {utilization} % ohne eigene Anfrage");
            }

            // BlockedSince is set only on the transition into the blocked state.
            if (!IsBlocked)
            {
                IsBlocked = true;
                BlockedSince = now;
            }
        }
        else if (IsBlocked && (_lastForeignSeen is null || now - _lastForeignSeen.Value >= settings.ClearAfter))
        {
            IsBlocked = false;
            BlockedSince = null;
            ForeignProcess = null;
            Reason = null;
        }

        // True only when the blocked state flipped, not when only the reason changed.
        return before != IsBlocked;
    }

    /// <summary>Höchste gemeldete Auslastung über alle Geräte; <c>null</c>, wenn kein
    /// Gerät eine Prozentangabe liefert.</summary>
    public static int? MaxUtilization(IReadOnlyList<GpuInfo> gpus)
    {
        int? max = null;
        foreach (var gpu in gpus)
        {
            // Devices without UtilPct are skipped.
            if (gpu.UtilPct is { } utilization && (max is null || utilization > max))
            {
                max = utilization;
            }
        }

        return max;
    }

    /// <summary>Beginnt der Prozessname mit einem Eintrag der Erlaubt-Liste? Groß-
    /// und Kleinschreibung werden ignoriert.</summary>
    public static bool IsAllowed(string processName, IReadOnlyCollection<string> allowList)
    {
        var name = NormalizeName(processName);
        if (name.Length == 0)
        {
            // An empty or path-only name is never allowed.
            return false;
        }

        foreach (var entry in allowList)
        {
            var fragment = NormalizeName(entry);
            // Prefix match on normalized names, e.g. entry "python" allows "python3". Empty
            // entries are ignored.
            if (fragment.Length > 0 && name.StartsWith(fragment, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>Vollen Pfad und das Suffix <c>.exe</c> entfernen, damit sowohl der
    /// Image-Name als auch ein Pfad korrekt eingeordnet wird.</summary>
    public static string NormalizeName(string processName)
    {
        // Example: "\"C:\\Tools\\Foo.EXE\"" becomes "Foo". Only one trailing ".exe" is removed.
        var name = processName.Trim().Trim('"');
        var slash = name.LastIndexOfAny(['/', '\\']);
        if (slash >= 0)
        {
            name = name[(slash + 1)..];
        }

        if (name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
        {
            name = name[..^4];
        }

        return name;
    }

    private DateTimeOffset? _lastForeignSeen;
    private DateTimeOffset? _highLoadSince;
}
