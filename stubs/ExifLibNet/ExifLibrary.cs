// Stand-in for the ExifLibNet package, namespace ExifLibrary (not served by any registry): a small working
// reader and writer of the EXIF tags the files use, in the APP1 segment of JPEG files. Loading keeps
// every other JPEG segment as it is and reads the known tags of an existing APP1 Exif segment; saving
// writes one new APP1 segment (little-endian TIFF with IFD0, Exif IFD and GPS IFD) holding the
// properties, in place of the old one.
using System.Collections;
using System.Globalization;
using System.IO;
using System.Text;

namespace ExifLibrary
{
    /// <summary>
    /// This stub has only twelve tags. ExifLibNet's ExifTag names many more, and no other tag can
    /// be set or read here.
    /// </summary>
    public enum ExifTag
    {
        Software,
        DateTime,
        DateTimeOriginal,
        DateTimeDigitized,
        Flash,
        SubjectDistance,
        GPSLatitudeRef,
        GPSLatitude,
        GPSLongitudeRef,
        GPSLongitude,
        GPSAltitudeRef,
        GPSAltitude,
    }

    public enum ImageFileFormat
    {
        JPEG,
    }

    public static class MathEx
    {
        public struct UFraction32
        {
            public UFraction32(uint numerator, uint denominator)
            {
                Numerator = numerator;
                Denominator = denominator;
            }

            public uint Numerator { get; }

            public uint Denominator { get; }

            public override string ToString() => $"{Numerator}/{Denominator}";
        }
    }

    /// <summary>
    /// One tag and its value. Values are: string (Software, GPS refs), DateTime (the date tags),
    /// ushort (Flash), byte (GPSAltitudeRef), MathEx.UFraction32 (SubjectDistance, GPSAltitude) and
    /// MathEx.UFraction32[] (GPSLatitude, GPSLongitude).
    /// </summary>
    public class ExifProperty
    {
        public ExifProperty(ExifTag tag, object value)
        {
            Tag = tag;
            Value = value;
        }

        public ExifTag Tag { get; }

        public object Value { get; }
    }

    public class ExifURationalArray : ExifProperty
    {
        public ExifURationalArray(ExifTag tag, MathEx.UFraction32[] value)
            : base(tag, value)
        {
        }
    }

    public class ExifPropertyCollection : IEnumerable<ExifProperty>
    {
        private readonly Dictionary<ExifTag, ExifProperty> items = new();

        public void Set(ExifProperty property) => items[property.Tag] = property;

