/*
 * Wraps a codec bridge for reading and writing source waveform files, and runs every instance call
 * under the shared LicenseManager.SyncMutex. The bridge is chosen by license type when the object
 * is constructed, so SourceWfmExplorer.Initialize must succeed first, or every later call reports
 * -2. Reading goes through Analyse, which opens the file and sets the analysed flag, and then the
 * GetDecipher methods. Writing follows a state machine: InitWaveformHeader moves to HeaderReady,
 * where SetWaveformInfo is allowed. StartWaveform or the first AppendWaveformData then opens the
 * stream and moves to Streaming, and an append with finish set ends in Completed. Static and pack
 * methods forward to SourceWfmExplorer.
 */
using System;

namespace SourceWaveformServices
{
    //------------------------------------------------------------------
    // 功  能： SourceWfmExplorerEx  类
    // 语  法： static public bool Initialize(AcclLicenseType acclTp, int connectivity, bool initAgilentLicenseProvider);				// Static
    //			static public bool Initialize(AcclLicenseType acclTp, int connectivity);												// Static
    //			static public bool Finish(bool finishAgilentLicenseProvider);															// Static
    //			public SourceWfmExplorerEx(string wfmFile);																				// Constructor
    //			public void	Close();																									// Destructor
    //			public int	Analyse(WaveformFileInfo wfmInfo, WfmHeaderDescription hdrDscrpt, ref byte[] hdrRaw);						// Method
    //			public int	GetDecipherIQData(short[] Idata, short[] Qdata);															// Method
    //			public int	GetDecipherIQData(double[] Idata, double[] Qdata);															// Method
    //			public int	GetDecipherIQData(byte[] data);																				// Method
    //			public int  GetDecipherMarker(byte[] mkr);																				// Method
    //			public int	InitWaveformHeader(byte[][] rawHdrs);																		// Method
    //			public int  StartWaveform(bool hasMkr, long samplePointCount);														// Method
    //			public int	SetWaveformInfo(string infoProperty, string infoValue);													// Method
    //			public int  AppendWaveformData(double[] Idata, double[] Qdata, byte[] mkr, bool finish);						// Method
    //			public int	AppendWaveformData(byte[] data, byte[] mkr, bool finish);													// Method
    //
    //	    Added methods to support methods used by Waveform Pack
    //			static public bool InitializeWaveformPackLicensing();
    //			public int GetWaveformPackSummary(ref string outSummary);
    //			public int ReadWaveformPackSlot(int index, ref string outStatus, ref string outTime, ref string outFilename, ref string outId);
    //			public int UpdateWaveformPackSlot(int index, string filename);
    //			public int LockWaveformPackSlot(int index);
    //			public int RestoreWaveformPackSlot(int index, string directoryName);
    //			public int UpdateAllWaveformPackTrialTimes();
    //------------------------------------------------------------------
    public class SourceWfmExplorerEx : IDisposable
    {
        //-------------------------------------------------------
        //  Properties' storages
        //-------------------------------------------------------
        private string m_WfmPath;

        /// <summary>
        /// Set once in the constructor and cleared by Close or Dispose. While it is null every
        /// instance method returns -2, except Analyse, which returns -1.
        /// </summary>
        private ICodecBridge m_ifObj;        // 主要操作接口。
        /// <summary>
        /// Becomes true only after a successful Analyse; the read methods return -3 until then.
        /// </summary>
        private bool m_isAnalysed;

        // 记获文件是否初始化，需从"初始化头信息"到"附加数据"。
        private ProcessingState m_curWfmStatus;
        // -------------------------------------------------------------------------
        //  static calls
        // -------------------------------------------------------------------------
        static public bool Initialize(AcclLicenseType acclTp, int connectivity, bool initAgilentLicenseProvider)
        {
            // Must succeed before any instance is constructed, because the constructor asks
            // SourceWfmExplorer for the license type in order to pick the bridge.
            return SourceWfmExplorer.Initialize(acclTp, connectivity, initAgilentLicenseProvider);
        }
        static public bool Initialize(AcclLicenseType acclTp, int connectivity)
        {
            return SourceWfmExplorer.Initialize(acclTp, connectivity);
        }
        static public bool Finish(bool finishAgilentLicenseProvider)
        {
            return SourceWfmExplorer.Finish(finishAgilentLicenseProvider);
        }

