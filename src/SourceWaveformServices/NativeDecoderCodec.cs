using System;
using System.Buffers.Binary;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

// The waveform file codec: writes and reads the files laid out in README.md.
// Codec errors come in tens, as the explorers fold them: -2x a file that is not a waveform
// (or a truncated one), -30 a file that cannot be opened.
internal unsafe partial class NativeDecoderBase
{
    /// <summary>
    /// Existing files carry this value. Changing it or Version makes ReadHeader reject them with
    /// -20.
    /// </summary>
    private const int Signature = 0x4D465753;
    private const int Version = 1;
    // Enciphers the IQ data and markers on disk.
    private const string CipherKey = "SourceWaveformServices";
    // Enciphers the samples that wait in the temporary stores.
    private const int StoreKey = 0x5A;
    /// <summary>
    /// Samples handled per pass when finishing a waveform, and marker bytes per pass.
    /// </summary>
    private const int Chunk = 65536;

    private string sourcePath;
    private FileStream writer;

    public virtual int InitHeader(byte[][] rawHdrs)
    {
        // Every call starts from zeroed settings and a scaling of 1; with no raw headers, that is
        // what the file gets.
        Module1.InitializeHeaderValues(settings);
        extraScaling = 1d;
        if (rawHdrs != null)
        {
            foreach (byte[] raw in rawHdrs)
            {
                WaveformFileHeader block;
                // The first short or foreign header fails the call. Headers already copied before
                // it stay in settings.
                if (raw == null || raw.Length < sizeof(WaveformFileHeader))
                {
                    return -1;
                }
                Marshal.Copy(raw, 0, (IntPtr)(&block), sizeof(WaveformFileHeader));
                if (block.Signature != Signature)
                {
                    return -1;
                }
                // Each header's description overwrites the previous one, so the last header wins.
                Buffer.MemoryCopy(block.Description, settings, WaveformFileHeader.DescriptionSize, WaveformFileHeader.DescriptionSize);
            }
        }
        return 0;
    }

    // Sets the header value named as a WfmHeaderDescription field; -1 for an unknown name or a value that does not parse.
    private static int ApplySetting(HeaderValues* block, string name, string value)
    {
        // The name must match a public HeaderValues field exactly, case included; null counts as
        // unknown.
        FieldInfo field = name == null ? null : typeof(HeaderValues).GetField(name);
        double number = 0d;
        int whole = 0;
        object parsed;
        if (field == null)
        {
            return -1;
        }
        if (field.FieldType == typeof(double) || field.FieldType == typeof(float))
        {
            if (!Utility.TryParseDouble(value, ref number))
            {
                return -1;
            }
            // A double converts to float without throwing; a value too large for float becomes
            // infinity.
            parsed = Convert.ChangeType(number, field.FieldType);
        }
        else
        {
            if (!Utility.TryParseInt(value, ref whole))
            {
                return -1;
            }
            try
            {
                // An integer outside the field's range, such as 300 for a byte, throws here and is
                // reported as -1. A bool field takes any nonzero number as true.
                parsed = Convert.ChangeType(whole, field.FieldType);
            }
            catch (OverflowException)
            {
                return -1;
            }
        }
        // SetValue on a struct only changes a copy. So the block is boxed, set, and written back;
        // setting the field on *block directly would be lost.
        object boxed = *block;
        field.SetValue(boxed, parsed);
        *block = (HeaderValues)boxed;
        return 0;
    }

    // Starts a waveform: its samples and markers wait in temporary stores until it is finished.
    public virtual int OpenStream(string fileName, bool hasMarkers, long count)
    {
        // A waveform still being written is closed first, without its header.
        CloseStream();
        EnsureBlocks();
        try
        {
            // FileMode.Create truncates an existing file; a failure to open it gives -30.
            writer = new FileStream(fileName, FileMode.Create, FileAccess.Write);
        }
        catch (Exception)
        {
            return -30;
        }
        // The stores get random names in the current directory, and CloseStream disposes them.
        sampleStore = new FileDataStore(Guid.NewGuid().ToString("N") + ".iq", StoreKey);
        markerStore = new FileDataStore(Guid.NewGuid().ToString("N") + ".mkr", StoreKey);
        decoder->Announced = count;
        decoder->HasMarkers = hasMarkers;
        decoder->Scaled = false;
        writing = true;
        return 0;
    }

