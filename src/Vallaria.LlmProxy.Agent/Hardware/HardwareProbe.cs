using System.Runtime.InteropServices;
using System.Xml.Linq;
using Vallaria.LlmProxy.Agent.Platform;
using Vallaria.LlmProxy.Contracts.Messages;
using Microsoft.Extensions.Logging;
namespace Vallaria.LlmProxy.Agent.Hardware;

/// <summary>Ein Grafikprozessorprozess, wie ihn <c>nvidia-smi</c> meldet.</summary>
/// <param name="Pid">Prozesskennung.</param>
/// <param name="ProcessName">Prozessname, ohne Pfad.</param>
public sealed record GpuProcess(int Pid, string ProcessName);

public static class HardwareProbe
{
    /// <summary>Bestandsangabe zu Rechenknoten und Grafikprozessoren.</summary>
    public static HardwareInfo Describe(IReadOnlyList<GpuInfo> gpus)
    {
        long? memoryMiB = null;
        // A zero or negative value means the runtime reports no usable memory figure, so the size
        // stays null. For example, 17179869184 bytes / 1048576 = 16384 MiB.
        var availableBytes = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes;
        if (availableBytes > 0)
            memoryMiB = availableBytes / (1024 * 1024);
        return new HardwareInfo(
            $"{RuntimeInformation.OSDescription} ({RuntimeInformation.OSArchitecture})",
            Environment.MachineName,
            Environment.ProcessorCount,
            memoryMiB,
            gpus);
    }

    public static async Task<HardwareInfo> DescribeAsync(NvidiaSmi nvidiaSmi, CancellationToken ct)
        => Describe(await nvidiaSmi.QueryGpusAsync(ct));
}

public sealed class NvidiaSmi(IProcessRunner runner, ILogger<NvidiaSmi> logger, Func<string?>? findExecutable = null)
{
    /// <summary>Name des Werkzeugs, gestartet über den <c>PATH</c>.</summary>
    public const string Executable = "nvidia-smi";

    // Ohne Treiber (Linux-Entwicklungskiste) scheitert jede Abfrage neu — die Meldung erscheint aber nur einmal, bis es wieder klappt.
    private int _unavailableLogged;

    public async Task<IReadOnlyList<GpuInfo>> QueryGpusAsync(CancellationToken ct)
    {
        var output = await RunAsync(GpuQueryArgs, ct);
        // A failed run yields an empty list, so the GPU values simply stay empty.
        return output is null ? [] : ParseGpus(output);
    }

    public async Task<IReadOnlyList<GpuProcess>?> QueryComputeAppsAsync(CancellationToken ct)
    {
        var output = await RunAsync(ComputeAppsArgs, ct);
        // Null means the tool did not run, which is kept apart from an empty list meaning no
        // compute processes.
        return output is null ? null : ParseComputeApps(output);
    }

