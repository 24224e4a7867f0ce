using System;
using System.Buffers.Binary;
using System.IO;
using System.Linq;
using SourceWaveformServices;
using Xunit;

public class WaveformFileTests : ExplorerTest
{
    [Fact]
    public void WritesDoublesWithMarkersAndReadsThemBack()
    {
        string file = PathOf("doubles.wfm");
        // 300 samples: the first 200 at amplitude 1 and the last 100 at 0.5.
        double[] i = Enumerable.Range(0, 300).Select(k => (k < 200 ? 1d : 0.5d) * Math.Cos(k / 10d)).ToArray();
        double[] q = Enumerable.Range(0, 300).Select(k => (k < 200 ? 1d : 0.5d) * Math.Sin(k / 10d)).ToArray();
        byte[] markers = Enumerable.Range(0, 200).Select(k => (byte)(k % 4)).ToArray();
        Assert.Equal(0, SourceWfmExplorer.InitWaveformHeader(file, null));
        Assert.Equal(0, SourceWfmExplorer.SetWaveformInfo("SampleRate", "1.5e6"));
        Assert.Equal(0, SourceWfmExplorer.StartWaveform(true, 300));
        // The peak of the first chunk scales both; the second chunk has no markers.
        Assert.Equal(0, SourceWfmExplorer.AppendWaveformData(i[..200], q[..200], markers, false));
        // The missing markers for these 100 samples read back as zero.
        Assert.Equal(0, SourceWfmExplorer.AppendWaveformData(i[200..], q[200..], null, true));

        WaveformFileInfo info = new WaveformFileInfo();
        WfmHeaderDescription header = new WfmHeaderDescription();
        byte[] raw = null;
        Assert.Equal(0, SourceWfmExplorer.Analyse(file, info, header, ref raw));
        Assert.True(info.FormatValid);
        // The header is 224 bytes, and raw holds exactly that header.
        Assert.Equal(224, info.HeaderLength);
        Assert.Equal(300, info.IqDataLength);
        // MarkerLength counts all 300 samples, though only 200 markers were given.
        Assert.Equal(300, info.MarkerLength);
        Assert.Equal(224, raw.Length);
        Assert.Equal(1.5e6, header.SampleRate);

        short[] si = new short[300];
        short[] sq = new short[300];
        short[] pieceI = new short[128];
        short[] pieceQ = new short[128];
        int read = 0;
        // Each call returns at most the 128 the pieces hold, then 0 at the end: 128 + 128 + 44 =
        // 300.
        for (int n; (n = SourceWfmExplorer.GetDecipherIQData(pieceI, pieceQ)) > 0; read += n)
        {
            Array.Copy(pieceI, 0, si, read, n);
            Array.Copy(pieceQ, 0, sq, read, n);
        }
        Assert.Equal(300, read);
        for (int k = 0; k < 300; k++)
        {
            // The peak of 1.0 maps to 32767. One step either way allows for rounding.
            Assert.InRange(si[k] - i[k] * 32767, -1d, 1d);
            Assert.InRange(sq[k] - q[k] * 32767, -1d, 1d);
        }
        // The buffer is larger than needed, yet only 300 come back. Once the markers are used up,
        // a further call returns 0.
        byte[] markersRead = new byte[400];
        Assert.Equal(300, SourceWfmExplorer.GetDecipherMarker(markersRead));
        Assert.Equal(markers.Concat(new byte[100]), markersRead.Take(300));
        Assert.Equal(0, SourceWfmExplorer.GetDecipherMarker(markersRead));

        // Reading consumes the data, so Analyse again before each new read. Doubles come back as
        // the stored short divided by 32767.
        Assert.Equal(0, Analyse(file));
        double[] di = new double[300];
        double[] dq = new double[300];
        Assert.Equal(300, SourceWfmExplorer.GetDecipherIQData(di, dq));
        Assert.Equal(si.Select(s => s / 32767d), di);
        Assert.Equal(sq.Select(s => s / 32767d), dq);

        Assert.Equal(0, Analyse(file));
        byte[] bytes = ReadIqBytes(300);
        Assert.Equal(si[299], BinaryPrimitives.ReadInt16BigEndian(bytes.AsSpan(1196)));
        Assert.Equal(sq[299], BinaryPrimitives.ReadInt16BigEndian(bytes.AsSpan(1198)));
        // Enciphered on disk.
        Assert.NotEqual(bytes, File.ReadAllBytes(file).Skip(224).Take(1200));
    }