    public virtual int AppendData(double[] idata, double[] qdata, byte[] mkr, bool finish)
    {
        FloatPair[] samples = new FloatPair[Math.Min(idata.Length, qdata.Length)];
        for (int i = 0; i < samples.Length; i++)
        {
            samples[i].X = (float)idata[i];
            samples[i].Y = (float)qdata[i];
        }
        // One double append makes the whole waveform scaled when it is finished, including any
        // 16-bit samples appended earlier.
        decoder->Scaled = true;
        return AppendSamples(samples, mkr, finish);
    }

    public virtual int AppendData(byte[] data, byte[] mkr, bool finish)
    {
        FloatPair[] samples = new FloatPair[data.Length / 4];
        for (int i = 0; i < samples.Length; i++)
        {
            samples[i].X = BinaryPrimitives.ReadInt16BigEndian(data.AsSpan(4 * i));
            samples[i].Y = BinaryPrimitives.ReadInt16BigEndian(data.AsSpan(4 * i + 2));
        }
        return AppendSamples(samples, mkr, finish);
    }

    private int AppendSamples(FloatPair[] samples, byte[] mkr, bool finish)
    {
        // A chunk that would push the total past the announced count is rejected whole, and
        // nothing of it is stored.
        if (decoder->Announced > 0 && sampleStore.GetSampleCount() + samples.Length > decoder->Announced)
        {
            return -1;
        }
        if (decoder->HasMarkers)
        {
            // mkr may be null, which stores zero markers, or longer than the samples, with the
            // extra ignored. It may not be shorter.
            if (mkr != null && mkr.Length < samples.Length)
            {
                return -1;
            }
            byte[] markers = new byte[samples.Length];
            if (mkr != null)
            {
                Array.Copy(mkr, markers, markers.Length);
            }
            markerStore.WriteBytes(markers);
        }
        sampleStore.WriteSamples(samples);
        if (finish)
        {
            FinishStream();
        }
        return 0;
    }

    // Completes a waveform left unfinished with what it has.
    public virtual void Flush()
    {
        if (writing)
        {
            FinishStream();
        }
    }

    // Writes the header, the IQ data as 16-bit samples (double samples scaled to full scale by their peak
    // and ExtraScaling), and the markers; the waveform id is a checksum (FNV-1a) of the IQ data.
    private void FinishStream()
    {
        long count = sampleStore.GetSampleCount();
        float peak = sampleStore.GetMaxAbs();
        // With peak 0.5 and extraScaling 1 the scale is 65534, so 0.5 is written as 32767.
        // All-zero samples get a scale of 0, and unscaled samples are written as they are.
        double scale = !decoder->Scaled ? 1d : peak > 0f ? 32767d * extraScaling / peak : 0d;
        // FNV-1a offset basis; 16777619 below is the FNV prime.
        uint id = 2166136261u;
        // Room is left for the header, which is written last, once the count and id are known.
        writer.Position = sizeof(WaveformFileHeader);
        for (long done = 0; done < count; done += Chunk)
        {
            FloatPair[] samples = new FloatPair[Math.Min(Chunk, count - done)];
            sampleStore.ReadSamplesAt((int)done, samples);
            byte[] bytes = new byte[samples.Length * 4];
            for (int i = 0; i < samples.Length; i++)
            {
                BinaryPrimitives.WriteInt16BigEndian(bytes.AsSpan(4 * i), ToSample(samples[i].X * scale));
                BinaryPrimitives.WriteInt16BigEndian(bytes.AsSpan(4 * i + 2), ToSample(samples[i].Y * scale));
            }
            foreach (byte b in bytes)
            {
                // The checksum covers the plain bytes, so it does not depend on CipherKey.
                id = (id ^ b) * 16777619u;
            }
            Utility.XorArray(bytes, CipherKey);
            writer.Write(bytes, 0, bytes.Length);
        }
        // Markers follow all of the IQ data, one byte per sample.
        for (long done = 0; decoder->HasMarkers && done < count; done += Chunk)
        {
            byte[] markers = new byte[Math.Min(Chunk, count - done)];
            markerStore.ReadBytesAt((int)done, markers);
            Utility.XorArray(markers, CipherKey);
            writer.Write(markers, 0, markers.Length);
        }
        WaveformFileHeader block = default(WaveformFileHeader);
        block.Signature = Signature;
        block.Version = Version;
        block.SampleCount = count;
        block.WaveformId = id;
        block.HasMarkers = decoder->HasMarkers;
        Buffer.MemoryCopy(settings, block.Description, WaveformFileHeader.DescriptionSize, WaveformFileHeader.DescriptionSize);
        writer.Position = 0;
        writer.Write(new ReadOnlySpan<byte>(&block, sizeof(WaveformFileHeader)));
        // Also clears writing, so a later Flush does nothing.
        CloseStream();
    }