    /// <summary>
    /// Wo das NVIDIA-Werkzeug auf der Platte liegt. Unter Windows werden das Systemverzeichnis und der NVSMI-Ordner
    /// unter <c>Program Files</c> geprüft; unter Linux reicht der <c>PATH</c>-Start, den der nackte Name erzwingt.
    /// </summary>
    public static string? FindExecutable()
        => FindExecutable(OperatingSystem.IsWindows(), Environment.SystemDirectory, Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), File.Exists);

    /// <summary>
    /// Testbare Form: Plattform, Verzeichnisse und Dateiprüfung kommen vom Aufrufer.
    /// </summary>
    internal static string? FindExecutable(bool windows, string systemDirectory, string programFiles, Func<string, bool> exists)
    {
        // Outside Windows the bare name is returned, and the process start resolves it through
        // PATH.
        if (!windows)
            return Executable;

        // The system directory is checked first, and the first file that exists wins.
        return new[]
            {
                Path.Combine(systemDirectory, "nvidia-smi.exe"),
                Path.Combine(programFiles, "NVIDIA Corporation", "NVSMI", "nvidia-smi.exe"),
            }.FirstOrDefault(exists);
    }

    private async Task<string?> RunAsync(string[] args, CancellationToken ct)
    {
        // An injected lookup replaces the disk search. A null path skips the run and counts as
        // unavailable.
        var executable = (findExecutable ?? FindExecutable)();
        var result = executable is null ? null : await runner.RunAsync(executable, args, Timeout, ct);
        // This also catches a null result, so a missing executable is logged with an empty exit
        // code.
        if (result?.ExitCode is not 0)
        {
            // The exchange keeps the message to once per outage, even when queries run
            // concurrently.
            if (Interlocked.Exchange(ref _unavailableLogged, 1) is 0)
                logger.LogInformation("nvidia-smi nicht verfügbar (Exit {ExitCode}); GPU-Werte bleiben leer", result?.ExitCode);
            return null;
        }

        // Resetting the flag here re-arms the outage message and reports recovery once.
        if (Interlocked.Exchange(ref _unavailableLogged, 0) is 1)
            logger.LogInformation("nvidia-smi wieder verfügbar");
        return result.StandardOutput;
    }

    internal static readonly string[] GpuQueryArgs = [
        "--query-gpu=name,memory.total,memory.used,utilization.gpu,temperature.gpu,power.draw",
        "--format=csv,noheader,nounits",
    ];
    internal static readonly string[] ComputeAppsArgs = ["-q", "-x"];

    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

    public static IReadOnlyList<GpuInfo> ParseGpus(string csv)
    {
        var result = new List<GpuInfo>();
        foreach (var line in Lines(csv))
        {
            // The five numeric fields must stay in the same order as in GpuQueryArgs.
            var p = line.Split(',').Select(s => s.Trim()).ToArray();
            if (p.Length < 6 || p[0].Length == 0)
                continue;
            // Der Name kann Kommas enthalten, die Zahlenfelder hinter ihm nicht.
            var name = string.Join(", ", p[..^5]);
            var numbers = p[^5..];
            result.Add(new GpuInfo(name,
                ParseInt(numbers[0]),
                ParseInt(numbers[1]),
                ParseInt(numbers[2]),
                ParseInt(numbers[3]),
                ParseDouble(numbers[4])));
        }
        return result;
    }

    // Nur reine Rechenprozesse zählen; fremde Grafik — Anzeige, Browser — bleibt außen vor.
    public static IReadOnlyList<GpuProcess> ParseComputeApps(string xml)
    {
        XDocument doc;
        try
        {
            // The default reader settings reject a DOCTYPE with an XmlException, which would turn
            // every run into an empty list.
            var settings = new System.Xml.XmlReaderSettings { DtdProcessing = System.Xml.DtdProcessing.Ignore };
            using var reader = System.Xml.XmlReader.Create(new StringReader(xml), settings);
            doc = XDocument.Load(reader);
        }
        catch (System.Xml.XmlException)
        {
            // Die Ausgabe eines sterbenden Treibers ist keine Besonderheit.
            return Array.Empty<GpuProcess>();
        }

        var result = new List<GpuProcess>();
        foreach (var info in doc.Descendants("process_info"))
        {
            // Entries with no type or an unparsable pid are dropped.
            if (IsComputeOnly((string?)info.Element("type")) && int.TryParse((string?)info.Element("pid"), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var pid))
                result.Add(new GpuProcess(pid, ((string?)info.Element("process_name") ?? "").Trim()));
        }
        return result;
    }

    /// <summary>
    /// Ein Prozess kann Rechen- und Grafiklast zugleich halten (Typ <c>C+G</c>).
    /// Gezählt wird nur reines Rechnen; sobald Grafik dabei ist, gehört der Prozess nicht hierher.
    /// </summary>
    private static bool IsComputeOnly(string? type)
    {
        // "C+G" gives ["C","G"] and is rejected. "C" is accepted. A null type gives [""] and is
        // rejected.
        var kinds = (type ?? "").Split('+', StringSplitOptions.TrimEntries);
        return kinds.Contains("C") && !kinds.Contains("G");
    }

    private static IEnumerable<string> Lines(string text)
        => text.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    // Ohne Treiber steht „[N/A]“ in den Feldern; Kommazahlen werden gerundet.
    private static int? ParseInt(string value)
        => double.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var number)
            ? (int)Math.Round(number)
            : null;

    private static double? ParseDouble(string value)
        => double.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var number)
            ? number
            : null;
}