        // -------------------------------------------------------------------------
        //  Object management
        // -------------------------------------------------------------------------
        // 构造 SourceWfmExplorerEx 对象。
        public SourceWfmExplorerEx(string wfmFile)
        {
            m_isAnalysed = false;
            m_curWfmStatus = ProcessingState.Idle;
            m_WfmPath = wfmFile;
            // If licensing is not initialized, or the license type matches neither supported kind,
            // the bridge stays null for the whole life of the object.
            m_ifObj = getWfmFileObject();
        }

        // Dispose 方法
        protected virtual void Dispose(bool disposing)		// Virtual
        {
            // Only an explicit Dispose releases the bridge; a call with disposing false does
            // nothing.
            if( disposing )
            {
                ___freeManagedResources();
            }
        }	//-----
        // 显式地释放对象
        public void Dispose()		// Final
        {
            Dispose(true);			//  true：表示显式调用 Dispose 方法进行释放。
            GC.SuppressFinalize(this);
        }	//-----

        // 显式地关闭文件。
        public void	Close()											// Final
        {
            // Uses the same release path as Dispose. After Close every method reports -2, and
            // calling Close and Dispose both is harmless because the second call finds the bridge
            // already null.
            ___freeManagedResources();
        }	//-----

        // 
        public int	Analyse(WaveformFileInfo wfmInfo, WfmHeaderDescription hdrDscrpt, ref byte[] hdrRaw)
        {
            // Locking happens inside ___analyseWfmFile, so this wrapper adds none of its own.
            return ___analyseWfmFile(wfmInfo, hdrDscrpt, ref hdrRaw);
        }	//-----

        // --------------------------------------------------------------------------------------
        //  开始解析、解译读取经调制后的 IQ 数据（以 16位整型数存贮）
        // 语  法： public int	GetDecipherIQData(short[] Idata, short[] Qdata);				// Method
        // 参  数：1）Idata（short[]）：输出IQ 数据中的I数组；
        //			2）Qdata（short[]）：输出IQ 数据中的Q数组；
        // 功能描述： 读调制后的 IQ数据（以int16存贮）
        // 返回值：返回写入的采样点数。负数表示出错。
        // --------------------------------------------------------------------------------------
        public int	GetDecipherIQData(short[] Idata, short[] Qdata)
        {
            // The lock is held for the whole call, so this read is serialized with every other
            // call guarded by the same mutex, on any instance.
            using (new MutexLock(LicenseManager.SyncMutex))
            {
                AssemblyTracker.EnsureLoaded();
                // 输入参数
                if( Idata == null || Idata.Length <= 0 )
                    return -1;
                if( Qdata == null || Qdata.Length <= 0 )
                    return -1;
                // The order of the checks fixes the code returned: bad arrays give -1 before
                // licensing or bridge problems (-2), which come before the not-analysed case (-3).
                if( !SourceWfmExplorer.IsAcclInitialized() )
                    return -2;
                // 源波形操作句柄
                ICodecBridge	wfmObj = m_ifObj;
                if( wfmObj == null )
                    return -2;
                if( !m_isAnalysed )
                    return -3;

                int wrcLen = Math.Min(Idata.Length, Qdata.Length);
                int retVal = wfmObj.ReadIQ(Idata, Qdata, wrcLen);
                return retVal;
            }
        }	//-----