    private static short ToSample(double value)
    {
        // Rounds and clamps: 40000 gives 32767, and -40000 gives -32768. Halves round to even, so
        // 2.5 gives 2.
        return (short)Math.Max(-32768d, Math.Min(32767d, Math.Round(value)));
    }

    private void CloseStream()
    {
        if (writer != null)
        {
            writer.Close();
            writer = null;
        }
        if (sampleStore != null)
        {
            sampleStore.Dispose();
            sampleStore = null;
        }
        if (markerStore != null)
        {
            markerStore.Dispose();
            markerStore = null;
        }
        writing = false;
    }

    public virtual int OpenWaveform(string fileName, string key)
    {
        Reset();
        EnsureBlocks();
        int status = ReadHeader(fileName, header);
        if (status != 0)
        {
            return status;
        }
        Buffer.MemoryCopy(header->Description, parameters, WaveformFileHeader.DescriptionSize, WaveformFileHeader.DescriptionSize);
        Open(fileName, sizeof(WaveformFileHeader), header->SampleCount, parameters->SupportsTcaLicensing, header->HasMarkers);
        return 0;
    }

    // A binary file is an IQ section alone, with no header.
    public virtual int OpenBinary(string fileName)
    {
        long length;
        Reset();
        EnsureBlocks();
        try
        {
            length = new FileInfo(fileName).Length;
        }
        catch (Exception)
        {
            return -30;
        }
        // A length that is not a multiple of 4 gives -20, the not-a-waveform code.
        if (length % 4 != 0)
        {
            return -20;
        }
        Module1.InitializeHeaderValues(parameters);
        Open(fileName, 0, length / 4, false, false);
        return 0;
    }

    private void Open(string fileName, int headerLength, long sampleCount, bool licensing, bool hasMarkers)
    {
        decoder->Reader.HeaderLength = headerLength;
        decoder->Reader.SampleCount = sampleCount;
        decoder->Reader.SupportsTcaLicensing = licensing;
        decoder->Reader.HasMarkers = hasMarkers;
        sourcePath = fileName;
        isOpen = true;
    }

    private static int ReadHeader(string fileName, WaveformFileHeader* block)
    {
        Span<byte> bytes = new Span<byte>(block, sizeof(WaveformFileHeader));
        long length;
        try
        {
            using (FileStream stream = File.OpenRead(fileName))
            {
                length = stream.Length;
                // A file shorter than the header gives -20.
                if (stream.ReadAtLeast(bytes, bytes.Length, false) < bytes.Length)
                {
                    return -20;
                }
            }
        }
        catch (Exception)
        {
            return -30;
        }
        if (block->Signature != Signature || block->Version != Version)
        {
            return -20;
        }
        // Example: 1000 samples with markers need 224 + 5000 = 5224 bytes; any other length gives
        // -21.
        if (block->SampleCount < 0 || length != bytes.Length + block->SampleCount * (block->HasMarkers ? 5 : 4))
        {
            return -21;
        }
        return 0;
    }

    public virtual int ReadRawHeader(byte[] data, int length)
    {
        if (!isOpen)
        {
            return -3;
        }
        // Copies at most the header's 224 bytes and returns how many were copied.
        int count = Math.Min(length, sizeof(WaveformFileHeader));
        Marshal.Copy((IntPtr)header, data, 0, count);
        return count;
    }

