/*
 * Parses the header of a WAV, RF64, AIFF, AIFC or CAF file to find its sample format and the byte
 * range of its samples, then decodes that range on demand into interleaved floats in -1..1. Open
 * reads the first 12 bytes, hands the stream to one container parser, checks the format properties
 * that parser set, and leaves the stream at the first sample. Each parser walks chunks by their
 * declared lengths, sets the format fields and dataStart, and derives Frames from the data length.
 * Read and SeekFrame then share framesRead and the stream position, which must move together.
 */
using NAudio.Wave;
using System;
using System.Buffers.Binary;
using System.IO;
using System.Text;

namespace Kurator;

/// <summary>
/// A native reader for uncompressed PCM files in WAV, RF64, AIFF, AIFC and CAF containers,
/// delivering float samples.
/// </summary>
public sealed class PcmReader : ISampleProvider, IDisposable
{
    /// <summary>
    /// Holds a 44.1 kHz stereo placeholder until Open replaces it with the file's own rate and
    /// channel count; Read emits float samples whatever the stored encoding.
    /// </summary>
    public WaveFormat WaveFormat { get; private set; } = WaveFormat.CreateIeeeFloatWaveFormat(44100, 2);

    public int Channels { get; private set; }
    public int SampleRate { get; private set; }
    public int Bits { get; private set; }
    public bool IsFloat { get; private set; }
    public bool BigEndian { get; private set; }
    public bool Unsigned8 { get; private set; }
    /// <summary>
    /// Set only by an extensible WAV fmt chunk; the AIFF and CAF parsers leave it null.
    /// </summary>
    public uint? ChannelMask { get; private set; }

    public long Frames { get; private set; }
    /// <summary>
    /// Byte offset of the first sample frame; Open and SeekFrame position the stream from it.
    /// </summary>
    private long dataStart;
    /// <summary>
    /// Frames already delivered by Read or set by SeekFrame; Read stops once this reaches Frames.
    /// </summary>
    private long framesRead;
    private FileStream stream = null!;
    /// <summary>
    /// Scratch space for raw bytes, grown to the largest request seen and reused across Read calls.
    /// </summary>
    private byte[] raw = Array.Empty<byte>();
    /// <summary>
    /// For example 2 channels at 24 bits give 2 × 24 / 8 = 6 bytes per frame.
    /// </summary>
    private int FrameBytes => Channels * Bits / 8;

