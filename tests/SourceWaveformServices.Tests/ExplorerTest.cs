using System;
using System.IO;
using SourceWaveformServices;
using Xunit;

// Starts the service for a test and gives it a folder of its own.
public abstract class ExplorerTest : IDisposable
{
    /// <summary>
    /// Each test gets its own temporary folder, and Dispose deletes it along with everything in it.
    /// </summary>
    protected readonly string Folder = Directory.CreateTempSubdirectory("wfm").FullName;

    protected ExplorerTest()
    {
        // Initialize answers false while the service is already running, so each test depends on
        // the Finish in Dispose from the test before it.
        Assert.True(SourceWfmExplorer.Initialize(AcclLicenseType.NodeLockOnlyLicense, 0));
    }

    public void Dispose()
    {
        SourceWfmExplorer.Finish(true);
        Directory.Delete(Folder, true);
    }

    protected string PathOf(string name)
    {
        return Path.Combine(Folder, name);
    }

    // A waveform of count samples on the unit circle, with markers k % 4.
    protected string WriteWaveform(string name, int count, params string[] settings)
    {
        // Settings are name/value pairs, so an odd count throws at settings[s + 1].
        string file = PathOf(name);
        double[] i = new double[count];
        double[] q = new double[count];
        byte[] markers = new byte[count];
        for (int k = 0; k < count; k++)
        {
            i[k] = Math.Cos(k / 10d);
            q[k] = Math.Sin(k / 10d);
            markers[k] = (byte)(k % 4);
        }
        Assert.Equal(0, SourceWfmExplorer.InitWaveformHeader(file, null));
        for (int s = 0; s < settings.Length; s += 2)
        {
            Assert.Equal(0, SourceWfmExplorer.SetWaveformInfo(settings[s], settings[s + 1]));
        }
        Assert.Equal(0, SourceWfmExplorer.StartWaveform(true, count));
        Assert.Equal(0, SourceWfmExplorer.AppendWaveformData(i, q, markers, true));
        return file;
    }

    protected static int Analyse(string file, WfmHeaderDescription header = null)
    {
        byte[] raw = null;
        return SourceWfmExplorer.Analyse(file, new WaveformFileInfo(), header, ref raw);
    }

    protected static byte[] ReadIqBytes(int count)
    {
        byte[] data = new byte[count * 4];
        Assert.Equal(count, SourceWfmExplorer.GetDecipherIQData(data));
        return data;
    }
}
