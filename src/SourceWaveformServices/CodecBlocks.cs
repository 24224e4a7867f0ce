using System.Runtime.InteropServices;

// The values of a waveform header description (WfmHeaderDescription), field for field under the same names.
[StructLayout(LayoutKind.Sequential, Size = 1600)]
internal struct HeaderValues
{
    /// <summary>
    /// ApplySetting looks these fields up by name through reflection, so renaming a field changes
    /// which setting name is accepted.
    /// </summary>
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
internal unsafe struct WaveformFileHeader
{
    /// <summary>
    /// Only this many leading bytes of the 1600-byte HeaderValues reach a file. A field laid out
    /// past them is not saved.
    /// </summary>
    public const int DescriptionSize = 200;

    /// <summary>
    /// Checked against the codec's Signature and Version on every read; a mismatch gives -20.
    /// </summary>
    public int Signature;
    public int Version;
    /// <summary>
    /// The file length must be exactly 224 + SampleCount × 4, or × 5 with markers, or the read
    /// gives -21. For example, 1000 samples with markers need 5224 bytes.
    /// </summary>
    public long SampleCount;
    /// <summary>
    /// FNV-1a checksum of the plain IQ bytes, taken before they are enciphered.
    /// </summary>
    public uint WaveformId;
    public bool HasMarkers;
    // The leading bytes of the header description's HeaderValues.
    public fixed byte Description[DescriptionSize];
}

// The file being read: where its sections are and how far they have been read.
[StructLayout(LayoutKind.Sequential, Size = 4416)]
internal struct ReaderState
{
    /// <summary>
    /// Zero for a binary file, which has no header.
    /// </summary>
    public int HeaderLength;
    public long SampleCount;
    public bool SupportsTcaLicensing;
    public bool HasMarkers;
    /// <summary>
    /// Counted in samples, not bytes; ReadSection multiplies by the sample size.
    /// </summary>
    public long IqPosition;
    public long MarkerPosition;
}

// The file being read, and the waveform being written.
[StructLayout(LayoutKind.Sequential, Size = 4456)]
internal struct CodecState
{
    public ReaderState Reader;
    /// <summary>
    /// The count given at OpenStream. A value of 0 or below, such as the -1 used for implicit
    /// starts, leaves appending unbounded.
    /// </summary>
    public long Announced;
    public bool HasMarkers;
    /// <summary>
    /// Set by any double append; double samples are scaled to full scale when the waveform is
    /// finished.
    /// </summary>
    public bool Scaled;
}

internal unsafe partial class Module1
{
    /// <summary>
    /// Zeroes the whole block, so every setting not supplied reads as 0.
    /// </summary>
    internal static HeaderValues* InitializeHeaderValues(HeaderValues* block)
    {
        *block = default(HeaderValues);
        return block;
    }

    internal static int GetHeaderLength(ReaderState* block)
    {
        return block->HeaderLength;
    }

    internal static long GetSampleCount(ReaderState* block)
    {
        return block->SampleCount;
    }

    internal static bool GetSupportsTcaLicensing(ReaderState* block)
    {
        return block->SupportsTcaLicensing;
    }

    internal static void Reset(ReaderState* block)
    {
        *block = default(ReaderState);
    }

    internal static double GetSampleRate(HeaderValues* block)
    {
        return block->SampleRate;
    }

    internal static byte GetEvent1Routing(HeaderValues* block)
    {
        return block->Event1Routing;
    }

    internal static byte GetEvent2Routing(HeaderValues* block)
    {
        return block->Event2Routing;
    }

    internal static byte GetEvent3Routing(HeaderValues* block)
    {
        return block->Event3Routing;
    }

    internal static byte GetEvent4Routing(HeaderValues* block)
    {
        return block->Event4Routing;
    }

    internal static byte GetAlcHoldRouting(HeaderValues* block)
    {
        return block->AlcHoldRouting;
    }

    internal static byte GetAltPowerRouting(HeaderValues* block)
    {
        return block->AltPowerRouting;
    }

    internal static byte GetPulseRouting(HeaderValues* block)
    {
        return block->PulseRouting;
    }

    internal static double GetPeakPower(HeaderValues* block)
    {
        return block->PeakPower;
    }

    internal static double GetRms(HeaderValues* block)
    {
        return block->RMS;
    }

    internal static float GetRuntimeScaling(HeaderValues* block)
    {
        return block->RuntimeScaling;
    }

    internal static ushort GetMarkerPolarity(HeaderValues* block)
    {
        return block->MarkerPolarity;
    }

    internal static double GetFrequencyOffset(HeaderValues* block)
    {
        return block->FrequencyOffset;
    }

    internal static byte GetRealtimeNoiseOnOff(HeaderValues* block)
    {
        return block->RealtimeNoiseOnOff;
    }

    internal static float GetNoiseCnRatioInDb(HeaderValues* block)
    {
        return block->NoiseCnRatioindB;
    }

    internal static double GetCarrierBandwidth(HeaderValues* block)
    {
        return block->CarrierBandwidth;
    }

    internal static double GetNoiseBandwidth(HeaderValues* block)
    {
        return block->NoiseBandwidth;
    }

    internal static double GetRealtimeNoiseCarrierRmsOverride(HeaderValues* block)
    {
        return block->RealtimeNoiseCarrierRmsOverride;
    }

    internal static ushort GetOptimizedForPlatform(HeaderValues* block)
    {
        return block->OptimizedforPlatform;
    }

    internal static byte GetDacOverflowProtectionState(HeaderValues* block)
    {
        return block->DacOverflowProtectionState;
    }

    internal static double GetCarrierBitRate(HeaderValues* block)
    {
        return block->CarrierBitRate;
    }

    internal static byte GetNoiseCnRatioFormat(HeaderValues* block)
    {
        return block->NoiseCnRatioFormat;
    }

    internal static double GetRFOccupiedBandwidth(HeaderValues* block)
    {
        return block->RFOccupiedBandwidth;
    }
}
