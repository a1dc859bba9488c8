/*
 * Shows secrets masked on settings pages and, on save, keeps the stored secret when the form sends
 * back the masked text (or nothing).
 */
namespace RenraTia.Platform;

public static class MaskedSecretHelper
{
    private const string Mask = "******";

    /// <summary>"LTAI5tAbcdEf1234" becomes "LTA******1234"; secrets of 8 characters or fewer are fully masked.</summary>
    public static string? MaskSecret(string? secret)
    {
        if (string.IsNullOrEmpty(secret))
        {
            return secret;
        }
        return secret.Length <= 8 ? Mask : secret[..3] + Mask + secret[^4..];
    }

    public static string? UnmaskOrKeep(string? submitted, string? current)
    {
        if (submitted == null || submitted.Contains(Mask))
        {
            return current;
        }
        return string.IsNullOrWhiteSpace(submitted) ? null : submitted.Trim();
    }
}
