/*
 * Holds native pointers to a codec state and two header-value blocks, and exposes getters that
 * read either the codec state or the parameters block. Each getter first checks its pointer and
 * clears isOpen when that pointer is null. It then returns the native value only while isOpen is
 * true, and otherwise a fixed default of -1 or 0. SetInfo handles the ExtraScaling key itself and
 * passes every other key to ApplySetting against the settings block. Dispose runs
 * DisposeCore(true), whose Cleanup path is guarded by the disposed flag.
 */
using System;
using System.Runtime.ExceptionServices;

internal unsafe partial class NativeDecoderBase : ICodecBridge, IDisposable
{
    /// <summary>
    /// Native codec state, cast to ReaderState* for the reader queries; when it is null, those
    /// getters treat the decoder as closed.
    /// </summary>
    private CodecState* decoder;
    /// <summary>
    /// Header values read by the parameter getters; it is null only if the constructor's allocation
    /// returned null.
    /// </summary>
    private HeaderValues* parameters;
    private int instanceId;
    /// <summary>
    /// Gates every getter; the constructor, the getters, Reset and Cleanup only ever set it false.
    /// </summary>
    private bool isOpen;
    /// <summary>
    /// Makes Cleanup run its release steps once.
    /// </summary>
    private bool disposed;
    private WaveformFileHeader* header;
    /// <summary>
    /// Target block for ApplySetting calls made from SetInfo.
    /// </summary>
    private HeaderValues* settings;
    private bool writing;
    private FileDataStore sampleStore;
    private FileDataStore markerStore;
    /// <summary>
    /// Starts at 1 and changes only when SetInfo parses an ExtraScaling value.
    /// </summary>
    private double extraScaling;

    public NativeDecoderBase(int id)
    {
        disposed = false;
        decoder = null;

        // Raw native allocation sized to HeaderValues; InitializeHeaderValues then constructs the
        // block in place and returns the pointer that is kept.
        HeaderValues* parameterBlock = (HeaderValues*)Module1.AllocateMemory((ulong)sizeof(HeaderValues));
        // If InitializeHeaderValues throws, this flag stays false and the finally frees the raw
        // block before the exception propagates; on success, ownership passes to parameters.
        bool parametersConstructed = false;
        try
        {
            // A null allocation leaves parameters null, which makes every parameter getter report
            // closed later.
            parameters = parameterBlock != null ? Module1.InitializeHeaderValues(parameterBlock) : null;
            parametersConstructed = true;
        }
        finally
        {
            if (!parametersConstructed)
            {
                Module1.FreeMemory(parameterBlock);
            }
        }

        isOpen = false;
        header = null;

        // Same allocate, construct or free pattern, this time for the settings block.
        HeaderValues* settingsBlock = (HeaderValues*)Module1.AllocateMemory((ulong)sizeof(HeaderValues));
        bool settingsConstructed = false;
        try
        {
            settings = settingsBlock != null ? Module1.InitializeHeaderValues(settingsBlock) : null;
            settingsConstructed = true;
        }
        finally
        {
            if (!settingsConstructed)
            {
                Module1.FreeMemory(settingsBlock);
            }
        }

        writing = false;
        instanceId = id;
        extraScaling = 1d;
    }

    private void Cleanup()
    {
        // Repeat calls do nothing; clearing the flags makes the getters fall back to their
        // defaults after release.
        if (!disposed)
        {
            ReleaseNative();
            disposed = true;
            isOpen = false;
            writing = false;
        }
    }

    public virtual int GetHeaderLength()
    {
        // A null decoder forces isOpen to false before the check, so the result is -1 whenever
        // there is no decoder.
        if (decoder == null)
        {
            isOpen = false;
        }
        return isOpen ? Module1.GetHeaderLength((ReaderState*)decoder) : -1;
    }

    public virtual long GetSampleCount()
    {
        if (decoder == null)
        {
            isOpen = false;
        }
        return isOpen ? Module1.GetSampleCount((ReaderState*)decoder) : -1L;
    }

    public virtual void Reset()
    {
        // Resets the native reader if one exists, then marks the object closed in every case, so
        // all getters return defaults afterwards.
        if (decoder != null)
        {
            Module1.Reset((ReaderState*)decoder);
        }
        isOpen = false;
    }