    [Fact]
    public void WritesIqBytesThroughExplorerExAndReadsThemBack()
    {
        string file = PathOf("bytes.wfm");
        byte[] data = new byte[400];
        // The fixed seed keeps the data repeatable. 400 bytes is 100 samples of 4 bytes each.
        new Random(7).NextBytes(data);
        byte[] markers = Enumerable.Range(0, 100).Select(k => (byte)(k & 3)).ToArray();
        using (SourceWfmExplorerEx writer = new SourceWfmExplorerEx(file))
        {
            Assert.Equal(0, writer.InitWaveformHeader(null));
            Assert.Equal(0, writer.SetWaveformInfo("Event2Routing", "2"));
            Assert.Equal(0, writer.StartWaveform(true, 100));
            // Each chunk is 200 bytes, which is 50 samples with 50 markers.
            Assert.Equal(0, writer.AppendWaveformData(data[..200], markers[..50], false));
            Assert.Equal(0, writer.AppendWaveformData(data[200..], markers[50..], true));
        }

        SourceWfmExplorerEx reader = new SourceWfmExplorerEx(file);
        WaveformFileInfo info = new WaveformFileInfo();
        WfmHeaderDescription header = new WfmHeaderDescription();
        byte[] raw = null;
        Assert.Equal(0, reader.Analyse(info, header, ref raw));
        Assert.Equal(100, info.IqDataLength);
        Assert.Equal(2, header.Event2Routing);
        byte[] back = new byte[400];
        Assert.Equal(100, reader.GetDecipherIQData(back));
        // Byte data comes back unscaled, unlike doubles.
        Assert.Equal(data, back);
        byte[] markersBack = new byte[100];
        Assert.Equal(100, reader.GetDecipherMarker(markersBack));
        Assert.Equal(markers, markersBack);
        reader.Close();
        // After Close, reads answer -2.
        Assert.Equal(-2, reader.GetDecipherIQData(back));
    }

    [Fact]
    public void HeaderValuesGoThroughTheRawHeaderIntoASecondFile()
    {
        string first = WriteWaveform("first.wfm", 8, "RuntimeScaling", "0.25", "MarkerPolarity", "3", "SupportsTcaLicensing", "1");
        byte[] raw = null;
        // A null header description is allowed. raw still receives the 224-byte header.
        Assert.Equal(0, SourceWfmExplorer.Analyse(first, new WaveformFileInfo(), null, ref raw));

        string second = PathOf("second.wfm");
        // The raw header carries the first file's settings into the second file. Appending works
        // here without StartWaveform.
        Assert.Equal(0, SourceWfmExplorer.InitWaveformHeader(second, new[] { raw }));
        Assert.Equal(0, SourceWfmExplorer.AppendWaveformData(new double[] { 1 }, new double[] { 0 }, null, true));
        WfmHeaderDescription header = new WfmHeaderDescription();
        Assert.Equal(0, Analyse(second, header));
        Assert.Equal(0.25f, header.RuntimeScaling);
        Assert.Equal(3, header.MarkerPolarity);
        Assert.True(header.SupportsTcaLicensing);

        // A 224-byte buffer that was not written as a header is refused with -1.
        Assert.Equal(-1, SourceWfmExplorer.InitWaveformHeader(PathOf("third.wfm"), new[] { new byte[224] }));
    }

    [Fact]
    public void Analyse2ScramblesTheIqDataWithTheSerialNumber()
    {
        string file = WriteWaveform("serial.wfm", 16);
        Assert.Equal(0, Analyse(file));
        byte[] plain = ReadIqBytes(16);

        byte[] raw = null;
        // Analyse2 XORs every IQ byte with the low byte of the sum of the serial's character
        // codes.
        Assert.Equal(0, SourceWfmExplorer.Analyse2(file, new WaveformFileInfo(), null, ref raw, "MY12345678"));
        byte key = (byte)"MY12345678".Sum(c => c);
        Assert.Equal(plain.Select(b => (byte)(b ^ key)), ReadIqBytes(16));
    }