    public virtual int ReadIQ(short[] idata, short[] qdata, int count)
    {
        byte[] bytes = new byte[count * 4];
        int read = ReadSection(false, bytes, count);
        for (int i = 0; i < read; i++)
        {
            idata[i] = BinaryPrimitives.ReadInt16BigEndian(bytes.AsSpan(4 * i));
            qdata[i] = BinaryPrimitives.ReadInt16BigEndian(bytes.AsSpan(4 * i + 2));
        }
        return read;
    }

    public virtual int ReadIQ(double[] idata, double[] qdata, int count)
    {
        short[] isamples = new short[count];
        short[] qsamples = new short[count];
        int read = ReadIQ(isamples, qsamples, count);
        for (int i = 0; i < read; i++)
        {
            // Dividing by 32767 makes 32767 read back as 1.0, and -32768 as slightly below -1.
            idata[i] = isamples[i] / 32767d;
            qdata[i] = qsamples[i] / 32767d;
        }
        return read;
    }

    public virtual int ReadIQ(byte[] data, int length)
    {
        // length is in bytes; trailing bytes short of a sample are not read.
        return ReadSection(false, data, length / 4);
    }

    public virtual int ReadMarkers(byte[] mkr, int length)
    {
        return ReadSection(true, mkr, length);
    }

    // Reads up to count samples of the IQ data (4 bytes each) or of the markers (1 byte each), deciphered,
    // going on where the last read stopped; 0 at the end.
    private int ReadSection(bool markers, byte[] data, int count)
    {
        if (!isOpen)
        {
            return -3;
        }
        ReaderState* state = &decoder->Reader;
        int size = markers ? 1 : 4;
        long* position = markers ? &state->MarkerPosition : &state->IqPosition;
        // Without markers the marker section is empty, so marker reads give 0.
        long total = markers && !state->HasMarkers ? 0 : state->SampleCount;
        // With 1000 samples and position 900, a count of 256 reads 100; the next call reads 0.
        int read = (int)Math.Min(count, total - *position);
        if (read <= 0)
        {
            return 0;
        }
        byte[] bytes = new byte[read * size];
        try
        {
            // The file is reopened for each read; the read position lives in the reader state.
            using (FileStream stream = File.OpenRead(sourcePath))
            {
                // Markers start after all IQ data, at header + SampleCount × 4.
                stream.Position = state->HeaderLength + (markers ? state->SampleCount * 4 : 0) + *position * size;
                stream.ReadExactly(bytes, 0, bytes.Length);
            }
        }
        catch (Exception)
        {
            // Any I/O failure gives -4 and leaves the position unchanged.
            return -4;
        }
        Utility.XorArray(bytes, CipherKey);
        Buffer.BlockCopy(bytes, 0, data, 0, bytes.Length);
        *position += read;
        return read;
    }

    // Reads the header of the named waveform: its id, whether it holds samples, and whether it leaves licensing off.
    public virtual bool ProbeDevice(string fileName, bool* nodatalicensed, bool* hasdata, uint* cookie)
    {
        WaveformFileHeader block;
        // On success, the licensing flag is read from the header's description bytes as
        // HeaderValues.
        if (ReadHeader(fileName, &block) != 0)
        {
            return false;
        }
        *cookie = block.WaveformId;
        *hasdata = block.SampleCount > 0;
        *nodatalicensed = !((HeaderValues*)block.Description)->SupportsTcaLicensing;
        return true;
    }

    private void EnsureBlocks()
    {
        if (decoder == null)
        {
            // Allocated once and zeroed, then kept across waveforms until ReleaseNative.
            decoder = (CodecState*)Module1.AllocateMemory((ulong)sizeof(CodecState));
            *decoder = default(CodecState);
        }
        if (header == null)
        {
            header = (WaveformFileHeader*)Module1.AllocateMemory((ulong)sizeof(WaveformFileHeader));
            *header = default(WaveformFileHeader);
        }
    }

    /// <summary>
    /// An unfinished waveform is closed without its header. The pointers are nulled so that
    /// EnsureBlocks allocates afresh.
    /// </summary>
    private void ReleaseNative()
    {
        CloseStream();
        Module1.FreeMemory(decoder);
        Module1.FreeMemory(header);
        Module1.FreeMemory(parameters);
        Module1.FreeMemory(settings);
        decoder = null;
        header = null;
        parameters = null;
        settings = null;
    }
}