    public virtual bool GetSupportsTcaLicensing()
    {
        if (decoder == null)
        {
            isOpen = false;
        }
        // The short-circuit keeps the native call from running while closed, so the method returns
        // false in that case.
        return isOpen && Module1.GetSupportsTcaLicensing((ReaderState*)decoder);
    }

    public virtual double GetSampleRate()
    {
        // The parameter getters check parameters rather than decoder, so they still answer with a
        // null decoder as long as isOpen stays true.
        if (parameters == null)
        {
            isOpen = false;
        }
        // When closed this returns 0, the same value a stored zero rate would give.
        return isOpen ? Module1.GetSampleRate(parameters) : 0d;
    }

    /// <summary>
    /// Each routing getter follows the same check and returns byte 0 when closed.
    /// </summary>
    public virtual byte GetEvent1Routing()
    {
        if (parameters == null)
        {
            isOpen = false;
        }
        return isOpen ? Module1.GetEvent1Routing(parameters) : (byte)0;
    }

    public virtual byte GetEvent2Routing()
    {
        if (parameters == null)
        {
            isOpen = false;
        }
        return isOpen ? Module1.GetEvent2Routing(parameters) : (byte)0;
    }

    public virtual byte GetEvent3Routing()
    {
        if (parameters == null)
        {
            isOpen = false;
        }
        return isOpen ? Module1.GetEvent3Routing(parameters) : (byte)0;
    }

    public virtual byte GetEvent4Routing()
    {
        if (parameters == null)
        {
            isOpen = false;
        }
        return isOpen ? Module1.GetEvent4Routing(parameters) : (byte)0;
    }

    public virtual byte GetAlcHoldRouting()
    {
        if (parameters == null)
        {
            isOpen = false;
        }
        return isOpen ? Module1.GetAlcHoldRouting(parameters) : (byte)0;
    }

    public virtual byte GetAltPowerRouting()
    {
        if (parameters == null)
        {
            isOpen = false;
        }
        return isOpen ? Module1.GetAltPowerRouting(parameters) : (byte)0;
    }

    public virtual byte GetPulseRouting()
    {
        if (parameters == null)
        {
            isOpen = false;
        }
        return isOpen ? Module1.GetPulseRouting(parameters) : (byte)0;
    }

    public virtual double GetPeakPower()
    {
        if (parameters == null)
        {
            isOpen = false;
        }
        return isOpen ? Module1.GetPeakPower(parameters) : 0d;
    }

    public virtual double GetRms()
    {
        if (parameters == null)
        {
            isOpen = false;
        }
        return isOpen ? Module1.GetRms(parameters) : 0d;
    }

    public virtual float GetRuntimeScaling()
    {
        if (parameters == null)
        {
            isOpen = false;
        }
        return isOpen ? Module1.GetRuntimeScaling(parameters) : 0f;
    }

    public virtual ushort GetMarkerPolarity()
    {
        if (parameters == null)
        {
            isOpen = false;
        }
        return isOpen ? Module1.GetMarkerPolarity(parameters) : (ushort)0;
    }

    public virtual double GetFrequencyOffset()
    {
        if (parameters == null)
        {
            isOpen = false;
        }
        return isOpen ? Module1.GetFrequencyOffset(parameters) : 0d;
    }

    public virtual byte GetRealtimeNoiseOnOff()
    {
        if (parameters == null)
        {
            isOpen = false;
        }
        return isOpen ? Module1.GetRealtimeNoiseOnOff(parameters) : (byte)0;
    }

    public virtual float GetNoiseCnRatioInDb()
    {
        if (parameters == null)
        {
            isOpen = false;
        }
        return isOpen ? Module1.GetNoiseCnRatioInDb(parameters) : 0f;
    }

    public virtual double GetCarrierBandwidth()
    {
        if (parameters == null)
        {
            isOpen = false;
        }
        return isOpen ? Module1.GetCarrierBandwidth(parameters) : 0d;
    }

    public virtual double GetNoiseBandwidth()
    {
        if (parameters == null)
        {
            isOpen = false;
        }
        return isOpen ? Module1.GetNoiseBandwidth(parameters) : 0d;
    }

    public virtual double GetRealtimeNoiseCarrierRmsOverride()
    {
        if (parameters == null)
        {
            isOpen = false;
        }
        return isOpen ? Module1.GetRealtimeNoiseCarrierRmsOverride(parameters) : 0d;
    }

    public virtual ushort GetOptimizedForPlatform()
    {
        if (parameters == null)
        {
            isOpen = false;
        }
        return isOpen ? Module1.GetOptimizedForPlatform(parameters) : (ushort)0;
    }