        // ---------------------------------------------------------------------
        //  开始解析、解译读取经调制后的 IQ 数据（以 64bits 浮点数存贮）
        // 语  法： public int GetDecipherIQData(double[] Idata, double[] Qdata);				// Method
        // 参  数：1）Idata（double[]）：输出IQ 数据中的I数组；
        //			2）Qdata（double[]）：输出IQ 数据中的Q数组；
        // 功能描述： —— 读调制后的 IQ数据（以 double 存贮）
        // 返回值：返回写入的采样点数。负数表示出错。
        // ---------------------------------------------------------------------
        public int GetDecipherIQData(double[] Idata, double[] Qdata)
        {
            // Same checks and error codes as the short overload; only the element type handed to
            // ReadIQ differs.
            using (new MutexLock(LicenseManager.SyncMutex))
            {
                AssemblyTracker.EnsureLoaded();
                if( Idata == null || Idata.Length <= 0 )
                    return -1;
                if( Qdata == null || Qdata.Length <= 0 )
                    return -1;
                if( !SourceWfmExplorer.IsAcclInitialized() )
                    return -2;
                ICodecBridge	wfmObj = m_ifObj;
                if( wfmObj == null )
                    return -2;
                if( !m_isAnalysed )
                    return -3;

                int wrcLen = Math.Min(Idata.Length, Qdata.Length);
                int retVal = wfmObj.ReadIQ(Idata, Qdata, wrcLen);
                return retVal;
            }
        }	//-----
        // --------------------------------------------------------------------------
        //  开始解析、解译读取经调制后的 IQ 数据（该 IQ 数据，无需表示符）：数据按 IQ 格式。
        // 语  法： public int	GetDecipherIQData(byte[] data);						// Method
        // 参  数：data（byte[]）：收出数据缓冲区；
        // 功能描述：开始解析、解译读取经调制后的 IQ 数据（该 IQ 数据，无需表示符）
        // 返回值： 返回>=0表示出数的采样点数；返回<0表示出错。自定义的出错值：
        //					-1：输入参数不合法；	-2：未初化或句柄非法；	-3：未分析
        // --------------------------------------------------------------------------
        public int	GetDecipherIQData(byte[] data)
        {
            using (new MutexLock(LicenseManager.SyncMutex))
            {
                AssemblyTracker.EnsureLoaded();
                if( data == null || data.Length <= 0 )
                    return -1;
                if( !SourceWfmExplorer.IsAcclInitialized() )
                    return -2;
                ICodecBridge	wfmObj = m_ifObj;
                if( wfmObj == null )
                    return -2;
                if( !m_isAnalysed )
                    return -3;

                // GetSampleCount returns a long. A negative count, or one large enough that
                // multiplying by four overflows, makes the product negative and returns -4 before
                // any read.
                if( wfmObj.GetSampleCount() * 4 < 0 )
                    return -4;
                // The whole buffer length is passed on, so the bridge decides how many samples
                // fit, and its result is returned as given.
                int     retVal = m_ifObj.ReadIQ(data, data.Length);
                return retVal;
            }
        }	//-----
        // ---------------------------------------------------------------
        //  开始解析、解译读取Marker数据：每个数据占 1 个字节。
        // 语  法： public int GetDecipherMarker(byte[] data);						// Method
        // 参  数：1）data（byte[]）：读出数据的缓冲区；
        // 功能描述：开始解析、读取和解释Marker数据：每个数占一个字节
        // 返回值： 返回写入的采样点数。负数表示出错。
        // ---------------------------------------------------------------
        public int GetDecipherMarker(byte[] mkr)
        {
            using (new MutexLock(LicenseManager.SyncMutex))
            {
                AssemblyTracker.EnsureLoaded();
                if( mkr == null || mkr.Length <= 0 )
                    return -1;
                if( !SourceWfmExplorer.IsAcclInitialized() )
                    return -2;
                ICodecBridge	wfmObj = m_ifObj;
                if( wfmObj == null )
                    return -2;
                if( !m_isAnalysed )
                    return -3;
                wfmObj.GetSampleCount();

                int wrcLen = mkr.Length;
                if( wrcLen < 0 )      
                    return -4;

                int     retVal;

                // The full marker buffer length goes to the bridge, and its count or negative code
                // is passed back unchanged.
                retVal = m_ifObj.ReadMarkers(mkr, wrcLen);

                return retVal;
            }
        }	//-----

