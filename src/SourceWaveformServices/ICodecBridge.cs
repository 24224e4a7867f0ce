// The waveform file codec that the explorers drive; NativeDecoderBase implements it.
internal unsafe interface ICodecBridge
{
    int ProcessFrames(byte[][] rawHdrs);
    int ConcatText(string name, string value);
    int OpenStream(string fileName, bool hasMarkers, long count);
    int MixWithMask(double[] idata, double[] qdata, byte[] mkr, bool finish);
    int CopyWithFlag(byte[] data, byte[] mkr, bool finish);
    void Flush();

    int CompareValues(string fileName, string key);
    int MeasureText(string fileName);
    int GetState();
    long GetTotalSize();
    int ReadBytes(byte[] data, int length);
    int MixShortSamples(short[] idata, short[] qdata, int count);
    int MixDoubleSamples(double[] idata, double[] qdata, int count);
    int WriteBytes(byte[] data, int length);
    int SkipBytes(byte[] mkr, int length);
    void Reset();
    bool ProbeDevice(string fileName, bool* nodatalicensed, bool* hasdata, uint* cookie);

    bool IsReady();
    double GetDuration();
    byte GetFlags();
    byte GetMode();
    byte GetPriority();
    byte GetChannel();
    byte GetLevel();
    byte GetStride();
    byte GetDepth();
    double GetRatio();
    double GetScale();
    float GetGain();
    ushort GetPort();
    double GetRate();
    byte GetSlot();
    float GetPan();
    double GetLatency();
    double GetJitter();
    double GetThreshold();
    ushort GetWidth();
    byte GetFormat();
    double GetWeight();
    byte GetKind();
    double GetEnergy();
}
