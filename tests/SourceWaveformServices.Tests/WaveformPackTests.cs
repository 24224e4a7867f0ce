/*
 * Checks that, under a node-lock-only licence, waveform pack slots come out unlicensed through
 * three entry points: static SourceWfmExplorer methods, a SourceWfmExplorerEx instance and
 * Module1's pointer-based methods. Per-slot read, update, lock and restore calls are expected to
 * return -1, while the summary and the trial-time sweep return 0. A floating licence at the end
 * lets Module1 licensing succeed.
 */
using SourceWaveformServices;
using Xunit;

public class WaveformPackTests
{
    [Fact]
    public unsafe void EverySlotIsNotLicensedWithoutALicence()
    {
        // Before Initialize has been called, pack licensing is expected to fail.
        Assert.False(SourceWfmExplorer.InitializeWaveformPackLicensing());
        Assert.True(SourceWfmExplorer.Initialize(AcclLicenseType.NodeLockOnlyLicense, 0));
        try
        {
            // Under this licence the Ex call is expected to succeed while the static call on the
            // next line still fails.
            Assert.True(SourceWfmExplorerEx.InitializeWaveformPackLicensing());
            Assert.False(SourceWfmExplorer.InitializeWaveformPackLicensing());
            string summary = null;
            Assert.Equal(0, SourceWfmExplorer.GetWaveformPackSummary(ref summary));
            // The summary must match exactly, including the newline and spacing; every count but
            // Not Licensed is zero.
            Assert.Equal("Slot Summary\nAvailable: 0   Trial: 0   Lock Required: 0   Locked: 0   Not Licensed: 545*", summary);

            string status = null, time = null, name = null, id = null;
            // Slot 0 stands in for any index; each per-slot call here is expected to fail with -1.
            Assert.Equal(-1, SourceWfmExplorer.ReadWaveformPackSlot(0, ref status, ref time, ref name, ref id));
            Assert.Equal(-1, SourceWfmExplorer.UpdateWaveformPackSlot(0, "any.wfm"));
            Assert.Equal(-1, SourceWfmExplorer.LockWaveformPackSlot(0));
            Assert.Equal(-1, SourceWfmExplorer.RestoreWaveformPackSlot(0, "."));
            Assert.Equal(0, SourceWfmExplorer.UpdateAllWaveformPackTrialTimes());

            using (SourceWfmExplorerEx explorer = new SourceWfmExplorerEx("any.wfm"))
            {
                string exSummary = null;
                Assert.Equal(0, explorer.GetWaveformPackSummary(ref exSummary));
                // The instance summary must equal the static one.
                Assert.Equal(summary, exSummary);
                Assert.Equal(-1, explorer.ReadWaveformPackSlot(0, ref status, ref time, ref name, ref id));
                Assert.Equal(-1, explorer.UpdateWaveformPackSlot(0, "any.wfm"));
                Assert.Equal(-1, explorer.LockWaveformPackSlot(0));
                Assert.Equal(-1, explorer.RestoreWaveformPackSlot(0, "."));
                Assert.Equal(0, explorer.UpdateAllWaveformPackTrialTimes());
            }

            Assert.False(Module1.InitializeLicensing());
            // fixed pins the string so its characters can be passed as a char pointer, which is
            // why the test method is unsafe.
            fixed (char* text = "any.wfm")
            {
                Assert.Equal(-1, Module1.UpdateWaveformPackSlot(0, text));
                Assert.Equal(-1, Module1.RestoreWaveformPackSlot(0, text));
            }
            Assert.Equal(-1, Module1.LockWaveformPackSlot(0));
            Assert.Equal(0, Module1.UpdateAllTrialTimes());
        }
        finally
        {
            // Finish sits in finally so it runs even when an assertion throws, before the second
            // Initialize below.
            SourceWfmExplorer.Finish(true);
        }

        // With a floating licence, Module1 licensing and Finish are both expected to succeed.
        Assert.True(SourceWfmExplorer.Initialize(AcclLicenseType.NodeLockFloatingLicense, 0));
        Assert.True(Module1.InitializeLicensing());
        Assert.True(SourceWfmExplorer.Finish(true));
    }
}