        // -----------------------------------------------------------------------------
        //  创建并按 rawHdrs 中的信息，制作一个新波形头。
        // 语  法： int InitWaveformHeader(byte[][] rawHdrs);										// Method
        // 参  数：1）rawHdrs（byte[][]）：用户开辟的嵌套数组；
        // 返回值整数：成功时，返回零；错误时，返回负值。
        // -----------------------------------------------------------------------------
        public int	InitWaveformHeader(byte[][] rawHdrs)
        {
            using (new MutexLock(LicenseManager.SyncMutex))
            {
                AssemblyTracker.EnsureLoaded();
                if( !SourceWfmExplorer.IsAcclInitialized() )
                    return -2;
                if( m_ifObj == null )
                    return -2;            
                // 删除旧的文件
                try
                {
                    // The target file is deleted before a new header is built. File.Delete does
                    // not throw when the file is absent, so a new path still succeeds, while a
                    // locked or protected file makes the method return -1.
                    System.IO.File.Delete(m_WfmPath);
                }
                catch( Exception exc )
                {
                    System.Console.Write("Exception: ");
                    System.Console.WriteLine(exc.ToString());
                    return -1;	// 删除旧波形文件失败
                }            

                // 更改文件状态
                if( m_curWfmStatus != ProcessingState.Idle && m_curWfmStatus != ProcessingState.Completed ) 
                {
                    // Any state other than Idle or Completed means a write may be pending, so the
                    // bridge is flushed before the state is reset.
                    m_ifObj.Flush();
                }
                m_curWfmStatus = ProcessingState.Idle;
                int retVal = m_ifObj.InitHeader(rawHdrs);
                // Bridge codes below -1 are shifted down by one, so -2 becomes -3 and -5 becomes
                // -6; 0 and -1 pass through unchanged.
                if( retVal < -1 )
                    retVal += -1;
                if( retVal != 0 )
                {
                    // Any nonzero result, positive ones included, leaves the object Failed. That
                    // blocks StartWaveform, SetWaveformInfo and appends until another header init
                    // succeeds.
                    m_curWfmStatus = ProcessingState.Failed;
                    return retVal;
                }
                // 新的制作波形头成功
                m_curWfmStatus = ProcessingState.HeaderReady;

                return retVal;
            }
        }   //-----
        public int	StartWaveform(bool hasMkr, long samplePointCount)
        {
            using (new MutexLock(LicenseManager.SyncMutex))
            {
                AssemblyTracker.EnsureLoaded();
                // 采样点数必须要大于零
                if( samplePointCount <= 0 )
                    return -1;
                if( !SourceWfmExplorer.IsAcclInitialized() )
                    return -2;
                ICodecBridge	wfmObj = m_ifObj;
                if( wfmObj == null )
                    return -2;
                // Allowed only straight after a successful InitWaveformHeader; once streaming has
                // started, another call returns -3.
                if( m_curWfmStatus != ProcessingState.HeaderReady )  
                    return -3;

                // 重点打开句柄（原来是"分析"的，要变成"附加"状态）
                if( wfmObj.OpenStream(m_WfmPath, true, samplePointCount) != 0 )
                {
                    // Any nonzero open result is reported as -4 and leaves the object Failed.
                    m_curWfmStatus = ProcessingState.Failed;
                    return -4;
                }

                // 状态变更为"附加"中
                m_curWfmStatus = ProcessingState.Streaming;
                return 0;
                }
        }   //-----
        public int		SetWaveformInfo(string infoProperty, string infoValue)
        {
            using (new MutexLock(LicenseManager.SyncMutex))
            {
                AssemblyTracker.EnsureLoaded();
                // 检查句杯的有效性
                if( !SourceWfmExplorer.IsAcclInitialized() )
                    return -2;
                ICodecBridge	wfmObj = m_ifObj;
                if( wfmObj == null )
                    return -2;            
                // 只能在已经“初始化头”(HeaderReady)完毕后，重写信息
                if( m_curWfmStatus != ProcessingState.HeaderReady )  
                    return -3;        

                // Bridge codes below -1 are shifted down by two, so -2 becomes -4 and -3 becomes
                // -5; 0, -1 and positive values pass unchanged. The processing state is not
                // changed either way.
                int retVal = wfmObj.SetInfo(infoProperty, infoValue);
                if( retVal < -1 )
                    retVal += -2;

                return retVal;
            }
        }	//-----
        public int   AppendWaveformData(double[] Idata, double[] Qdata, byte[] mkr, bool finish)
        {
            using (new MutexLock(LicenseManager.SyncMutex))
            {
                AssemblyTracker.EnsureLoaded();
                // 输入的参数
                if( Qdata == null || Idata == null )
                    return -1;
                // Only emptiness is checked here; the two arrays are passed on even if their
                // lengths differ.
                if( Idata.Length == 0 || Qdata.Length == 0 )
                    return -1;

                // 句柄各变量的检查
                if( !SourceWfmExplorer.IsAcclInitialized() )
                    return -2;
                ICodecBridge	wfmObj = m_ifObj;
                if( wfmObj == null )
                    return -2;            
                // Completed and Failed are rejected with -3, so a finished or broken file needs a
                // new InitWaveformHeader before more data can be added.
                if( m_curWfmStatus != ProcessingState.HeaderReady &&
                    m_curWfmStatus != ProcessingState.Streaming)  
                    return -3;

                // The first append after the header opens the stream itself with a length of 0,
                // which makes StartWaveform optional. Once Streaming, later appends reuse the
                // stream that is already open.
                if( m_curWfmStatus == ProcessingState.HeaderReady )
                {
                    // Markers are enabled in the stream only when a marker array is supplied on
                    // this first append.
                    byte    marker = ( mkr == null ? (byte)0 : (byte)1); // 为附加 Marker 选项。
                    // 重点打开句柄（原来是"分析"的，要变成"附加"状态）
                    if( wfmObj.OpenStream(m_WfmPath, marker != 0, 0) != 0 )
                    {
                        m_curWfmStatus = ProcessingState.Failed;
                        return -4;
                    }
                }
            
                int retVal;
                retVal = m_ifObj.AppendData(Idata, Qdata, mkr, finish);
                if( retVal == 0 )
                {
                    // 若在最后，则标记为结束
                    if( finish )
                        m_curWfmStatus = ProcessingState.Completed;
                    else
                        m_curWfmStatus = ProcessingState.Streaming;
                }
                else
                {
                    // Any nonzero bridge result is collapsed to -5 and moves the object to Failed,
                    // so the bridge's own code does not reach the caller.
                    retVal = -5;

                    // 状态变更为出错
                    m_curWfmStatus = ProcessingState.Failed;
                }

                return retVal;
            }
        }   //-----
        public int	AppendWaveformData(byte[] data, byte[] mkr, bool finish)
        {
            using (new MutexLock(LicenseManager.SyncMutex))
            {
                AssemblyTracker.EnsureLoaded();
                // 输入的参数，并检查是否合法
                if( data == null )
                    return -1;
                int length = data.Length;
                // Lengths that are not a multiple of four are rejected: 8 bytes pass, while 6
                // bytes return -1.
                if( length <= 0 || length % 4 != 0 ) 
                    return -1; 

                if( !SourceWfmExplorer.IsAcclInitialized() )
                    return -2;
                ICodecBridge	wfmObj = m_ifObj;
                if( wfmObj == null )
                    return -2;            
                if( m_curWfmStatus != ProcessingState.HeaderReady &&
                    m_curWfmStatus != ProcessingState.Streaming)  
                    return -3;

                // Unlike the double overload, the stream is opened here with markers enabled
                // whether or not mkr is null.
                if( m_curWfmStatus == ProcessingState.HeaderReady )
                {
                    // 重点打开句柄（原来是"分析"的，要变成"附加"状态）
                    if( wfmObj.OpenStream(m_WfmPath, true, 0) != 0 )
                    {
                        m_curWfmStatus = ProcessingState.Failed;
                        return -4;
                    }
                }
            
                int retVal;
                retVal = m_ifObj.AppendData(data, mkr, finish);
                if( retVal == 0 )
                {
                    // 若在最后，则标记为结束
                    if( finish )
                        m_curWfmStatus = ProcessingState.Completed;
                    else
                        m_curWfmStatus = ProcessingState.Streaming;
                }
                else
                {
                    // As in the double overload, a failure becomes -5 with state Failed, and a
                    // success with finish set leaves the file Completed.
                    retVal = -5;

                    // 状态变更为出错
                    m_curWfmStatus = ProcessingState.Failed;
                }
                return retVal;
            }

        }
        #region Wavform Pack methods
        /// <summary>
        /// Pack operations forward straight to SourceWfmExplorer without taking the license lock or
        /// using any field of this object, so they still work after Close.
        /// </summary>
        static public bool InitializeWaveformPackLicensing()
        {
            return SourceWfmExplorer.InitializeWaveformPackLicensing();
        }

