using System.Runtime.InteropServices;

// The values of a waveform header description (WfmHeaderDescription), field for field under the same names.
[StructLayout(LayoutKind.Sequential, Size = 1600)]
internal struct SizedBlock1600
{
    public bool SupportsTcaLicensing;
    public double SampleRate;
    public byte Event1Routing;
    public byte Event2Routing;
    public byte Event3Routing;
    public byte Event4Routing;
    public byte AlcHoldRouting;
    public byte AltPowerRouting;
    public byte PulseRouting;
    public double PeakPower;
    public double RMS;
    public float RuntimeScaling;
    public ushort MarkerPolarity;
    public double FrequencyOffset;
    public byte RealtimeNoiseOnOff;
    public float NoiseCnRatioindB;
    public double CarrierBandwidth;
    public double NoiseBandwidth;
    public double RealtimeNoiseCarrierRmsOverride;
    public ushort OptimizedforPlatform;
    public byte DacOverflowProtectionState;
    public double CarrierBitRate;
    public byte NoiseCnRatioFormat;
    public double RFOccupiedBandwidth;
}

// A waveform file's header, as it stands at the start of the file (see README.md).
[StructLayout(LayoutKind.Sequential, Size = 224)]
internal unsafe struct SizedBlock224
{
    public const int DescriptionSize = 200;

    public int Signature;
    public int Version;
    public long SampleCount;
    public uint WaveformId;
    public bool HasMarkers;
    // The leading bytes of the SizedBlock1600 of the header description.
    public fixed byte Description[DescriptionSize];
}

// The file being read: where its sections are and how far they have been read.
[StructLayout(LayoutKind.Sequential, Size = 4416)]
internal struct SizedBlock4416
{
    public int HeaderLength;
    public long SampleCount;
    public bool SupportsTcaLicensing;
    public bool HasMarkers;
    public long IqPosition;
    public long MarkerPosition;
}

// The file being read, and the waveform being written.
[StructLayout(LayoutKind.Sequential, Size = 4456)]
internal struct SizedBlock4456
{
    public SizedBlock4416 Reader;
    public long Announced;
    public bool HasMarkers;
    public bool Scaled;
}

internal unsafe partial class Module1
{
    internal static SizedBlock1600* InitializeSizedBlock1600(SizedBlock1600* block)
    {
        *block = default(SizedBlock1600);
        return block;
    }

    internal static int GetState(SizedBlock4416* block)
    {
        return block->HeaderLength;
    }

    internal static long GetTotalSize(SizedBlock4416* block)
    {
        return block->SampleCount;
    }

    internal static bool IsReady(SizedBlock4416* block)
    {
        return block->SupportsTcaLicensing;
    }

    internal static void Reset(SizedBlock4416* block)
    {
        *block = default(SizedBlock4416);
    }

    internal static double GetDuration(SizedBlock1600* block)
    {
        return block->SampleRate;
    }

    internal static byte GetFlags(SizedBlock1600* block)
    {
        return block->Event1Routing;
    }

    internal static byte GetMode(SizedBlock1600* block)
    {
        return block->Event2Routing;
    }

    internal static byte GetPriority(SizedBlock1600* block)
    {
        return block->Event3Routing;
    }

    internal static byte GetChannel(SizedBlock1600* block)
    {
        return block->Event4Routing;
    }

    internal static byte GetLevel(SizedBlock1600* block)
    {
        return block->AlcHoldRouting;
    }

    internal static byte GetStride(SizedBlock1600* block)
    {
        return block->AltPowerRouting;
    }

    internal static byte GetDepth(SizedBlock1600* block)
    {
        return block->PulseRouting;
    }

    internal static double GetRatio(SizedBlock1600* block)
    {
        return block->PeakPower;
    }

    internal static double GetScale(SizedBlock1600* block)
    {
        return block->RMS;
    }

    internal static float GetGain(SizedBlock1600* block)
    {
        return block->RuntimeScaling;
    }

    internal static ushort GetPort(SizedBlock1600* block)
    {
        return block->MarkerPolarity;
    }

    internal static double GetRate(SizedBlock1600* block)
    {
        return block->FrequencyOffset;
    }

    internal static byte GetSlot(SizedBlock1600* block)
    {
        return block->RealtimeNoiseOnOff;
    }

    internal static float GetPan(SizedBlock1600* block)
    {
        return block->NoiseCnRatioindB;
    }

    internal static double GetLatency(SizedBlock1600* block)
    {
        return block->CarrierBandwidth;
    }

    internal static double GetJitter(SizedBlock1600* block)
    {
        return block->NoiseBandwidth;
    }

    internal static double GetThreshold(SizedBlock1600* block)
    {
        return block->RealtimeNoiseCarrierRmsOverride;
    }

    internal static ushort GetWidth(SizedBlock1600* block)
    {
        return block->OptimizedforPlatform;
    }

    internal static byte GetFormat(SizedBlock1600* block)
    {
        return block->DacOverflowProtectionState;
    }

    internal static double GetWeight(SizedBlock1600* block)
    {
        return block->CarrierBitRate;
    }

    internal static byte GetKind(SizedBlock1600* block)
    {
        return block->NoiseCnRatioFormat;
    }

    internal static double GetEnergy(SizedBlock1600* block)
    {
        return block->RFOccupiedBandwidth;
    }
}
