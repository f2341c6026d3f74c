namespace Vallaria.LlmProxy.Agent.State;

/// <summary>Ende einer Pause zur nächsten Uhrzeit (<c>pause --until HH:mm</c>).</summary>
public static class PauseUntil
{
    /// <summary>
    /// Der nächste Zeitpunkt nach <paramref name="now"/>, zu dem die Uhr von
    /// <paramref name="zone"/> <paramref name="time"/> zeigt: heute, sonst morgen.
    /// Eine Uhrzeit, die eine Zeitumstellung überspringt, rückt auf das Ende der
    /// Lücke; eine doppelte gilt zuerst mit dem früheren Zeitpunkt.
    /// </summary>
    public static DateTimeOffset Next(TimeOnly time, DateTimeOffset now, TimeZoneInfo zone)
    {
        // Starts on the zone's local date of now. The loop ends at the latest on the following
        // day.
        for (var day = DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(now, zone).DateTime); ; day = day.AddDays(1))
        {
            foreach (var candidate in Instants(day.ToDateTime(time), zone))
            {
                if (candidate > now)
                    return candidate;
            }
        }
    }

    /// <summary>Die Zeitpunkte, zu denen die Uhr von <paramref name="zone"/> <paramref name="local"/> zeigt, frühester zuerst.</summary>
    private static IEnumerable<DateTimeOffset> Instants(DateTime local, TimeZoneInfo zone)
    {
        if (zone.IsAmbiguousTime(local))
            return zone.GetAmbiguousTimeOffsets(local).OrderDescending().Select(offset => new DateTimeOffset(local, offset));
        if (zone.IsInvalidTime(local))
        {
            // Die Lücke endet auf einer vollen Minute: erste gültige Minute danach.
            local = local.AddTicks(-(local.Ticks % TimeSpan.TicksPerMinute));
            while (zone.IsInvalidTime(local))
                local = local.AddMinutes(1);
        }
        return [new DateTimeOffset(local, zone.GetUtcOffset(local))];
    }
}