        public int GetWaveformPackSummary(ref string outSummary)
        {
            return SourceWfmExplorer.GetWaveformPackSummary(ref outSummary);
        }

        /// <summary>
        /// Results come back through the ref strings; the int returned is whatever
        /// SourceWfmExplorer reports.
        /// </summary>
        public int ReadWaveformPackSlot(int index, ref string outStatus, ref string outTime, ref string outFilename, ref string outId)
        {
            return SourceWfmExplorer.ReadWaveformPackSlot(index, ref outStatus, ref outTime, ref outFilename, ref outId);
        }

        public int UpdateWaveformPackSlot(int index, string filename)
        {
            return SourceWfmExplorer.UpdateWaveformPackSlot(index, filename);
        }

        public int LockWaveformPackSlot(int index)
        {
            return SourceWfmExplorer.LockWaveformPackSlot(index);
        }

        public int RestoreWaveformPackSlot(int index, string directoryName)
        {
            return SourceWfmExplorer.RestoreWaveformPackSlot(index, directoryName);
        }

        public int UpdateAllWaveformPackTrialTimes()
        {
            return SourceWfmExplorer.UpdateAllWaveformPackTrialTimes();
        }
        #endregion Waveform Pack methods

        #region Internal calls
        // 获取“可控源波形文件”的分析结果：波形文件格式，头文件长，IQ 数据长，Marker 长，
        // 以及波形头中的描述信息等。
        private int ___analyseWfmFile(WaveformFileInfo ifObj, WfmHeaderDescription hdrObj /*optional*/, ref byte[] hdrRaw /*optional*/)
        {
            using (new MutexLock(LicenseManager.SyncMutex))
            {
                // Unlike the public methods, every failure before the open returns -1.
                if( !SourceWfmExplorer.IsAcclInitialized() )
                    return -1;
                ICodecBridge	wfmObj = m_ifObj;
                if( wfmObj == null )
                    return -1;    
                if( ifObj == null )
                    return -1;  // 信息对象非法
                AssemblyTracker.EnsureLoaded();

                // Fields are reset to invalid markers first, so a failed open leaves FormatValid
                // false and every length at -1.
                ifObj.FormatValid = false;
                ifObj.HeaderLength = -1;
                ifObj.IqDataLength = -1;
                ifObj.MarkerLength = -1;
                int sts = m_ifObj.OpenWaveform(m_WfmPath, String.Empty);
                if( sts == 0 )
                {   // 是合法操作句柄对象 
                    int headLen = m_ifObj.GetHeaderLength();
                    // A header length of zero or less skips the raw read and leaves hdrRaw exactly
                    // as the caller passed it.
                    if(headLen > 0)
                    {
                        // 预准备头数据
                        byte[]	hdr = hdrRaw;
                    
                        // The caller's buffer is reused when it is at least headLen long, and any
                        // bytes past headLen keep their old values. Otherwise a new array of
                        // exactly headLen replaces it through the ref parameter.
                        if( hdr == null || hdr.Length < headLen )
                            hdrRaw = new byte[headLen];

                        m_ifObj.ReadRawHeader(hdrRaw, headLen);
                    }
                    // 先共有的
                    ifObj.FormatValid = true;
                    ifObj.HeaderLength = m_ifObj.GetHeaderLength();
                    long	dataLen = m_ifObj.GetSampleCount();
                    ifObj.IqDataLength = dataLen;
                    // Marker length is reported as the sample count, one marker entry per sample.
                    ifObj.MarkerLength = dataLen;
                    // 波形头中的描述...
                    if( hdrObj != null )
                    {
                        // Header description fields are filled only when the optional description
                        // object was supplied.
                        hdrObj.SupportsTcaLicensing = m_ifObj.GetSupportsTcaLicensing();
                        hdrObj.SampleRate = m_ifObj.GetSampleRate();
                        hdrObj.Event1Routing = m_ifObj.GetEvent1Routing();
                        hdrObj.Event2Routing = m_ifObj.GetEvent2Routing();
                        hdrObj.Event3Routing = m_ifObj.GetEvent3Routing();
                        hdrObj.Event4Routing = m_ifObj.GetEvent4Routing();
                        hdrObj.AlcHoldRouting = m_ifObj.GetAlcHoldRouting();
                        hdrObj.AltPowerRouting = m_ifObj.GetAltPowerRouting();
                        hdrObj.PulseRouting = m_ifObj.GetPulseRouting();
                        hdrObj.PeakPower = m_ifObj.GetPeakPower();
                        hdrObj.RMS = m_ifObj.GetRms();
                        hdrObj.RuntimeScaling = m_ifObj.GetRuntimeScaling();
                        hdrObj.MarkerPolarity = m_ifObj.GetMarkerPolarity();
                        hdrObj.FrequencyOffset = m_ifObj.GetFrequencyOffset();
                        hdrObj.RealtimeNoiseOnOff = m_ifObj.GetRealtimeNoiseOnOff();
                        hdrObj.NoiseCnRatioindB = m_ifObj.GetNoiseCnRatioInDb();
                        hdrObj.CarrierBandwidth = m_ifObj.GetCarrierBandwidth();
                        hdrObj.NoiseBandwidth = m_ifObj.GetNoiseBandwidth();
                        hdrObj.RealtimeNoiseCarrierRmsOverride = m_ifObj.GetRealtimeNoiseCarrierRmsOverride();
                        hdrObj.OptimizedforPlatform = m_ifObj.GetOptimizedForPlatform();
                        hdrObj.DacOverflowProtectionState = m_ifObj.GetDacOverflowProtectionState();
                        hdrObj.CarrierBitRate = m_ifObj.GetCarrierBitRate();
                        hdrObj.NoiseCnRatioFormat = m_ifObj.GetNoiseCnRatioFormat();
                    }

                    m_isAnalysed = true;
                }

                // Negative status codes are grouped by tens. retVal = -sts, then integer division
                // computes (retVal + 10) / 10, so -1 to -9 map to -1, -10 to -19 map to -2, and
                // -25 maps to -3. Zero and positive statuses come back unchanged.
                int retVal = -sts;
                if( retVal > 0 )
                    retVal = (retVal + 10) / 10;

                return -retVal;
            }
        }	//-----

