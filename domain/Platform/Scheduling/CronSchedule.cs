/*
 * Cron expressions of scheduled jobs and report subscriptions: parsing and next occurrence (five
 * fields, or six with seconds, in local time) on Cronos, and the shape of common expressions for
 * their localized description.
 */
using Cronos;

namespace RenraTia.Platform;

/// <summary>
/// Parses cron text with Cronos and finds its next run in local time. Six fields are read as
/// seconds-first; other counts use the standard five-field format. GetNextOccurrence treats its
/// input as local wall time, lets Cronos apply the local zone's rules, and returns local wall time.
/// CronDescription classifies the text by its shape alone and never parses it with Cronos, so
/// Custom does not mean invalid.
/// </summary>
public class CronSchedule
{
    private readonly CronExpression _expression;

    private CronSchedule(CronExpression expression)
    {
        _expression = expression;
    }

    public static bool TryParse(string? expression, out CronSchedule? schedule, out string? error)
    {
        schedule = null;
        error = null;
        if (string.IsNullOrWhiteSpace(expression))
        {
            error = "Cron expression is empty.";
            return false;
        }
        // The field count chooses the format: with six fields the first is seconds, and any other
        // count is handed to Cronos as standard format.
        var fields = expression.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries).Length;
        try
        {
            schedule = new CronSchedule(CronExpression.Parse(expression.Trim(), fields == 6 ? CronFormat.IncludeSeconds : CronFormat.Standard));
            return true;
        }
        catch (CronFormatException ex)
        {
            error = ex.Message;
            return false;
        }
    }

    /// <summary>The first occurrence after <paramref name="from"/> (local time), or null when there is none.</summary>
    public DateTime? GetNextOccurrence(DateTime from)
    {
        // Cronos takes a UTC instant plus the zone, so the input is marked Local whatever its Kind
        // before conversion.
        var fromUtc = DateTime.SpecifyKind(from, DateTimeKind.Local).ToUniversalTime();
        var next = _expression.GetNextOccurrence(fromUtc, TimeZoneInfo.Local);
        // Converted back to local wall time with Kind Unspecified.
        return next.HasValue ? DateTime.SpecifyKind(next.Value.ToLocalTime(), DateTimeKind.Unspecified) : null;
    }
}

public enum CronDescriptionKind
{
    EveryMinute,
    EveryNMinutes,
    Daily,
    Weekly,
    Monthly,
    Custom
}

/// <summary>Recognizes the common five-field shapes; anything else is Custom.</summary>
public class CronDescription
{
    public CronDescriptionKind Kind { get; private init; } = CronDescriptionKind.Custom;
    public int Number { get; private init; }
    /// <summary>HH:mm of daily, weekly and monthly schedules.</summary>
    public string? TimeText { get; private init; }
    /// <summary>0 = Sunday ... 6 = Saturday.</summary>
    public int? Weekday { get; private init; }
    public int? DayOfMonth { get; private init; }

    public static CronDescription Describe(string? cron)
    {
        // Null or blank text splits to zero fields and falls to Custom.
        var f = (cron ?? string.Empty).Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (f.Length != 5)
        {
            return new CronDescription();
        }
        if (f.All(x => x == "*"))
        {
            return new CronDescription { Kind = CronDescriptionKind.EveryMinute };
        }
        if (f[0].StartsWith("*/") && int.TryParse(f[0][2..], out var n) && f.Skip(1).All(x => x == "*"))
        {
            return new CronDescription { Kind = CronDescriptionKind.EveryNMinutes, Number = n };
        }
        // Minute and hour must be plain numbers and month must be "*"; lists or ranges such as
        // "0,30" end as Custom.
        if (!int.TryParse(f[0], out var minute) || !int.TryParse(f[1], out var hour) || f[3] != "*")
        {
            return new CronDescription();
        }
        var time = $"{hour:00}:{minute:00}";
        if (f[2] == "*" && f[4] == "*")
        {
            return new CronDescription { Kind = CronDescriptionKind.Daily, TimeText = time };
        }
        // Cron accepts 7 as Sunday, and % 7 maps it to 0, so "30 8 * * 7" gives Weekly, 08:30,
        // Weekday 0.
        if (f[2] == "*" && int.TryParse(f[4], out var weekday) && weekday is >= 0 and <= 7)
        {
            return new CronDescription { Kind = CronDescriptionKind.Weekly, TimeText = time, Weekday = weekday % 7 };
        }
        // The day is not range-checked: "0 9 15 * *" gives Monthly, 09:00, DayOfMonth 15.
        if (f[4] == "*" && int.TryParse(f[2], out var day))
        {
            return new CronDescription { Kind = CronDescriptionKind.Monthly, TimeText = time, DayOfMonth = day };
        }
        return new CronDescription();
    }
}