    [Fact]
    public void ReadsTheIqSectionOfAWaveformAsABinaryFile()
    {
        string file = WriteWaveform("source.wfm", 32);
        Assert.Equal(0, Analyse(file));
        byte[] plain = ReadIqBytes(32);
        string binary = PathOf("iq.bin");
        // These are the 32 enciphered samples (32 * 4 = 128 bytes) that follow the 224-byte
        // header.
        File.WriteAllBytes(binary, File.ReadAllBytes(file).Skip(224).Take(128).ToArray());

        BinaryFileInfo info = new BinaryFileInfo();
        Assert.Equal(0, SourceWfmExplorer.AnalyseBinary(binary, info));
        Assert.True(info.FormatValid);
        Assert.Equal(128, info.DataLength);
        byte[] back = new byte[200];
        // The return is a sample count, 32, though the buffer holds 200 bytes. The next call
        // returns 0.
        Assert.Equal(32, SourceWfmExplorer.GetDecipherBinaryData(back));
        Assert.Equal(plain, back.Take(128));
        Assert.Equal(0, SourceWfmExplorer.GetDecipherBinaryData(back));

        File.WriteAllBytes(binary, new byte[5]);
        // A 5-byte file answers -3, and a missing one -4.
        Assert.Equal(-3, SourceWfmExplorer.AnalyseBinary(binary, info));
        Assert.Equal(-4, SourceWfmExplorer.AnalyseBinary(PathOf("none.bin"), info));
    }

    [Fact]
    public void RefusesAnalysingWhatIsNotAWholeWaveform()
    {
        // -4 for a missing file. -3 for one without a valid header, and for one cut short by a
        // single byte.
        Assert.Equal(-4, Analyse(PathOf("missing.wfm")));
        string other = PathOf("other.wfm");
        File.WriteAllBytes(other, new byte[300]);
        Assert.Equal(-3, Analyse(other));
        string file = WriteWaveform("truncated.wfm", 4);
        File.WriteAllBytes(file, File.ReadAllBytes(file)[..^1]);
        Assert.Equal(-3, Analyse(file));
    }

    [Fact]
    public void ReadsAnswerOnlyForAnAnalysedFile()
    {
        short[] samples = new short[4];
        // The empty buffer gives -1 before the missing analysed file can give -3.
        Assert.Equal(-1, SourceWfmExplorer.GetDecipherIQData(new short[0], samples));
        Assert.Equal(-3, SourceWfmExplorer.GetDecipherIQData(samples, samples));
        Assert.Equal(-3, SourceWfmExplorer.GetDecipherMarker(new byte[4]));

        Assert.Equal(0, Analyse(WriteWaveform("closed.wfm", 4)));
        // Closing drops the analysed file, so reads answer -3 again.
        SourceWfmExplorer.CloseOnDecipherFile();
        Assert.Equal(-3, SourceWfmExplorer.GetDecipherIQData(samples, samples));
    }

    [Fact]
    public void RefusesSettingsAndAppendsOutOfOrderOrOutOfRange()
    {
        double[] four = new double[4];
        // StartWaveform before any header answers -3. Three bytes is not a whole 4-byte sample, so
        // that append answers -1.
        Assert.Equal(-3, SourceWfmExplorer.StartWaveform(false, 4));
        Assert.Equal(-1, SourceWfmExplorer.AppendWaveformData(new byte[3], null, true));
        Assert.Equal(0, SourceWfmExplorer.InitWaveformHeader(PathOf("a.wfm"), null));
        // An unknown name, an unparsable value and an out-of-range value each answer -1.
        Assert.Equal(-1, SourceWfmExplorer.SetWaveformInfo("NoSuchValue", "1"));
        Assert.Equal(-1, SourceWfmExplorer.SetWaveformInfo("SampleRate", "fast"));
        Assert.Equal(-1, SourceWfmExplorer.SetWaveformInfo("Event1Routing", "300"));
        Assert.Equal(0, SourceWfmExplorer.StartWaveform(true, 4));
        // Three markers for four samples answer -5.
        Assert.Equal(-5, SourceWfmExplorer.AppendWaveformData(four, four, new byte[3], false));

        Assert.Equal(0, SourceWfmExplorer.InitWaveformHeader(PathOf("b.wfm"), null));
        Assert.Equal(0, SourceWfmExplorer.StartWaveform(false, 4));
        // Five samples against the four announced answer -5.
        Assert.Equal(-5, SourceWfmExplorer.AppendWaveformData(new double[5], new double[5], null, true));
    }

