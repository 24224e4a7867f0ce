/*
 * Builds a 200-sample complex tone with a marker on its first ten samples and writes it to a
 * waveform file in the temp folder. It then analyses that file, reads back the first five IQ
 * samples and markers, and prints a waveform pack summary. Initialize must succeed before any
 * other call, and Finish in the finally block runs even when a later step throws.
 */
using System;
using System.IO;
using SourceWaveformServices;

// Writes a small waveform with markers, analyses it and reads it back.
class Program
{
    static int Main()
    {
        string file = Path.Combine(Path.GetTempPath(), "example.wfm");
        // On failure the method returns 1 before the try block, so Finish is not called.
        if (!SourceWfmExplorer.Initialize(AcclLicenseType.NodeLockOnlyLicense, 0))
        {
            Console.WriteLine("Initialize failed");
            return 1;
        }
        try
        {
            const int count = 200;
            double[] i = new double[count];
            double[] q = new double[count];
            byte[] markers = new byte[count];
            for (int n = 0; n < count; n++)
            {
                i[n] = Math.Cos(2 * Math.PI * n / 50);
                q[n] = Math.Sin(2 * Math.PI * n / 50);
                // Samples 0 to 9 get marker 1 and all later samples get 0.
                markers[n] = (byte)(n < 10 ? 1 : 0);
            }
            // The header and its info are set before StartWaveform, which is told the sample count
            // ahead of the append.
            SourceWfmExplorer.InitWaveformHeader(file, null);
            SourceWfmExplorer.SetWaveformInfo("SampleRate", "100e6");
            SourceWfmExplorer.StartWaveform(true, count);
            int written = SourceWfmExplorer.AppendWaveformData(i, q, markers, true);
            Console.WriteLine("Wrote {0}: {1}", file, written);

            WaveformFileInfo info = new WaveformFileInfo();
            WfmHeaderDescription header = new WfmHeaderDescription();
            byte[] raw = null;
            // raw starts as null and is passed by ref so Analyse can hand back a buffer.
            int analysed = SourceWfmExplorer.Analyse(file, info, header, ref raw);
            Console.WriteLine("Analyse: {0}, header {1} bytes, {2} IQ samples, {3} markers, sample rate {4}",
                analysed, info.HeaderLength, info.IqDataLength, info.MarkerLength, header.SampleRate);

            // The read-back buffers hold only five samples, as shorts rather than the doubles that
            // were written.
            short[] iRead = new short[5];
            short[] qRead = new short[5];
            byte[] markersRead = new byte[5];
            SourceWfmExplorer.GetDecipherIQData(iRead, qRead);
            SourceWfmExplorer.GetDecipherMarker(markersRead);
            for (int n = 0; n < iRead.Length; n++)
            {
                Console.WriteLine("  {0}: I {1,6}  Q {2,6}  marker {3}", n, iRead[n], qRead[n], markersRead[n]);
            }
            SourceWfmExplorer.CloseOnDecipherFile();

            string summary = null;
            // Licensing is initialised before the summary is requested.
            SourceWfmExplorer.InitializeWaveformPackLicensing();
            SourceWfmExplorer.GetWaveformPackSummary(ref summary);
            Console.WriteLine(summary);
        }
        finally
        {
            SourceWfmExplorer.Finish(true);
        }
        return 0;
    }
}