        public void Set(ExifTag tag, string value)
        {
            object v = Exif.KindOf(tag) switch
            {
                Exif.Kind.Ascii => value,
                Exif.Kind.DateTime => DateTime.TryParseExact(value, Exif.DateFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
                    ? d : DateTime.Parse(value, CultureInfo.InvariantCulture),
                Exif.Kind.Short => ushort.Parse(value, CultureInfo.InvariantCulture),
                Exif.Kind.Byte => byte.Parse(value, CultureInfo.InvariantCulture),
                Exif.Kind.Rational => value.Contains('/')
                    ? new MathEx.UFraction32(uint.Parse(value.Split('/')[0]), uint.Parse(value.Split('/')[1]))
                    : Exif.ToFraction(double.Parse(value, CultureInfo.InvariantCulture)),
                _ => throw new ArgumentException($"{tag} does not take a string."),
            };
            Set(new ExifProperty(tag, v));
        }

        public void Set(ExifTag tag, DateTime value)
        {
            object v = Exif.KindOf(tag) switch
            {
                Exif.Kind.DateTime => value,
                Exif.Kind.Ascii => value.ToString(Exif.DateFormat, CultureInfo.InvariantCulture),
                _ => throw new ArgumentException($"{tag} does not take a date."),
            };
            Set(new ExifProperty(tag, v));
        }

        public void Set(ExifTag tag, double value)
        {
            object v = Exif.KindOf(tag) switch
            {
                Exif.Kind.Rational => Exif.ToFraction(value),
                Exif.Kind.Short => checked((ushort)value),
                Exif.Kind.Byte => checked((byte)value),
                _ => throw new ArgumentException($"{tag} does not take a number."),
            };
            Set(new ExifProperty(tag, v));
        }

        /// <summary>Degrees, minutes and seconds of GPSLatitude or GPSLongitude.</summary>
        public void Set(ExifTag tag, float degrees, float minutes, float seconds)
        {
            if (Exif.KindOf(tag) != Exif.Kind.RationalArray)
                throw new ArgumentException($"{tag} does not take degrees, minutes and seconds.");
            Set(new ExifURationalArray(tag, new[] { Exif.ToFraction(degrees), Exif.ToFraction(minutes), Exif.ToFraction(seconds) }));
        }

        public IEnumerator<ExifProperty> GetEnumerator() => items.Values.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class ImageFile
    {
        private readonly List<byte[]> segments = new();   // JPEG segments after SOI, markers included, without the old Exif APP1
        private byte[] tail = Array.Empty<byte>();        // from SOS to the end of the file

        private ImageFile()
        {
        }

        public ImageFileFormat Format => ImageFileFormat.JPEG;

        public ExifPropertyCollection Properties { get; } = new();

        /// <summary>Reads a JPEG from the stream's current position to its end.</summary>
        public static async Task<ImageFile> FromStreamAsync(Stream stream)
        {
            var buffer = new MemoryStream();
            await stream.CopyToAsync(buffer);
            byte[] data = buffer.ToArray();

            // Only JPEG data is accepted here, and anything else throws InvalidDataException.
            // ExifLibNet's ImageFile also opens other formats such as TIFF.
            if (data.Length < 4 || data[0] != 0xFF || data[1] != 0xD8)
                throw new InvalidDataException("Not a JPEG file.");

            var file = new ImageFile();
            int pos = 2;
            while (pos < data.Length)
            {
                if (data[pos] != 0xFF)
                    throw new InvalidDataException("Bad JPEG segment marker.");
                int start = pos;
                while (pos < data.Length && data[pos] == 0xFF)
                    pos++;
                if (pos >= data.Length)
                    throw new InvalidDataException("Truncated JPEG file.");
                byte marker = data[pos++];
                if (marker == 0xDA || marker == 0xD9)
                {
                    file.tail = data[start..];
                    break;
                }
                if (marker == 0x01 || (marker >= 0xD0 && marker <= 0xD7))
                {
                    file.segments.Add(data[start..pos]);
                    continue;
                }
                if (pos + 2 > data.Length)
                    throw new InvalidDataException("Truncated JPEG file.");
                int length = (data[pos] << 8) | data[pos + 1];
                int end = pos + length;
                if (length < 2 || end > data.Length)
                    throw new InvalidDataException("Truncated JPEG file.");

                if (marker == 0xE1 && length >= 8 && Encoding.ASCII.GetString(data, pos + 2, 6) == "Exif\0\0")
                {
                    try
                    {
                        Exif.Read(data.AsSpan(pos + 8, length - 8), file.Properties);
                    }
                    catch (Exception)
                    {
                        // Unreadable Exif data is dropped; the image itself still loads.
                    }
                }
                else
                {
                    file.segments.Add(data[start..end]);
                }
                pos = end;
            }
            return file;
        }

        public async Task SaveAsync(string path)
        {
            var output = new MemoryStream();
            output.Write(new byte[] { 0xFF, 0xD8 });
            if (Properties.Any())
            {
                byte[] tiff = Exif.Write(Properties);
                int length = 2 + 6 + tiff.Length;
                if (length > 0xFFFF)
                    throw new InvalidOperationException("Exif data too large.");
                output.Write(new byte[] { 0xFF, 0xE1, (byte)(length >> 8), (byte)length });
                output.Write(Encoding.ASCII.GetBytes("Exif\0\0"));
                output.Write(tiff);
            }
            foreach (var segment in segments)
                output.Write(segment);
            output.Write(tail);
            await File.WriteAllBytesAsync(path, output.ToArray());
        }
    }

    /// <summary>TIFF/Exif encoding of the known tags.</summary>
    internal static class Exif
    {
        public const string DateFormat = "yyyy:MM:dd HH:mm:ss";

        public enum Kind { Ascii, DateTime, Short, Byte, Rational, RationalArray }

        private enum Ifd { Zero, Exif, Gps }

        private const ushort ExifPointer = 0x8769;
        private const ushort GpsPointer = 0x8825;
        private const ushort TypeByte = 1, TypeAscii = 2, TypeShort = 3, TypeLong = 4, TypeRational = 5;

        private static readonly Dictionary<ExifTag, (Ifd Ifd, ushort Id, Kind Kind)> Table = new()
        {
            [ExifTag.Software] = (Ifd.Zero, 0x0131, Kind.Ascii),
            [ExifTag.DateTime] = (Ifd.Zero, 0x0132, Kind.DateTime),
            [ExifTag.DateTimeOriginal] = (Ifd.Exif, 0x9003, Kind.DateTime),
            [ExifTag.DateTimeDigitized] = (Ifd.Exif, 0x9004, Kind.DateTime),
            [ExifTag.SubjectDistance] = (Ifd.Exif, 0x9206, Kind.Rational),
            [ExifTag.Flash] = (Ifd.Exif, 0x9209, Kind.Short),
            [ExifTag.GPSLatitudeRef] = (Ifd.Gps, 0x0001, Kind.Ascii),
            [ExifTag.GPSLatitude] = (Ifd.Gps, 0x0002, Kind.RationalArray),
            [ExifTag.GPSLongitudeRef] = (Ifd.Gps, 0x0003, Kind.Ascii),
            [ExifTag.GPSLongitude] = (Ifd.Gps, 0x0004, Kind.RationalArray),
            [ExifTag.GPSAltitudeRef] = (Ifd.Gps, 0x0005, Kind.Byte),
            [ExifTag.GPSAltitude] = (Ifd.Gps, 0x0006, Kind.Rational),
        };

        public static Kind KindOf(ExifTag tag) => Table[tag].Kind;

        /// <summary>Unsigned fraction with up to six decimals.</summary>
        public static MathEx.UFraction32 ToFraction(double value)
        {
            if (double.IsNaN(value) || value < 0 || value > uint.MaxValue)
                throw new ArgumentOutOfRangeException(nameof(value));
            uint denominator = 1;
            while (denominator < 1000000 && value * denominator * 10 <= uint.MaxValue && Math.Abs(value * denominator - Math.Round(value * denominator)) > 1e-9)
                denominator *= 10;
            return new MathEx.UFraction32((uint)Math.Round(value * denominator), denominator);
        }

        // ---------- writing (little-endian) ----------

        private record Entry(ushort Id, ushort Type, uint Count, byte[] Data);

        public static byte[] Write(IEnumerable<ExifProperty> properties)
        {
            var ifds = new Dictionary<Ifd, List<Entry>> { [Ifd.Zero] = new(), [Ifd.Exif] = new(), [Ifd.Gps] = new() };
            foreach (var p in properties)
            {
                var (ifd, id, _) = Table[p.Tag];
                ifds[ifd].Add(Encode(id, p.Value));
            }
            if (ifds[Ifd.Gps].Count > 0)
                ifds[Ifd.Gps].Add(new Entry(0x0000, TypeByte, 4, new byte[] { 2, 2, 0, 0 })); // GPSVersionID
            if (ifds[Ifd.Exif].Count > 0)
                ifds[Ifd.Zero].Add(new Entry(ExifPointer, TypeLong, 1, new byte[4]));
            if (ifds[Ifd.Gps].Count > 0)
                ifds[Ifd.Zero].Add(new Entry(GpsPointer, TypeLong, 1, new byte[4]));

            // Offsets (from the TIFF header) of each IFD; the sizes do not depend on the pointer values.
            uint offset = 8;
            var offsets = new Dictionary<Ifd, uint>();
            foreach (var ifd in new[] { Ifd.Zero, Ifd.Exif, Ifd.Gps })
            {
                if (ifds[ifd].Count == 0)
                    continue;
                offsets[ifd] = offset;
                offset += SizeOf(ifds[ifd]);
            }
            foreach (var e in ifds[Ifd.Zero])
            {
                if (e.Id == ExifPointer)
                    BitConverter.TryWriteBytes(e.Data, offsets[Ifd.Exif]);
                if (e.Id == GpsPointer)
                    BitConverter.TryWriteBytes(e.Data, offsets[Ifd.Gps]);
            }

            var output = new MemoryStream();
            var w = new BinaryWriter(output); // BinaryWriter is always little-endian
            w.Write((byte)'I');
            w.Write((byte)'I');
            w.Write((ushort)42);
            w.Write(8u);
            foreach (var ifd in offsets.Keys)
            {
                var entries = ifds[ifd].OrderBy(e => e.Id).ToList();
                uint dataOffset = offsets[ifd] + 2 + 12 * (uint)entries.Count + 4;
                w.Write((ushort)entries.Count);
                foreach (var e in entries)
                {
                    w.Write(e.Id);
                    w.Write(e.Type);
                    w.Write(e.Count);
                    if (e.Data.Length <= 4)
                    {
                        w.Write(e.Data);
                        w.Write(new byte[4 - e.Data.Length]);
                    }
                    else
                    {
                        w.Write(dataOffset);
                        dataOffset += (uint)(e.Data.Length + e.Data.Length % 2);
                    }
                }
                w.Write(0u); // no next IFD
                foreach (var e in entries.Where(e => e.Data.Length > 4))
                {
                    w.Write(e.Data);
                    if (e.Data.Length % 2 == 1)
                        w.Write((byte)0);
                }
            }
            w.Flush();
            return output.ToArray();
        }

        private static uint SizeOf(List<Entry> entries)
            => (uint)(2 + 12 * entries.Count + 4 + entries.Where(e => e.Data.Length > 4).Sum(e => e.Data.Length + e.Data.Length % 2));

        private static Entry Encode(ushort id, object value)
        {
            switch (value)
            {
                case string s:
                    {
                        byte[] text = Encoding.ASCII.GetBytes(s + "\0");
                        return new Entry(id, TypeAscii, (uint)text.Length, text);
                    }
                case DateTime d:
                    return Encode(id, d.ToString(DateFormat, CultureInfo.InvariantCulture));
                case ushort u:
                    return new Entry(id, TypeShort, 1, BitConverter.GetBytes(u));
                case byte b:
                    return new Entry(id, TypeByte, 1, new[] { b });
                case MathEx.UFraction32 f:
                    return Encode(id, new[] { f });
                case MathEx.UFraction32[] fs:
                    {
                        var data = new byte[8 * fs.Length];
                        for (int i = 0; i < fs.Length; i++)
                        {
                            BitConverter.TryWriteBytes(data.AsSpan(8 * i), fs[i].Numerator);
                            BitConverter.TryWriteBytes(data.AsSpan(8 * i + 4), fs[i].Denominator);
                        }
                        return new Entry(id, TypeRational, (uint)fs.Length, data);
                    }
                default:
                    throw new ArgumentException($"Cannot write a value of type {value?.GetType()}.");
            }
        }

        // ---------- reading (either byte order) ----------

        public static void Read(ReadOnlySpan<byte> tiff, ExifPropertyCollection properties)
        {
            bool big = tiff[0] == (byte)'M';
            byte[] t = tiff.ToArray();
            ushort U16(int at) => big ? (ushort)((t[at] << 8) | t[at + 1]) : (ushort)(t[at] | (t[at + 1] << 8));
            uint U32(int at) => big ? ((uint)U16(at) << 16) | U16(at + 2) : U16(at) | ((uint)U16(at + 2) << 16);

            var byId = Table.ToDictionary(kv => (kv.Value.Ifd, kv.Value.Id), kv => kv.Key);
            var pending = new Queue<(Ifd, uint)>();
            pending.Enqueue((Ifd.Zero, U32(4)));
            while (pending.Count > 0)
            {
                var (ifd, at) = pending.Dequeue();
                int count = U16((int)at);
                for (int i = 0; i < count; i++)
                {
                    int e = (int)at + 2 + 12 * i;
                    ushort id = U16(e), type = U16(e + 2);
                    uint n = U32(e + 4);
                    if (ifd == Ifd.Zero && id == ExifPointer)
                        pending.Enqueue((Ifd.Exif, U32(e + 8)));
                    else if (ifd == Ifd.Zero && id == GpsPointer)
                        pending.Enqueue((Ifd.Gps, U32(e + 8)));
                    // Tags outside the table are skipped and the old APP1 segment is not kept, so
                    // saving drops every other Exif tag the file held. ExifLibNet keeps the tags
                    // it reads when it saves.
                    if (!byId.TryGetValue((ifd, id), out var tag))
                        continue;

                    // Long and any other field type give size 0 and are skipped, so a known tag
                    // stored with a type other than Byte, Ascii, Short or Rational is not read
                    // here. ExifLibNet reads every TIFF field type.
                    int size = type switch { TypeByte or TypeAscii => 1, TypeShort => 2, TypeRational => 8, _ => 0 };
                    if (size == 0 || n == 0)
                        continue;
                    int v = size * n <= 4 ? e + 8 : (int)U32(e + 8);
                    object value = type switch
                    {
                        TypeAscii => Encoding.ASCII.GetString(t, v, (int)n).TrimEnd('\0'),
                        TypeByte => (object)t[v],
                        TypeShort => U16(v),
                        _ => Enumerable.Range(0, (int)n).Select(k => new MathEx.UFraction32(U32(v + 8 * k), U32(v + 8 * k + 4))).ToArray(),
                    };
                    if (value is MathEx.UFraction32[] fs && KindOf(tag) == Kind.Rational)
                        value = fs[0];
                    if (value is string s && KindOf(tag) == Kind.DateTime
                        && DateTime.TryParseExact(s, DateFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d))
                        value = d;
                    properties.Set(new ExifProperty(tag, value));
                }
            }
        }
    }
}
