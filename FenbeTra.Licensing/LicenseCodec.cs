/*
 * Packs payload and signature bytes into a framed text block, and TryUnwrap undoes it. Wrap
 * Base64-encodes both arrays, joins them with a dot, cuts the result into 31-character lines and
 * adds header and footer lines.
 */
namespace FenbeTra.Licensing;

public static class LicenseCodec
{
    private const string Header = "-----BEGIN FENBETRA LICENSE-----";
    private const string Footer = "-----END FENBETRA LICENSE-----";
    private const int LineWidth = 31;

    public static string Wrap(byte[] payloadBytes, byte[] signatureBytes)
    {
        // Standard Base64 uses only letters, digits, plus, slash and equals, so the dot cannot
        // occur inside either half and marks the split.
        var joined = Convert.ToBase64String(payloadBytes) + "." + Convert.ToBase64String(signatureBytes);
        var body = string.Join("\n", WrapLines(joined, LineWidth));
        return $"{Header}\n{body}\n{Footer}";
    }


    public static bool TryUnwrap(string licenseText, out byte[] payloadBytes, out byte[] signatureBytes)
    {
        payloadBytes = Array.Empty<byte>();
        signatureBytes = Array.Empty<byte>();

        // Dropping every line that starts with five dashes, blank lines and surrounding whitespace
        // makes line width and CRLF endings irrelevant.
        var joined = string.Concat(
            licenseText.Replace("\r\n", "\n")
                .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Where(l => !l.StartsWith("-----")));

        if (joined.Length == 0)
            return false;

        // With a limit of two, any further dot stays in the signature part, whose Base64 decode
        // then fails.
        var parts = joined.Split('.', 2);
        if (parts.Length != 2)
            return false;

        try
        {
            payloadBytes = Convert.FromBase64String(parts[0]);
            signatureBytes = Convert.FromBase64String(parts[1]);
            return true;
        }
        catch (FormatException)
        {
            return false;
        }
    }

    private static IEnumerable<string> WrapLines(string value, int width)
    {
        // For example, 70 characters at width 31 yield lines of 31, 31 and 8.
        for (var i = 0; i < value.Length; i += width)
            yield return value.Substring(i, Math.Min(width, value.Length - i));
    }
}
