/*
 * Invoice files for the tests: a one-page PDF whose text layer holds the given lines (Helvetica
 * codes mapped to the characters through a ToUnicode CMap, so Chinese text needs no font file),
 * and a 1x1 PNG carrying the text in an iTXt chunk, which the OCR gateway stand-in reads.
 */
using System.Buffers.Binary;
using System.Text;

namespace RenraTia.Saas;

/// <summary>
/// Builds invoice files from text, so tests can upload them and compare later downloads byte for
/// byte. The same text always yields the same bytes.
/// </summary>
public static class InvoiceFileSamples
{
    /// <summary>
    /// A multi-line sample invoice. Pdf splits it on '\n' and writes one text line per row.
    /// </summary>
    public const string InvoiceText = """
        电子发票（普通发票）
        发票号码：24110000000012345678
        开票日期：2024年05月06日
        购买方 名称：北京人然泰教育科技有限公司 统一社会信用代码/纳税人识别号：91110108MA01ABCDE1
        销售方 名称：上海云开软件有限公司 统一社会信用代码/纳税人识别号：91310000MA1FL12345
        合 计 ¥283.02 ¥16.98
        价税合计（大写） 叁佰圆整 （小写）¥300.00
        """;

    /// <summary>
    /// Gives each distinct non-space character a one-byte code, starting at 0x21. It writes the
    /// lines as hex strings in the content stream, and the ToUnicode CMap maps each code back to
    /// the character's UTF-16 value, so extracted text matches the input.
    /// </summary>
    public static byte[] Pdf(string text)
    {
        var lines = text.Split('\n');
        // Distinct characters are kept in first-seen order, so the codes follow that order. Codes
        // stay one byte only up to 223 characters: the first gets 0x21 and the 223rd gets 33+222 =
        // 0xFF.
        var chars = text.Replace("\n", "").Replace(" ", "").Distinct().ToList();
        // Space keeps code 20. For example, the third distinct character gets 33+2 = 35, written
        // as "23".
        string Code(char c) => c == ' ' ? "20" : (33 + chars.IndexOf(c)).ToString("X2");
        var content = "BT /F1 10 Tf 40 800 Td 16 TL " + string.Concat(lines.Select(l => $"<{string.Concat(l.Select(Code))}> Tj T* ")) + "ET";
        // The bfchar entries go in blocks of at most 100, which is the CMap limit per section. For
        // example, 150 characters give blocks of 100 and 50.
        var cmap = "/CIDInit /ProcSet findresource begin 12 dict begin begincmap /CMapName /Renratia def 1 begincodespacerange <00> <FF> endcodespacerange "
            + string.Concat(chars.Chunk(100).Select(block => $"{block.Length} beginbfchar " + string.Concat(block.Select(c => $"<{Code(c)}> <{(int)c:X4}> ")) + "endbfchar "))
            + "endcmap CMapName currentdict /CMap defineresource pop end end";
        // Object i+1 sits at index i, so the "N 0 R" references depend on this order. The 224
        // widths cover codes 32 through 255.
        string[] objects =
        [
            "<< /Type /Catalog /Pages 2 0 R >>",
            "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 4 0 R >> >> /Contents 5 0 R >>",
            $"<< /Type /Font /Subtype /TrueType /BaseFont /RenraTiaSans /FirstChar 32 /LastChar 255 /Widths [{string.Join(" ", Enumerable.Repeat(1000, 224))}] /FontDescriptor 7 0 R /ToUnicode 6 0 R >>",
            $"<< /Length {content.Length} >>\nstream\n{content}\nendstream",
            $"<< /Length {cmap.Length} >>\nstream\n{cmap}\nendstream",
            "<< /Type /FontDescriptor /FontName /RenraTiaSans /Flags 32 /FontBBox [0 -120 1000 880] /ItalicAngle 0 /Ascent 880 /Descent -120 /CapHeight 700 /StemV 80 >>",
        ];
        // Everything is ASCII, so string lengths and positions equal byte lengths and offsets. The
        // stream /Length values and xref offsets rely on this.
        var pdf = new StringBuilder("%PDF-1.4\n");
        var offsets = new List<int>();
        for (var i = 0; i < objects.Length; i++)
        {
            offsets.Add(pdf.Length);
            pdf.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
        }
        var xref = pdf.Length;
        // Each xref entry is exactly 20 bytes. Entry 0 is the free-list head with generation
        // 65535.
        pdf.Append($"xref\n0 {objects.Length + 1}\n0000000000 65535 f \n");
        offsets.ForEach(o => pdf.Append($"{o:D10} 00000 n \n"));
        pdf.Append($"trailer\n<< /Size {objects.Length + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        return Encoding.ASCII.GetBytes(pdf.ToString());
    }

    /// <summary>
    /// Writes the PNG signature and an IHDR for a 1x1 image, then the text in an iTXt chunk, a
    /// fixed IDAT payload and an empty IEND.
    /// </summary>
    public static byte[] Png(string text)
    {
        // A chunk is laid out as a big-endian length, then the 4-byte type, the data and a CRC, so
        // it takes data.Length + 12 bytes.
        static byte[] Chunk(string type, byte[] data)
        {
            var chunk = new byte[data.Length + 12];
            BinaryPrimitives.WriteUInt32BigEndian(chunk, (uint)data.Length);
            Encoding.ASCII.GetBytes(type).CopyTo(chunk, 4);
            data.CopyTo(chunk, 8);
            var crc = 0xFFFFFFFFu;
            // The CRC covers the type and the data but not the length field, as PNG requires.
            foreach (var b in chunk.AsSpan(4, 4 + data.Length))
            {
                crc ^= b;
                for (var k = 0; k < 8; k++)
                {
                    // Bitwise CRC-32. It starts from all ones and is inverted when written.
                    crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
                }
            }
            BinaryPrimitives.WriteUInt32BigEndian(chunk.AsSpan(8 + data.Length), ~crc);
            return chunk;
        }

        // Width and height are 1. Bytes 9–12 stay zero, giving colour type 0 and the default
        // compression, filter and interlace methods.
        var header = new byte[13];
        BinaryPrimitives.WriteUInt32BigEndian(header, 1);
        BinaryPrimitives.WriteUInt32BigEndian(header.AsSpan(4), 1);
        header[8] = 8; // 8-bit greyscale
        // The five NULs are, in order: the keyword terminator, the compression flag, the
        // compression method, the end of an empty language tag and the end of an empty translated
        // keyword. The UTF-8 text follows them.
        var itxt = Encoding.UTF8.GetBytes("Description\0\0\0\0\0" + text);
        return [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, .. Chunk("IHDR", header), .. Chunk("iTXt", itxt),
            .. Chunk("IDAT", Convert.FromHexString("789c6360000000020001")), .. Chunk("IEND", [])];
    }
}