    public virtual byte GetDacOverflowProtectionState()
    {
        if (parameters == null)
        {
            isOpen = false;
        }
        return isOpen ? Module1.GetDacOverflowProtectionState(parameters) : (byte)0;
    }

    public virtual double GetCarrierBitRate()
    {
        if (parameters == null)
        {
            isOpen = false;
        }
        return isOpen ? Module1.GetCarrierBitRate(parameters) : 0d;
    }

    public virtual byte GetNoiseCnRatioFormat()
    {
        if (parameters == null)
        {
            isOpen = false;
        }
        return isOpen ? Module1.GetNoiseCnRatioFormat(parameters) : (byte)0;
    }

    public virtual double GetRFOccupiedBandwidth()
    {
        if (parameters == null)
        {
            isOpen = false;
        }
        return isOpen ? Module1.GetRFOccupiedBandwidth(parameters) : 0d;
    }

    /// <summary>
    /// The default does no processing and reports false; a derived class may override it to handle
    /// a descriptor and a data span given by offset and length.
    /// </summary>
    protected virtual bool TryProcessBlock(NativeDescriptor* descriptor, sbyte* data, int offset, int length)
    {
        return false;
    }

    /// <summary>
    /// Requires both decoder and parameters; a failure also clears isOpen, so the getters begin
    /// returning defaults as well.
    /// </summary>
    protected bool IsNativeReady()
    {
        if (decoder != null && parameters != null)
        {
            return true;
        }
        isOpen = false;
        return false;
    }

    public virtual int SetInfo(string name, string value)
    {
        double scaling = 0d;
        // The name must match exactly, case included, because string == is ordinal.
        if (name == "ExtraScaling")
        {
            // A value that fails to parse leaves extraScaling unchanged, and -3 is returned
            // whether parsing succeeded or not.
            if (Utility.TryParseDouble(value, ref scaling))
            {
                extraScaling = scaling;
            }
            return -3;
        }
        // All other names go to ApplySetting with the settings block, and its result is returned
        // as is.
        return ApplySetting(settings, name, value);
    }

    /// <summary>
    /// This setter and each setter below it take any value, store nothing and report success.
    /// </summary>
    public virtual bool SetThreshold(double value)
    {
        return true;
    }

    public virtual bool SetFlag(byte value)
    {
        return true;
    }

    public virtual bool SetBlend(byte value)
    {
        return true;
    }

    public virtual bool SetSlot(byte value)
    {
        return true;
    }

    public virtual bool SetChannel(byte value)
    {
        return true;
    }

    public virtual bool SetLevel(byte value)
    {
        return true;
    }

    public virtual bool SetDepth(byte value)
    {
        return true;
    }

    public virtual bool SetKind(byte value)
    {
        return true;
    }

    public virtual bool SetRatio(double value)
    {
        return true;
    }

    public virtual bool SetScale(double value)
    {
        return true;
    }

    public virtual bool SetGain(float value)
    {
        return true;
    }

    public virtual bool SetPort(ushort value)
    {
        return true;
    }

    public virtual bool SetRate(double value)
    {
        return true;
    }

    public virtual bool SetFormat(byte value)
    {
        return true;
    }

    public virtual bool SetPan(float value)
    {
        return true;
    }

    public virtual bool SetLatency(double value)
    {
        return true;
    }

    public virtual bool SetJitter(double value)
    {
        return true;
    }

    public virtual bool SetWeight(double value)
    {
        return true;
    }

    public virtual bool SetWidth(ushort value)
    {
        return true;
    }

    public virtual bool SetStride(byte value)
    {
        return true;
    }

    public virtual bool SetEnergy(double value)
    {
        return true;
    }

    public virtual bool SetOffset(byte value)
    {
        return true;
    }

    public virtual bool AcceptDefault(double value)
    {
        return true;
    }

    [HandleProcessCorruptedStateExceptions]
    protected virtual void DisposeCore(bool disposing)
    {
        // With disposing true, release goes through Cleanup and its disposed guard; with false,
        // ReleaseNative runs directly and no flags change.
        if (disposing)
        {
            Cleanup();
        }
        else
        {
            ReleaseNative();
        }
    }

    public void Dispose()
    {
        DisposeCore(true);
        // Finalization is suppressed only after DisposeCore(true) has released the native state.
        GC.SuppressFinalize(this);
    }
}
