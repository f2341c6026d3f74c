namespace Vallaria.LlmProxy.Contracts.Availability;

/// <summary>Wann der Agent Anfragen annehmen soll: immer oder in Zeitfenstern.</summary>
/// <param name="Mode">Immer oder nach Fenstern.</param>
/// <param name="Windows">Die Zeitfenster bei <see cref="PolicyMode.Window"/>.</param>
public sealed record AvailabilityPolicy(PolicyMode Mode, IReadOnlyList<AvailabilityWindow>? Windows = null);

/// <summary>Art der Verfügbarkeitsregel.</summary>
public enum PolicyMode
{
    Always,
    Window,
}

/// <summary>
/// Ein Zeitfenster in Europe/Berlin: beginnt an jedem der Wochentage um <paramref name="From"/> und endet um
/// <paramref name="To"/>; ist <paramref name="To"/> nicht später als <paramref name="From"/>, endet es am Folgetag.
/// </summary>
/// <param name="Days">Wochentage, an denen das Fenster beginnt.</param>
/// <param name="From">Beginn, Ortszeit Berlin.</param>
/// <param name="To">Ende, Ortszeit Berlin.</param>
public sealed record AvailabilityWindow(IReadOnlyList<DayOfWeek> Days, TimeOnly From, TimeOnly To);

/// <summary>Ergebnis einer Auswertung.</summary>
/// <param name="IsActive">Ob der Zeitpunkt in einem Fenster liegt.</param>
/// <param name="ActiveUntil">Ende dieses Fensters samt anschließender Fenster; ohne bei <see cref="PolicyMode.Always"/>.</param>
public sealed record AvailabilityStatus(bool IsActive, DateTimeOffset? ActiveUntil);

/// <summary>Wertet eine <see cref="AvailabilityPolicy"/> in der Zeitzone Europe/Berlin aus.</summary>
public sealed class AvailabilityCalculator
{
    // So weit reicht der Blick voraus; lückenlos anschließende Fenster enden spätestens hier.
    private const int HorizonDays = 8;

    private readonly TimeZoneInfo _zone = TimeZoneInfo.FindSystemTimeZoneById("Europe/Berlin");

    /// <summary>Ob <paramref name="now"/> in einem Fenster liegt, und bis wann es (mit anschließenden Fenstern) reicht.</summary>
    public AvailabilityStatus Evaluate(AvailabilityPolicy policy, DateTimeOffset now)
    {
        if (policy.Mode == PolicyMode.Always)
            return new AvailabilityStatus(true, null);

        var today = DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(now, _zone).DateTime);
        var windows = (
            from offset in Enumerable.Range(-1, HorizonDays + 2)
            let day = today.AddDays(offset)
            from window in policy.Windows ?? []
            where window.Days?.Contains(day.DayOfWeek) == true
            let start = ToUtc(day, window.From)
            let end = ToUtc(window.To <= window.From ? day.AddDays(1) : day, window.To)
            orderby start
            select (Start: start, End: end)).ToList();

        DateTimeOffset? until = null;
        foreach (var (start, end) in windows)
        {
            if (until is null)
            {
                if (start <= now && now < end)
                    until = end;
            }
            else if (start <= until)
            {
                // Schließt an oder überlappt: das Fenster läuft weiter.
                if (end > until)
                    until = end;
            }
            else
            {
                break;
            }
        }

        return new AvailabilityStatus(until is not null, until);
    }

    // Ortszeit in der Lücke der Sommerzeitumstellung gilt mit dem Versatz davor (02:30 → 03:30 Sommerzeit),
    // doppelte Ortszeit bei der Rückstellung mit der Normalzeit.
    private DateTimeOffset ToUtc(DateOnly day, TimeOnly time)
    {
        var local = day.ToDateTime(time);
        return new DateTimeOffset(local, _zone.GetUtcOffset(local)).ToUniversalTime();
    }
}
