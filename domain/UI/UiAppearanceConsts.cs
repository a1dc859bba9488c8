/*
 * The appearance choices a user can store (theme, accent colour, corner radius, font size,
 * density), and the normalizer that keeps a stored or submitted value within its choices.
 */
namespace RenraTia.Shared;

public static class UiAppearanceConsts
{
    public static class ThemeMode
    {
        public static readonly string[] All = ["auto", "light", "dark"];
    }

    public static class Accent
    {
        public static readonly string[] All = ["blue", "green", "purple", "orange", "red", "teal"];
    }

    public static class Radius
    {
        public static readonly string[] All = ["sharp", "soft", "round"];
    }

    public static class FontScale
    {
        public static readonly string[] All = ["sm", "md", "lg"];
    }

    public static class Density
    {
        public static readonly string[] All = ["compact", "comfortable"];
    }

    /// <summary>The allowed value matching <paramref name="value"/> (trimmed, any case), else <paramref name="fallback"/>.</summary>
    public static string Normalize(string? value, IEnumerable<string> allowed, string fallback)
        => allowed.FirstOrDefault(x => string.Equals(x, value?.Trim(), StringComparison.OrdinalIgnoreCase)) ?? fallback;
}