    [Fact]
    public void ANewHeaderCompletesTheUnfinishedWaveform()
    {
        string unfinished = PathOf("unfinished.wfm");
        Assert.Equal(0, SourceWfmExplorer.InitWaveformHeader(unfinished, null));
        Assert.Equal(0, SourceWfmExplorer.AppendWaveformData(new double[] { 1, -1 }, new double[] { 0, 0 }, null, false));
        // The new header finishes the open file with its two samples.
        Assert.Equal(0, SourceWfmExplorer.InitWaveformHeader(PathOf("next.wfm"), null));
        // ExtraScaling is taken, though the call answers as SetInfo has it.
        Assert.Equal(-5, SourceWfmExplorer.SetWaveformInfo("ExtraScaling", "0.5"));
        // The peak 2 maps to 32767, and ExtraScaling 0.5 halves that to 16384 after rounding.
        Assert.Equal(0, SourceWfmExplorer.AppendWaveformData(new double[] { 2 }, new double[] { 0 }, null, true));

        WaveformFileInfo info = new WaveformFileInfo();
        byte[] raw = null;
        Assert.Equal(0, SourceWfmExplorer.Analyse(unfinished, info, null, ref raw));
        Assert.Equal(2, info.IqDataLength);
        Assert.Equal(0, Analyse(PathOf("next.wfm")));
        short[] i = new short[1];
        Assert.Equal(1, SourceWfmExplorer.GetDecipherIQData(i, new short[1]));
        Assert.Equal(16384, i[0]);
    }

    [Fact]
    public unsafe void ProbesAWaveformForItsLicensing()
    {
        string file = WriteWaveform("probe.wfm", 4, "SupportsTcaLicensing", "1");
        bool noDataLicensed = true;
        bool hasData = false;
        uint id = 0;
        // A file written with SupportsTcaLicensing reports licensing, data, and a non-zero id. A
        // missing file answers false.
        LicenseGuard guard = new LicenseGuard(new NodeLockDecoder(0));
        Assert.True(guard.TryQuerySource(file, &noDataLicensed, &hasData, &id));
        Assert.False(noDataLicensed);
        Assert.True(hasData);
        Assert.NotEqual(0u, id);
        Assert.False(guard.TryQuerySource(PathOf("missing.wfm"), &noDataLicensed, &hasData, &id));
    }

    [Fact]
    public unsafe void FlatEntryPointsDriveAnExplorerByItsHandle()
    {
        string file = PathOf("flat.wfm");
        ExplorerHandle handle;
        fixed (char* name = file)
        {
            Module1.CreateExplorerEx(&handle, name);
        }
        // The handle's bytes are read as the long that looks up the explorer.
        SourceWfmExplorerEx explorer = Module1.GetExplorerEx(*(long*)&handle);
        fixed (char* name = "SampleRate", value = "2e6")
        {
            // -3 before a header exists. A null value through the static entry answers -1.
            Assert.Equal(-3, Module1.ExplorerExSetWaveformInfo(&handle, name, value));
            Assert.Equal(0, explorer.InitWaveformHeader(null));
            Assert.Equal(0, Module1.ExplorerExSetWaveformInfo(&handle, name, value));
            Assert.Equal(-1, Module1.ExplorerSetWaveformInfo(name, null));
        }
        Assert.Equal(0, Module1.ExplorerExStartWaveform(&handle, true, 2));
        Assert.Equal(0, explorer.AppendWaveformData(new double[] { 1, 0 }, new double[] { 0, 1 }, null, true));
        Module1.DestroyExplorerEx(&handle);
        // After DestroyExplorerEx, the handle answers -2.
        Assert.Equal(-2, Module1.ExplorerExStartWaveform(&handle, true, 2));

        WfmHeaderDescription header = new WfmHeaderDescription();
        Assert.Equal(0, Analyse(file, header));
        Assert.Equal(2e6, header.SampleRate);
    }
}
