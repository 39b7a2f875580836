/*
 * Reads a binary format of nested tagged records and decodes their payloads into typed values.
 * ReadFile walks the whole byte array strictly and returns the first top-level record. Each record
 * parses its Children from its own payload the first time they are asked for, and does so
 * leniently, so a payload that holds plain data rather than records gives an empty list. Child,
 * ChildrenStartingWith and Path find records by exact ordinal tag. The typed properties read the
 * payload as little-endian numbers, or as Latin-1 text behind 16-bit length or count prefixes.
 */
using System.Buffers.Binary;

namespace ObtaRen.Core.Import;

public sealed class Dex8Record
{
    private IReadOnlyList<Dex8Record>? _children;
    /// <summary>
    /// A separate flag is needed because an unparsable payload caches null, and without the flag
    /// that failed parse would be retried on every access.
    /// </summary>
    private bool _childrenRead;

    internal Dex8Record(string tag, ReadOnlyMemory<byte> payload)
    {
        Tag = tag;
        Payload = payload;
    }

    public string Tag { get; }
    public ReadOnlyMemory<byte> Payload { get; }

    public IReadOnlyList<Dex8Record> Children
    {
        get
        {
            if (!_childrenRead)
            {
                // Lenient mode returns null instead of throwing when the payload is not a valid
                // record sequence, so a payload holding data rather than records does not fail
                // here.
                _children = ReadAll(Payload, strict: false);
                _childrenRead = true;
            }

            return _children ?? Array.Empty<Dex8Record>();
        }
    }

    /// <summary>
    /// Only the first child with a matching tag is returned, so later children with the same tag
    /// can only be reached through Children or ChildrenStartingWith.
    /// </summary>
    public Dex8Record? Child(string tag)
    {
        foreach (Dex8Record child in Children)
        {
            if (string.Equals(child.Tag, tag, StringComparison.Ordinal))
            {
                return child;
            }
        }

        return null;
    }

    public List<Dex8Record> ChildrenStartingWith(string prefix)
    {
        var found = new List<Dex8Record>();
        foreach (Dex8Record child in Children)
        {
            if (child.Tag.StartsWith(prefix, StringComparison.Ordinal))
            {
                found.Add(child);
            }
        }

        return found;
    }

    /// <summary>
    /// Path("A", "B") is the same as Child("A")?.Child("B"). With no tags it returns this record,
    /// and it stops with null at the first tag that is not found.
    /// </summary>
    public Dex8Record? Path(params string[] tags)
    {
        Dex8Record? current = this;
        foreach (string tag in tags)
        {
            current = current.Child(tag);
            if (current is null)
            {
                return null;
            }
        }

        return current;
    }

    private static readonly System.Text.Encoding Latin1 = System.Text.Encoding.Latin1;

    /// <summary>Int16 payload.</summary>
    public short AsInt16 => BinaryPrimitives.ReadInt16LittleEndian(Payload.Span);

    /// <summary>A double field in little-endian byte order.</summary>
    public double AsDouble => BitConverter.Int64BitsToDouble(
        BinaryPrimitives.ReadInt64LittleEndian(Payload.Span));

    /// <summary>A length-prefixed string field. Empty for a zero-length field.</summary>
    public string AsString
    {
        get
        {
            ReadOnlySpan<byte> span = Payload.Span;
            // The payload layout is a 2-byte length followed by the bytes. For example, 03 00 41
            // 42 43 reads as "ABC".
            ushort length = BinaryPrimitives.ReadUInt16LittleEndian(span);
            return length == 0 ? string.Empty : Latin1.GetString(span.Slice(2, length));
        }
    }

    /// <summary>A count-prefixed array of doubles.</summary>
    public double[] Doubles
    {
        get
        {
            ReadOnlySpan<byte> span = Payload.Span;
            ushort count = BinaryPrimitives.ReadUInt16LittleEndian(span);
            var values = new double[count];
            for (int index = 0; index < count; index++)
            {
                // Element i starts at byte 2 + 8i. With a count of 2, the values are read from
                // bytes 2–9 and 10–17.
                values[index] = BitConverter.Int64BitsToDouble(
                    BinaryPrimitives.ReadInt64LittleEndian(span.Slice(2 + (8 * index), 8)));
            }

            return values;
        }
    }