    /// <summary>
    /// Null when the file is not one of these containers, or when its header cannot be
    /// trusted, so either way the next reader gets a clean stream.
    /// </summary>
    public static PcmReader? Open(string path)
    {
        // Lets other handles read, write or delete the file while this one is open.
        var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                                    FileShare.ReadWrite | FileShare.Delete, 65536);
        try
        {
            var header = new byte[12];
            // A file shorter than the 12-byte outer header cannot be any of these containers.
            if (stream.Read(header, 0, 12) < 12) { stream.Dispose(); return null; }

            string outer = Encoding.ASCII.GetString(header, 0, 4);
            string tag = Encoding.ASCII.GetString(header, 8, 4);
            // For CAF the file header is only 8 bytes, so tag holds the start of the first chunk
            // and is not checked; ParseCaf resumes at offset 8.
            var reader = new PcmReader { stream = stream };
            bool ok = outer switch
            {
                "RIFF" or "RF64" when tag == "WAVE" => reader.ParseWave(outer == "RF64"),
                "FORM" when tag is "AIFF" or "AIFC" => reader.ParseAiff(tag == "AIFC"),
                "caff" => reader.ParseCaf(),
                _ => false,
            };
            // The parsers do not range-check what they read, so a channel count below 1, a rate
            // below 1 or a width other than 8, 16, 24, 32 or 64 bits rejects the file here.
            if (!ok || reader.Channels < 1 || reader.SampleRate < 1 ||
                reader.Bits is not (8 or 16 or 24 or 32 or 64)) { stream.Dispose(); return null; }
            // Float data is decoded only as 32-bit single or 64-bit double.
            if (reader.IsFloat && reader.Bits is not (32 or 64)) { stream.Dispose(); return null; }

            reader.WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(reader.SampleRate, reader.Channels);
            // The parsers moved the stream while walking chunks, so it is put back at the first
            // sample before any Read.
            stream.Position = reader.dataStart;
            return reader;
        }
        catch
        {
            // An exception while parsing closes the stream and then reaches the caller; only
            // unrecognized or rejected headers give a null result.
            stream.Dispose();
            throw;
        }
    }

    private bool ParseWave(bool rf64)
    {
        long fileLength = stream.Length;
        // Chunks start right after the 12-byte RIFF or RF64 header.
        long pos = 12;
        long dataAt = -1, ds64Length = -1;
        bool format = false;
        long dataLength = -1;
        var chunk = new byte[8];

        while (pos + 8 <= fileLength)
        {
            stream.Position = pos;
            if (stream.Read(chunk, 0, 8) < 8) break;
            string id = Encoding.ASCII.GetString(chunk, 0, 4);
            // Chunk lengths are unsigned 32-bit, held in a long so sizes above int range stay
            // positive.
            long length = BinaryPrimitives.ReadUInt32LittleEndian(chunk.AsSpan(4));
            long body = pos + 8;

            if (id == "ds64" && rf64)
            {
                // In ds64 the 64-bit data size sits at offset 8, after the 64-bit RIFF size.
                var d = ReadBytes(body, (int) Math.Min(length, 28));
                if (d.Length >= 16)
                    ds64Length = BinaryPrimitives.ReadInt64LittleEndian(d.AsSpan(8));
            }
            else if (id == "fmt ")
            {
                var f = ReadBytes(body, (int) Math.Min(length, 64));
                if (f.Length < 16) return false;
                int encoding = BinaryPrimitives.ReadUInt16LittleEndian(f);
                Channels = BinaryPrimitives.ReadUInt16LittleEndian(f.AsSpan(2));
                SampleRate = (int) BinaryPrimitives.ReadUInt32LittleEndian(f.AsSpan(4));
                Bits = BinaryPrimitives.ReadUInt16LittleEndian(f.AsSpan(14));
                // 0xFFFE marks the extensible format, whose channel mask is at offset 20 and whose
                // sub-format GUID begins at offset 24.
                if (encoding == 0xFFFE)
                {
                    if (f.Length < 40) return false;
                    ChannelMask = BinaryPrimitives.ReadUInt32LittleEndian(f.AsSpan(20));
                    encoding = BinaryPrimitives.ReadUInt16LittleEndian(f.AsSpan(24)); // sub-format's first word
                }
                // Only tag 1 (integer PCM) and tag 3 (IEEE float) are accepted; any other encoding
                // makes Open return null.
                if (encoding == 1) IsFloat = false;
                else if (encoding == 3) IsFloat = true;
                else return false;
                // 8-bit WAV is decoded as unsigned with 128 as zero; the AIFF and CAF parsers
                // leave Unsigned8 false, so their 8-bit data is signed.
                Unsigned8 = Bits == 8;
                format = true;
            }
            else if (id == "data")
            {
                dataAt = body;
                dataLength = length;
                // In RF64 a data length of 0xFFFFFFFF defers to the ds64 size, which only applies
                // if ds64 was met before data.
                if (rf64 && length == 0xFFFFFFFFL && ds64Length >= 0) dataLength = ds64Length;
                if (dataLength < 0 || body + dataLength > fileLength) dataLength = fileLength - body; // a truncated file is read as far as it goes
                // Once both fmt and data are known the walk stops; if data comes first the loop
                // goes on looking for fmt.
                if (format) break;
            }

            // Chunks are padded to even length: a 5-byte chunk whose body starts at 100 puts the
            // next header at 106.
            pos = body + length + (length & 1);
        }

        if (!format || dataAt < 0) return false;
        dataStart = dataAt;
        // With 1,200,000 data bytes and 6-byte frames this gives 200,000 frames; a trailing
        // partial frame is dropped.
        Frames = FrameBytes > 0 ? dataLength / FrameBytes : 0;
        return true;
    }

    private bool ParseAiff(bool aifc)
    {
        long fileLength = stream.Length;
        long pos = 12;
        bool format = false;
        long declaredFrames = 0, dataAt = -1, dataLength = -1;
        var chunk = new byte[8];
        BigEndian = true;                      // classic AIFF is big-endian; sowt flips it

        while (pos + 8 <= fileLength)
        {
            stream.Position = pos;
            if (stream.Read(chunk, 0, 8) < 8) break;
            string id = Encoding.ASCII.GetString(chunk, 0, 4);
            long length = BinaryPrimitives.ReadUInt32BigEndian(chunk.AsSpan(4));
            long body = pos + 8;

            if (id == "COMM")
            {
                var c = ReadBytes(body, (int) Math.Min(length, 64));
                if (c.Length < 18) return false;
                // COMM holds channels (16-bit), frame count (32-bit), sample size (16-bit) and an
                // 80-bit float rate at offset 8; AIFC adds a 4-byte compression type at offset 18.
                Channels = BinaryPrimitives.ReadInt16BigEndian(c);
                declaredFrames = BinaryPrimitives.ReadUInt32BigEndian(c.AsSpan(2));
                Bits = BinaryPrimitives.ReadInt16BigEndian(c.AsSpan(6));
                // The 80-bit rate is decoded by Extended80 and rounded to whole hertz.
                SampleRate = (int) Math.Round(Extended80(c.AsSpan(8, 10)));
                if (aifc)
                {
                    if (c.Length < 22) return false;
                    switch (Encoding.ASCII.GetString(c, 18, 4))
                    {
                        case "NONE" or "twos": break;
                        case "sowt": BigEndian = false; break;
                        case "in24": Bits = 24; break;
                        case "in32": Bits = 32; break;
                        case "fl32" or "FL32": IsFloat = true; Bits = 32; break;
                        case "fl64" or "FL64": IsFloat = true; Bits = 64; break;
                        default: return false;
                    }
                }
                // Integer sample sizes round up to a byte width, so 12 bits are read as 16 and 20
                // as 24, and samples are decoded at that container width.
                if (!IsFloat) Bits = Bits <= 8 ? 8 : Bits <= 16 ? 16 : Bits <= 24 ? 24 : 32;
                format = true;
            }
            else if (id == "SSND")
            {
                var s = ReadBytes(body, 8);
                if (s.Length < 8) return false;
                // SSND begins with a 4-byte offset and a 4-byte block size; samples start offset
                // bytes after those 8 bytes.
                long offset = BinaryPrimitives.ReadUInt32BigEndian(s);
                dataAt = body + 8 + offset;
                dataLength = length - 8 - offset;
                if (dataLength < 0 || dataAt + dataLength > fileLength) dataLength = fileLength - dataAt;
                if (format) break;
            }

            pos = body + length + (length & 1);
        }

        if (!format || dataAt < 0) return false;
        dataStart = dataAt;
        long byFile = FrameBytes > 0 ? dataLength / FrameBytes : 0;
        // The smaller of COMM's frame count and what the data bytes hold wins: 1000 declared but
        // 900 present gives 900.
        Frames = declaredFrames > 0 ? Math.Min(declaredFrames, byFile) : byFile;
        return true;
    }

    private bool ParseCaf()
    {
        long fileLength = stream.Length;
        // CAF chunks follow the 8-byte file header, each with a 12-byte header of a 4-byte type
        // and a signed 64-bit size.
        long pos = 8;
        bool format = false;
        long dataAt = -1, dataLength = -1;
        var chunk = new byte[12];

        while (pos + 12 <= fileLength)
        {
            stream.Position = pos;
            if (stream.Read(chunk, 0, 12) < 12) break;
            string id = Encoding.ASCII.GetString(chunk, 0, 4);
            long length = BinaryPrimitives.ReadInt64BigEndian(chunk.AsSpan(4));
            long body = pos + 12;

            if (id == "desc")
            {
                // sampleRate, formatID ("lpcm"), formatFlags, bytesPerPacket, framesPerPacket,
                // channelsPerFrame, bitsPerChannel - everything a PCM file needs.
                var d = ReadBytes(body, 32);
                if (d.Length < 32) return false;
                // The rate is stored as a big-endian 64-bit double, so its bits are reinterpreted
                // rather than converted.
                SampleRate = (int) Math.Round(BitConverter.Int64BitsToDouble(BinaryPrimitives.ReadInt64BigEndian(d)));
                string codec = Encoding.ASCII.GetString(d, 8, 4);
                uint flags = BinaryPrimitives.ReadUInt32BigEndian(d.AsSpan(12));
                Channels = (int) BinaryPrimitives.ReadUInt32BigEndian(d.AsSpan(24));
                Bits = (int) BinaryPrimitives.ReadUInt32BigEndian(d.AsSpan(28));
                if (codec != "lpcm") return false;
                IsFloat = (flags & 1) != 0;
                // Flag bit 0 marks float samples and bit 1 little-endian, so a clear bit 1 means
                // big-endian.
                BigEndian = (flags & 2) == 0;
                format = true;
            }
            else if (id == "data")
            {
                dataAt = body + 4;            // skips the 4-byte edit count
                // A size of -1 means the data runs to end of file; in both cases the 4 edit-count
                // bytes are excluded.
                dataLength = length < 0 ? fileLength - dataAt : length - 4;
                if (dataLength < 0 || dataAt + dataLength > fileLength) dataLength = fileLength - dataAt;
                if (format || length < 0) break;   // an unsized data chunk is the last one
            }

            if (length < 0) break;            // -1 means data runs to end of file
            // CAF chunks carry no padding byte, unlike RIFF and AIFF.
            pos = body + length;
        }

        if (!format || dataAt < 0) return false;
        dataStart = dataAt;
        Frames = FrameBytes > 0 ? dataLength / FrameBytes : 0;
        return true;
    }

    private static double Extended80(ReadOnlySpan<byte> b)
    {
        // The first two bytes hold the sign bit and a 15-bit exponent biased by 16383; the next
        // eight are the mantissa with its explicit integer bit.
        int expSign = (b[0] << 8) | b[1];
        ulong mantissa = BinaryPrimitives.ReadUInt64BigEndian(b.Slice(2));
        int exponent = expSign & 0x7FFF;
        if (exponent == 0 && mantissa == 0) return 0;
        // The mantissa is taken as an integer, so 63 more comes off the exponent: 44100 stored as
        // exponent 0x400E (16398) and mantissa 44100 × 2^48 gives 44100 × 2^48 × 2^(16398 − 16383
        // − 63) = 44100.
        double value = mantissa * Math.Pow(2, exponent - 16383 - 63);
        return (expSign & 0x8000) != 0 ? -value : value;
    }

    private byte[] ReadBytes(long offset, int count)
    {
        if (count <= 0) return Array.Empty<byte>();
        stream.Position = offset;
        var buf = new byte[count];
        int got = 0;
        while (got < count)
        {
            int n = stream.Read(buf, got, count - got);
            if (n <= 0) break;
            got += n;
        }
        // Near end of file the result is shorter than count, which callers check before reading
        // fixed offsets.
        return got == count ? buf : buf.AsSpan(0, got).ToArray();
    }

    public long FramePosition => framesRead;

    public void SeekFrame(long frame)
    {
        // Clamps to 0..Frames, so -5 seeks to the first frame and anything past the end seeks to
        // the end.
        long clamped = Math.Min(Math.Max(frame, 0), Frames);
        framesRead = clamped;
        stream.Position = dataStart + clamped * FrameBytes;
    }

    public int Read(float[] buffer, int offset, int count)
    {
        int frameBytes = FrameBytes;
        // Requests are trimmed to whole frames and to the frames left: count 7 with 2 channels
        // asks for 3 frames.
        int want = Math.Min(count / Channels, (int) Math.Min(int.MaxValue, Frames - framesRead));
        if (want <= 0) return 0;
        int bytes = want * frameBytes;
        if (raw.Length < bytes) raw = new byte[bytes];

        int got = 0;
        while (got < bytes)
        {
            int n = stream.Read(raw, got, bytes - got);
            if (n <= 0) break;
            got += n;
        }
        int frames = got / frameBytes;
        // A read that yields no whole frame marks the data finished, so later calls return 0 at
        // once.
        if (frames == 0) { framesRead = Frames; return 0; }
        framesRead += frames;

        int samples = frames * Channels;
        int width = Bits / 8;
        var span = raw.AsSpan();
        for (int i = 0; i < samples; i++)
        {
            // Samples sit at the container width; for unsigned 8-bit a byte of 0 becomes -1 and
            // 128 becomes 0.
            int at = i * width;
            // The divisors 128, 32768, 2^23, 2^31 and 2^63 map integer full scale to -1..1. For 24 bits,
            // the shift left then right by 8 sign-extends, so 0xFFFFFF becomes -1.
            buffer[offset + i] = IsFloat
                ? (Bits == 32
                    ? (BigEndian ? BinaryPrimitives.ReadSingleBigEndian(span.Slice(at)) : BinaryPrimitives.ReadSingleLittleEndian(span.Slice(at)))
                    : (float) (BigEndian ? BinaryPrimitives.ReadDoubleBigEndian(span.Slice(at)) : BinaryPrimitives.ReadDoubleLittleEndian(span.Slice(at))))
                : Bits switch
                {
                    8 => Unsigned8 ? (span[at] - 128) / 128f : (sbyte) span[at] / 128f,
                    16 => (BigEndian ? BinaryPrimitives.ReadInt16BigEndian(span.Slice(at)) : BinaryPrimitives.ReadInt16LittleEndian(span.Slice(at))) / 32768f,
                    24 => (((BigEndian
                        ? (span[at] << 16) | (span[at + 1] << 8) | span[at + 2]
                        : (span[at + 2] << 16) | (span[at + 1] << 8) | span[at]) << 8) >> 8) / 8388608f,
                    64 => (float) ((BigEndian ? BinaryPrimitives.ReadInt64BigEndian(span.Slice(at)) : BinaryPrimitives.ReadInt64LittleEndian(span.Slice(at))) / 9223372036854775808d),
                    _ => (BigEndian ? BinaryPrimitives.ReadInt32BigEndian(span.Slice(at)) : BinaryPrimitives.ReadInt32LittleEndian(span.Slice(at))) / 2147483648f,
                };
        }
        // The return counts floats written, not frames, as ISampleProvider requires.
        return samples;
    }

    public void Dispose() => stream.Dispose();
}
