using System;
using System.Runtime.ExceptionServices;

internal unsafe partial class NativeDecoderBase : ICodecBridge, IDisposable
{
    private CodecState* decoder;
    private HeaderValues* parameters;
    private int instanceId;
    private bool isOpen;
    private bool disposed;
    private WaveformFileHeader* header;
    private HeaderValues* settings;
    private bool settingsActive;
    private FileDataStore inputStore;
    private FileDataStore outputStore;
    private double extraScaling;

    public NativeDecoderBase(int id)
    {
        disposed = false;
        decoder = null;

        HeaderValues* parameterBlock = (HeaderValues*)Module1.AllocateMemory(1600ul);
        bool parametersConstructed = false;
        try
        {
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

        HeaderValues* settingsBlock = (HeaderValues*)Module1.AllocateMemory(1600ul);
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

        settingsActive = false;
        instanceId = id;
        extraScaling = 1d;
    }

    private void Cleanup()
    {
        if (!disposed)
        {
            ReleaseNative();
            disposed = true;
            isOpen = false;
            settingsActive = false;
        }
    }

    public virtual int GetState()
    {
        if (decoder == null)
        {
            isOpen = false;
        }
        return isOpen ? Module1.GetState((ReaderState*)decoder) : -1;
    }

    public virtual long GetTotalSize()
    {
        if (decoder == null)
        {
            isOpen = false;
        }
        return isOpen ? Module1.GetTotalSize((ReaderState*)decoder) : -1L;
    }

    public virtual void Reset()
    {
        if (decoder != null)
        {
            Module1.Reset((ReaderState*)decoder);
        }
        isOpen = false;
    }

    public virtual bool IsReady()
    {
        if (decoder == null)
        {
            isOpen = false;
        }
        return isOpen && Module1.IsReady((ReaderState*)decoder);
    }

    public virtual double GetDuration()
    {
        if (parameters == null)
        {
            isOpen = false;
        }
        return isOpen ? Module1.GetDuration(parameters) : 0d;
    }

    public virtual byte GetFlags()
    {
        if (parameters == null)
        {
            isOpen = false;
        }
        return isOpen ? Module1.GetFlags(parameters) : (byte)0;
    }

    public virtual byte GetMode()
    {
        if (parameters == null)
        {
            isOpen = false;
        }
        return isOpen ? Module1.GetMode(parameters) : (byte)0;
    }

    public virtual byte GetPriority()
    {
        if (parameters == null)
        {
            isOpen = false;
        }
        return isOpen ? Module1.GetPriority(parameters) : (byte)0;
    }

    public virtual byte GetChannel()
    {
        if (parameters == null)
        {
            isOpen = false;
        }
        return isOpen ? Module1.GetChannel(parameters) : (byte)0;
    }

    public virtual byte GetLevel()
    {
        if (parameters == null)
        {
            isOpen = false;
        }
        return isOpen ? Module1.GetLevel(parameters) : (byte)0;
    }

    public virtual byte GetStride()
    {
        if (parameters == null)
        {
            isOpen = false;
        }
        return isOpen ? Module1.GetStride(parameters) : (byte)0;
    }

    public virtual byte GetDepth()
    {
        if (parameters == null)
        {
            isOpen = false;
        }
        return isOpen ? Module1.GetDepth(parameters) : (byte)0;
    }

    public virtual double GetRatio()
    {
        if (parameters == null)
        {
            isOpen = false;
        }
        return isOpen ? Module1.GetRatio(parameters) : 0d;
    }

    public virtual double GetScale()
    {
        if (parameters == null)
        {
            isOpen = false;
        }
        return isOpen ? Module1.GetScale(parameters) : 0d;
    }

    public virtual float GetGain()
    {
        if (parameters == null)
        {
            isOpen = false;
        }
        return isOpen ? Module1.GetGain(parameters) : 0f;
    }

    public virtual ushort GetPort()
    {
        if (parameters == null)
        {
            isOpen = false;
        }
        return isOpen ? Module1.GetPort(parameters) : (ushort)0;
    }

    public virtual double GetRate()
    {
        if (parameters == null)
        {
            isOpen = false;
        }
        return isOpen ? Module1.GetRate(parameters) : 0d;
    }

    public virtual byte GetSlot()
    {
        if (parameters == null)
        {
            isOpen = false;
        }
        return isOpen ? Module1.GetSlot(parameters) : (byte)0;
    }

    public virtual float GetPan()
    {
        if (parameters == null)
        {
            isOpen = false;
        }
        return isOpen ? Module1.GetPan(parameters) : 0f;
    }

    public virtual double GetLatency()
    {
        if (parameters == null)
        {
            isOpen = false;
        }
        return isOpen ? Module1.GetLatency(parameters) : 0d;
    }

    public virtual double GetJitter()
    {
        if (parameters == null)
        {
            isOpen = false;
        }
        return isOpen ? Module1.GetJitter(parameters) : 0d;
    }

    public virtual double GetThreshold()
    {
        if (parameters == null)
        {
            isOpen = false;
        }
        return isOpen ? Module1.GetThreshold(parameters) : 0d;
    }

    public virtual ushort GetWidth()
    {
        if (parameters == null)
        {
            isOpen = false;
        }
        return isOpen ? Module1.GetWidth(parameters) : (ushort)0;
    }

    public virtual byte GetFormat()
    {
        if (parameters == null)
        {
            isOpen = false;
        }
        return isOpen ? Module1.GetFormat(parameters) : (byte)0;
    }

    public virtual double GetWeight()
    {
        if (parameters == null)
        {
            isOpen = false;
        }
        return isOpen ? Module1.GetWeight(parameters) : 0d;
    }

    public virtual byte GetKind()
    {
        if (parameters == null)
        {
            isOpen = false;
        }
        return isOpen ? Module1.GetKind(parameters) : (byte)0;
    }

    public virtual double GetEnergy()
    {
        if (parameters == null)
        {
            isOpen = false;
        }
        return isOpen ? Module1.GetEnergy(parameters) : 0d;
    }

    protected virtual bool TryProcessBlock(NativeDescriptor* descriptor, sbyte* data, int offset, int length)
    {
        return false;
    }

    protected bool IsNativeReady()
    {
        if (decoder != null && parameters != null)
        {
            return true;
        }
        isOpen = false;
        return false;
    }

    public virtual int ConcatText(string name, string value)
    {
        double scaling = 0d;
        if (name == "ExtraScaling")
        {
            if (Utility.TryParseDouble(value, ref scaling))
            {
                extraScaling = scaling;
            }
            return -3;
        }
        return ApplySetting(settings, name, value);
    }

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
        GC.SuppressFinalize(this);
    }
}
