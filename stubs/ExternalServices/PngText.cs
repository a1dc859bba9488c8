/*
 * Reads the text an image carries for the OCR gateway stand-in: the keyword-value text chunks of a
 * PNG (tEXt in Latin-1, iTXt in UTF-8, uncompressed), joined by new lines. Null if not a PNG.
 */
using System.Buffers.Binary;
using System.Text;

namespace ExternalServices;

public static class PngText
{
    private static readonly byte[] Signature = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A];

    public static string? Read(byte[] png)
    {
        if (png.Length < 8 || !png.AsSpan(0, 8).SequenceEqual(Signature))
        {
            return null;
        }

        var lines = new List<string>();
        for (var offset = 8; offset + 12 <= png.Length;)
        {
            var length = (int)BinaryPrimitives.ReadUInt32BigEndian(png.AsSpan(offset));
            var type = Encoding.ASCII.GetString(png, offset + 4, 4);
            if (offset + 12 + length > png.Length)
            {
                break;
            }
            var data = png.AsSpan(offset + 8, length);
            var keywordEnd = data.IndexOf((byte)0);
            if (type == "tEXt" && keywordEnd >= 0)
            {
                lines.Add(Encoding.Latin1.GetString(data[(keywordEnd + 1)..]));
            }
            else if (type == "iTXt" && keywordEnd >= 0 && keywordEnd + 2 < data.Length && data[keywordEnd + 1] == 0)
            {
                // keyword \0 compression-flag method language \0 translated-keyword \0 text
                var rest = data[(keywordEnd + 3)..];
                var language = rest.IndexOf((byte)0);
                var translated = language < 0 ? -1 : rest[(language + 1)..].IndexOf((byte)0);
                if (translated >= 0)
                {
                    lines.Add(Encoding.UTF8.GetString(rest[(language + translated + 2)..]));
                }
            }
            offset += 12 + length;
        }
        return string.Join("\n", lines);
    }
}
