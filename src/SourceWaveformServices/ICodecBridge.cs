// The waveform file codec that the explorers drive; NativeDecoderBase implements it.
internal unsafe interface ICodecBridge
{
    /// <summary>
    /// Each raw header must hold a full WaveformFileHeader with the codec's signature, and a later
    /// one overwrites an earlier one's settings.
    /// </summary>
    int InitHeader(byte[][] rawHdrs);
    int SetInfo(string name, string value);
    /// <summary>
    /// A count of 0 or below sets no cap on the samples appended.
    /// </summary>
    int OpenStream(string fileName, bool hasMarkers, long count);
    int AppendData(double[] idata, double[] qdata, byte[] mkr, bool finish);
    int AppendData(byte[] data, byte[] mkr, bool finish);
    void Flush();

    int OpenWaveform(string fileName, string key);
    int OpenBinary(string fileName);
    int GetHeaderLength();
    long GetSampleCount();
    int ReadRawHeader(byte[] data, int length);
    int ReadIQ(short[] idata, short[] qdata, int count);
    int ReadIQ(double[] idata, double[] qdata, int count);
    int ReadIQ(byte[] data, int length);
    int ReadMarkers(byte[] mkr, int length);
    void Reset();
    /// <summary>
    /// Returns false when the header cannot be read or fails its checks; the out values are written
    /// only on success.
    /// </summary>
    bool ProbeDevice(string fileName, bool* nodatalicensed, bool* hasdata, uint* cookie);

    bool GetSupportsTcaLicensing();
    double GetSampleRate();
    byte GetEvent1Routing();
    byte GetEvent2Routing();
    byte GetEvent3Routing();
    byte GetEvent4Routing();
    byte GetAlcHoldRouting();
    byte GetAltPowerRouting();
    byte GetPulseRouting();
    double GetPeakPower();
    double GetRms();
    float GetRuntimeScaling();
    ushort GetMarkerPolarity();
    double GetFrequencyOffset();
    byte GetRealtimeNoiseOnOff();
    float GetNoiseCnRatioInDb();
    double GetCarrierBandwidth();
    double GetNoiseBandwidth();
    double GetRealtimeNoiseCarrierRmsOverride();
    ushort GetOptimizedForPlatform();
    byte GetDacOverflowProtectionState();
    double GetCarrierBitRate();
    byte GetNoiseCnRatioFormat();
    double GetRFOccupiedBandwidth();
}