        //  创建源波形文档接口对象：依授权方式，创建相应环境的接口。
        private static ICodecBridge getWfmFileObject()
        {
            using (new MutexLock(LicenseManager.SyncMutex))
            {
                // Returns null rather than throwing when licensing is not set up, and the
                // constructor stores that null as the bridge.
                if( !SourceWfmExplorer.IsAcclInitialized() )
                    return null;

                // Node-locked-only licensing gets a NodeLockDecoder and node-locked floating
                // licensing gets a NativeDecoder, each built with the stored connectivity value;
                // any other license type yields null.
                ICodecBridge	ifObj = null;

                // 依授权方式来选择相应的实例对象使用的授权类
                if( SourceWfmExplorer.GetAcclLicenseType() == AcclLicenseType.NodeLockOnlyLicense )
                    ifObj = new NodeLockDecoder(SourceWfmExplorer.GetConnectivity());
                else if( SourceWfmExplorer.GetAcclLicenseType() == AcclLicenseType.NodeLockFloatingLicense )
                    ifObj = new NativeDecoder(SourceWfmExplorer.GetConnectivity());
                else
                    ifObj = null;

                return ifObj;

            }
        }	//-----

        //  释放对象所占的资源
        private void ___freeManagedResources()
        {
            using (new MutexLock(LicenseManager.SyncMutex))
            {
                AssemblyTracker.EnsureLoaded();
                if( m_ifObj != null )
                {
                    // Flush runs before Reset, and the field is nulled afterwards so a repeated
                    // Close or Dispose skips the bridge entirely.
                    m_ifObj.Flush();
                    m_ifObj.Reset();
                }
                m_ifObj = null;
            }
        }	//-----

        #endregion Internal calls
    }
    // namespace SourceWaveformServices
}
