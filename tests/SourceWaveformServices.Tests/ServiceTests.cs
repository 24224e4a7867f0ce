using SourceWaveformServices;
using Xunit;

// The library keeps static state: its tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class ServiceTests
{
    [Theory]
    [InlineData(AcclLicenseType.NodeLockOnlyLicense)]
    [InlineData(AcclLicenseType.NodeLockFloatingLicense)]
    public void StartsAndStopsForBothLicenceTypes(AcclLicenseType licenseType)
    {
        Assert.True(SourceWfmExplorer.Initialize(licenseType, 0, true, true));
        // A second Initialize while running answers false, as does Finish once the service is
        // stopped.
        Assert.False(SourceWfmExplorer.Initialize(licenseType, 0));
        Assert.True(SourceWfmExplorer.Finish(true));
        Assert.False(SourceWfmExplorer.Finish(true));
        // With the service stopped, calls answer -2.
        Assert.Equal(-2, SourceWfmExplorer.InitWaveformHeader("never.wfm", null));

        Assert.True(SourceWfmExplorerEx.Initialize(licenseType, 0, false));
        Assert.True(SourceWfmExplorerEx.Finish(false));
        // The cast carries the numeric license value across to the native enum.
        Assert.True(Module1.ExplorerInitialize((NativeLicenseType)licenseType, 0, true, false));
        Assert.True(Module1.ExplorerFinish(true));
    }

    [Fact]
    public unsafe void AStringHolderFreesItsStringOnceThoughDisposedTwice()
    {
        char* target;
        // target receives the text. The test passes only if the second Dispose does not fail.
        NativeStringHolder holder = new NativeStringHolder(&target, "SampleRate");
        Assert.Equal("SampleRate", new string(target));
        holder.Dispose();
        holder.Dispose();
    }
}
