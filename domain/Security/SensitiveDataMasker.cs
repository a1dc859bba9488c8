/*
 * Masks personal data for display: phone numbers, e-mail addresses, names, ID card numbers, and a
 * fallback that picks the kind from the value. Null and empty values are returned unchanged.
 */
namespace RenraTia.Security;

public static class SensitiveDataMasker
{
    /// <summary>13812345678 → 138****5678.</summary>
    public static string? Phone(string? value)
        => string.IsNullOrEmpty(value) || value.Length < 7 ? Keep(value, 1, 0) : Keep(value, 3, 4);

    /// <summary>zhang@example.com → z****@example.com.</summary>
    public static string? Email(string? value)
    {
        var at = value?.IndexOf('@') ?? -1;
        return at <= 0 ? Keep(value, 1, 0) : value![0] + new string('*', Math.Max(at - 1, 1)) + value[at..];
    }

    /// <summary>张三 → 张*, 欧阳娜娜 → 欧***.</summary>
    public static string? Name(string? value) => Keep(value, 1, 0);

    /// <summary>110101199001011234 → 110101********1234.</summary>
    public static string? IdCard(string? value)
        => string.IsNullOrEmpty(value) || value.Length < 15 ? Keep(value, 1, 1) : Keep(value, 6, 4);

    public static string? Auto(string? value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return value;
        }
        if (value.Contains('@'))
        {
            return Email(value);
        }
        if (value.Length is 15 or 18 && value[..^1].All(char.IsDigit))
        {
            return IdCard(value);
        }
        if (value.Length >= 7 && value.All(c => char.IsDigit(c) || c is '+' or '-' or ' '))
        {
            return Phone(value);
        }
        return Keep(value, value.Length / 4, value.Length / 4);
    }

    /// <summary>Keeps <paramref name="head"/> leading and <paramref name="tail"/> trailing characters and stars the rest (at least one star).</summary>
    private static string? Keep(string? value, int head, int tail)
    {
        if (string.IsNullOrEmpty(value))
        {
            return value;
        }
        if (head + tail >= value.Length)
        {
            head = Math.Min(head, value.Length - 1);
            tail = 0;
        }
        return value[..head] + new string('*', Math.Max(value.Length - head - tail, 1)) + value[(value.Length - tail)..];
    }
}