    /// <summary>A count-prefixed signed short array.</summary>
    public short[] Int16s
    {
        get
        {
            ReadOnlySpan<byte> span = Payload.Span;
            ushort count = BinaryPrimitives.ReadUInt16LittleEndian(span);
            var values = new short[count];
            for (int index = 0; index < count; index++)
            {
                values[index] = BinaryPrimitives.ReadInt16LittleEndian(span.Slice(2 + (2 * index), 2));
            }

            return values;
        }
    }

    /// <summary>A count-prefixed byte array.</summary>
    public byte[] Bytes
    {
        get
        {
            ReadOnlySpan<byte> span = Payload.Span;
            ushort count = BinaryPrimitives.ReadUInt16LittleEndian(span);
            return span.Slice(2, count).ToArray();
        }
    }

    /// <summary>A count-prefixed array of length-prefixed strings.</summary>
    public string[] Strings
    {
        get
        {
            ReadOnlySpan<byte> span = Payload.Span;
            ushort count = BinaryPrimitives.ReadUInt16LittleEndian(span);
            var values = new string[count];
            int cursor = 2;
            for (int index = 0; index < count; index++)
            {
                // Each string has its own 2-byte length, so the cursor moves by 2 + length. A
                // count of 2 followed by "AB" and "" ends with the cursor at 2 + 4 + 2 = 8.
                ushort length = BinaryPrimitives.ReadUInt16LittleEndian(span.Slice(cursor, 2));
                values[index] = length == 0 ? string.Empty : Latin1.GetString(span.Slice(cursor + 2, length));
                cursor += 2 + length;
            }

            return values;
        }
    }

    /// <summary>
    /// Reads a whole DEX8 file and returns its first record.
    /// Reading is strict: a file that cannot be walked as length-prefixed records
    /// is rejected rather than half-read.
    /// </summary>
    public static Dex8Record ReadFile(byte[] bytes)
    {
        ArgumentNullException.ThrowIfNull(bytes);
        IReadOnlyList<Dex8Record>? records = ReadAll(bytes, strict: true);
        if (records is null)
        {
            throw new DesignExpertImportException(
                "The file starts with DEX8 but its record structure could not be read.");
        }

        if (records.Count == 0)
        {
            throw new DesignExpertImportException("The DEX8 file contains no records.");
        }

        // Any records after the first are validated by the strict walk and then dropped.
        return records[0];
    }

    private static IReadOnlyList<Dex8Record>? ReadAll(ReadOnlyMemory<byte> buffer, bool strict)
    {
        var records = new List<Dex8Record>();
        int offset = 0;
        while (offset < buffer.Length)
        {
            // Every header needs 8 bytes: a 4-byte tag and a 4-byte length.
            if (buffer.Length - offset < 8)
            {
                if (!strict)
                {
                    return null;
                }

                throw new DesignExpertImportException($"Truncated DEX8 record header at byte {offset}.");
            }

            ReadOnlySpan<byte> span = buffer.Span;
            if (!IsTag(span.Slice(offset, 4)))
            {
                if (!strict)
                {
                    return null;
                }

                throw new DesignExpertImportException($"Not a DEX8 record tag at byte {offset}.");
            }

            int length = BinaryPrimitives.ReadInt32LittleEndian(span.Slice(offset + 4, 4));
            // The length counts the 8-byte header as well. A length of 20 gives a 12-byte payload
            // at offset + 8, and the next record starts at offset + 20. A length below 8 would
            // move the offset backwards or not at all, and the loop could not progress.
            if (length < 8 || offset + length > buffer.Length)
            {
                if (!strict)
                {
                    return null;
                }

                throw new DesignExpertImportException(
                    $"DEX8 record at byte {offset} claims {length} bytes, which does not fit.");
            }

            string tag = Latin1.GetString(span.Slice(offset, 4));
            records.Add(new Dex8Record(tag, buffer.Slice(offset + 8, length - 8)));
            offset += length;
        }

        return records;
    }

    /// <summary>
    /// A tag counts as valid only if all four bytes are printable ASCII (32–126). This is what lets
    /// the lenient walk reject payloads that are not record sequences.
    /// </summary>
    private static bool IsTag(ReadOnlySpan<byte> four)
    {
        foreach (byte b in four)
        {
            if (b < 32 || b > 126)
            {
                return false;
            }
        }

        return true;
    }
}
