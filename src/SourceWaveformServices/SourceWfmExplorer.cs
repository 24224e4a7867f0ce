/*
 * Exposes a static, mutex-guarded API over one shared codec object for reading protected waveform
 * and binary files and for writing new waveform files. It also passes calls through to a
 * waveform-pack license store. Initialize must run first: it records the license type, initializes
 * LicenseManager and creates the codec, and Finish tears all of that down. Reading starts with
 * Analyse, Analyse2 or AnalyseBinary, which open a file and set an analysed flag; the GetDecipher
 * methods then pull data until CloseOnDecipherFile clears the flags. Writing goes
 * InitWaveformHeader, optional SetWaveformInfo, StartWaveform or a first AppendWaveformData, then
 * AppendWaveformData calls until one passes finish, with m_state tracking the stage.
 */
using System;
using System.Runtime.CompilerServices;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

namespace SourceWaveformServices
{
	/// <summary>
	/// All state is static, so every caller in the process shares one codec, one open file and one
	/// write session. Methods report errors as negative ints: -1 for bad arguments, -2 for not
	/// initialized or no codec, -3 for a call made in the wrong stage.
	/// </summary>
	public class SourceWfmExplorer : IDisposable
	{
		/// <summary>
		/// Set from the LicenseManager.Initialize result. Nearly every public method returns -1 or
		/// -2 while this is false.
		/// </summary>
		private static bool m_initialized = false;
		/// <summary>
		/// True only after a successful Analyse or Analyse2. It gates the GetDecipherIQData and
		/// GetDecipherMarker reads.
		/// </summary>
		private static bool m_waveformAnalysed = false;
		/// <summary>
		/// Passed to OpenWaveform and used to XOR IQ output. When it is empty or starts with a
		/// space, the read methods run AssemblyTracker.VerifyAssemblies first.
		/// </summary>
		private static string m_hardwareKey = string.Empty;
		/// <summary>
		/// True only after a successful AnalyseBinary. It gates GetDecipherBinaryData.
		/// </summary>
		private static bool m_binaryAnalysed = false;
		/// <summary>
		/// Created by EnsureCodec from the license type, disposed and nulled by FinishCore, and
		/// reset by CloseCore.
		/// </summary>
		private static ICodecBridge m_codec = null;
		/// <summary>
		/// Write-session stage. InitWaveformHeader moves it to HeaderReady, a stream open moves it
		/// to Streaming, and an append with finish moves it to Completed. Any codec error sets
		/// Failed.
		/// </summary>
		private static ProcessingState m_state = ProcessingState.Idle;
		private static int m_connectivity = 0;
		/// <summary>
		/// Output path captured by InitWaveformHeader and later handed to OpenStream. It is cleared
		/// to "" on initialize and finish.
		/// </summary>
		private static string m_currentGeneratingWfmName;
		private static AcclLicenseType m_licenseType;

		[return: MarshalAs(UnmanagedType.U1)]
		public static bool Initialize(AcclLicenseType acclTp, int connectivity,
				[MarshalAs(UnmanagedType.U1)]
  bool initAgilentLicenseProvider,
				[MarshalAs(UnmanagedType.U1)]
  bool use_IsServerRemotely_AsFloatingLicenseFlag)
		{
			// All Initialize overloads funnel here. The shorter ones default initLicenseProvider
			// to true and the remote flag to false.
			return InitializeCore(acclTp, connectivity, initAgilentLicenseProvider, use_IsServerRemotely_AsFloatingLicenseFlag);
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public static bool Initialize(AcclLicenseType acclTp, int connectivity,
				[MarshalAs(UnmanagedType.U1)]
  bool initAgilentLicenseProvider)
		{
			return InitializeCore(acclTp, connectivity, initAgilentLicenseProvider, false);
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public static bool Initialize(AcclLicenseType acclTp, int connectivity)
		{
			return InitializeCore(acclTp, connectivity, true, false);
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public static bool Finish([MarshalAs(UnmanagedType.U1)] bool finishAgilentLicenseProvider)
		{
			// Does not check m_initialized, so it can be called repeatedly to reset state.
			return FinishCore(finishAgilentLicenseProvider);
		}

		public static int AnalyseBinary(string binaryFile, BinaryFileInfo binaryInfo)
		{
			int result;
			// Held for the whole call so no other thread can swap or reset m_codec between the
			// open and the length reads.
			using (new MutexLock(LicenseManager.SyncMutex)) {
			if (m_initialized) {
				if (m_codec != null) {
					if (binaryInfo != null) {
						// Results of any earlier binary analysis are cleared before opening. A
						// failed open therefore leaves the reads blocked with -3.
						m_hardwareKey = string.Empty;
						m_binaryAnalysed = false;
						binaryInfo.FormatValid = false;
						// -1 marks the length as unknown until the open succeeds.
						binaryInfo.DataLength = -1L;
						int status = m_codec.OpenBinary(binaryFile);
						// A -11 from OpenBinary triggers up to three more attempts, each preceded
						// by EnsureCodec, and the loop stops at the first status that is not -11.
						if (status == -11) {
							for (int i = 0; i < 3; i++) {
								EnsureCodec();
								status = m_codec.OpenBinary(binaryFile);
								if (status != -11) {
									break;
								}
							}
						}
						if (status == 0) {
							binaryInfo.FormatValid = true;
							// Sample count times four, minus the value from GetSampleRate. For
							// example, 1000 samples and a rate value of 100 give 4000 - 100 =
							// 3900.
							long length = m_codec.GetSampleCount() * 4;
							binaryInfo.DataLength = length - (long)m_codec.GetSampleRate();
							m_binaryAnalysed = true;
						}
						// Negative codec statuses are compressed into tens: -status becomes
						// (-status + 10) / 10 and is negated back. For example, -11 becomes 21/10
						// = 2, giving -2; -5 becomes -1; -25 becomes -3. Zero passes through as 0,
						// and a positive status s comes back as s.
						status = -status;
						if (status > 0) {
							status = (status + 10) / 10;
						}
						result = -status;
					} else {
						result = -1;
					}
				} else {
					result = -1;
				}
			} else {
				result = -1;
			}
			}
			return result;
		}

		public static int GetDecipherBinaryData(byte[] data)
		{
			int result;
			using (new MutexLock(LicenseManager.SyncMutex)) {
			if (data != null) {
				if (data.Length > 0) {
					if (m_initialized) {
						if (m_codec != null) {
							if (m_binaryAnalysed) {
								// -4 is returned when GetSampleCount times four is negative.
								// Otherwise the result is whatever ReadIQ returns for the full
								// buffer.
								int read = -4;
								if (m_codec.GetSampleCount() * 4 >= 0L) {
									read = m_codec.ReadIQ(data, data.Length);
								}
								result = read;
							} else {
								result = -3;
							}
						} else {
							result = -2;
						}
					} else {
						result = -2;
					}
				} else {
					result = -1;
				}
			} else {
				result = -1;
			}
			}
			return result;
		}

		public static int Analyse(string wfmFile, WaveformFileInfo wfmInfo, WfmHeaderDescription hdrDscrpt, ref byte[] hdrRaw)
		{
			using (new MutexLock(LicenseManager.SyncMutex)) {
			// The key is cleared, so this read path does not XOR output and runs VerifyAssemblies
			// on each GetDecipher call.
			m_hardwareKey = string.Empty;
			// AnalyseCore takes the same mutex again while it is held here, so the lock must let
			// its owning thread re-enter.
			return AnalyseCore(wfmFile, wfmInfo, hdrDscrpt, ref hdrRaw);
			}
		}

		public static int Analyse2(string wfmFile, WaveformFileInfo wfmInfo, WfmHeaderDescription hdrDscrpt, ref byte[] hdrRaw, string hardwareSerialNumber)
		{
			using (new MutexLock(LicenseManager.SyncMutex)) {
			// The serial number becomes the key passed to OpenWaveform and XORed into later IQ
			// reads. It stays set until CloseOnDecipherFile or the next Analyse call.
			m_hardwareKey = hardwareSerialNumber;
			return AnalyseCore(wfmFile, wfmInfo, hdrDscrpt, ref hdrRaw);
			}
		}

		public static int GetDecipherIQData(short[] Idata, short[] Qdata)
		{
			int result;
			using (new MutexLock(LicenseManager.SyncMutex)) {
				if (string.IsNullOrEmpty(m_hardwareKey) || m_hardwareKey[0] == ' ')
				{
					AssemblyTracker.VerifyAssemblies();
				}
				if (Idata != null) {
					if (Idata.Length > 0) {
						if (Qdata != null) {
							if (Qdata.Length > 0) {
								if (m_initialized) {
									if (m_codec != null) {
										if (m_waveformAnalysed) {
											int count = Math.Min(Idata.Length, Qdata.Length);
											int read = m_codec.ReadIQ(Idata, Qdata, count);
											// The XOR runs over the whole arrays, not just the
											// count read, whenever a hardware key is set.
											if (!string.IsNullOrEmpty(m_hardwareKey)) {
												Utility.XorArray(Idata, m_hardwareKey);
												Utility.XorArray(Qdata, m_hardwareKey);
											}
											result = read;
										} else {
											result = -3;
										}
									} else {
										result = -2;
									}
								} else {
									result = -2;
								}
							} else {
								result = -1;
							}
						} else {
							result = -1;
						}
					} else {
						result = -1;
					}
				} else {
					result = -1;
				}
			}
			return result;
		}

		public static int GetDecipherIQData(double[] Idata, double[] Qdata)
		{
			int result;
			using (new MutexLock(LicenseManager.SyncMutex)) {
				if (string.IsNullOrEmpty(m_hardwareKey) || m_hardwareKey[0] == ' ')
				{
					AssemblyTracker.VerifyAssemblies();
				}
				if (Idata != null) {
					if (Idata.Length > 0) {
						if (Qdata != null) {
							if (Qdata.Length > 0) {
								if (m_initialized) {
									if (m_codec != null) {
										if (m_waveformAnalysed) {
											// Same flow as the short overload: pair count limited
											// by the shorter array, then the XOR with the hardware
											// key if one is set.
											int count = Math.Min(Idata.Length, Qdata.Length);
											int read = m_codec.ReadIQ(Idata, Qdata, count);
											if (!string.IsNullOrEmpty(m_hardwareKey)) {
												Utility.XorArray(Idata, m_hardwareKey);
												Utility.XorArray(Qdata, m_hardwareKey);
											}
											result = read;
										} else {
											result = -3;
										}
									} else {
										result = -2;
									}
								} else {
									result = -2;
								}
							} else {
								result = -1;
							}
						} else {
							result = -1;
						}
					} else {
						result = -1;
					}
				} else {
					result = -1;
				}
			}
			return result;
		}

		public static int GetDecipherIQData(byte[] data)
		{
			int result;
			using (new MutexLock(LicenseManager.SyncMutex)) {
				if (string.IsNullOrEmpty(m_hardwareKey) || m_hardwareKey[0] == ' ')
				{
					AssemblyTracker.VerifyAssemblies();
				}
				if (data != null) {
					if (data.Length > 0) {
						if (m_initialized) {
							if (m_codec != null) {
								if (m_waveformAnalysed) {
									int read = -4;
									// As in GetDecipherBinaryData, a negative sample count times
									// four yields -4. The XOR is applied only after a read is
									// attempted.
									if (m_codec.GetSampleCount() * 4 >= 0L) {
										read = m_codec.ReadIQ(data, data.Length);
										if (!string.IsNullOrEmpty(m_hardwareKey)) {
											Utility.XorArray(data, m_hardwareKey);
										}
									}
									result = read;
								} else {
									result = -3;
								}
							} else {
								result = -2;
							}
						} else {
							result = -2;
						}
					} else {
						result = -1;
					}
				} else {
					result = -1;
				}
			}
			return result;
		}

		public static int GetDecipherMarker(byte[] mkr)
		{
			int result;
			using (new MutexLock(LicenseManager.SyncMutex)) {
				if (string.IsNullOrEmpty(m_hardwareKey) || m_hardwareKey[0] == ' ')
				{
					AssemblyTracker.VerifyAssemblies();
				}
				if (mkr != null) {
					if (mkr.Length > 0) {
						if (m_initialized) {
							if (m_codec != null) {
								if (m_waveformAnalysed) {
									int read = -4;
									m_codec.GetSampleCount();
									int length = mkr.Length;
									if (length >= 0) {
										// Markers are read into the whole buffer. No hardware-key
										// XOR is applied to marker bytes.
										read = m_codec.ReadMarkers(mkr, length);
									}
									result = read;
								} else {
									result = -3;
								}
							} else {
								result = -2;
							}
						} else {
							result = -2;
						}
					} else {
						result = -1;
					}
				} else {
					result = -1;
				}
			}
			return result;
		}

		public static int InitWaveformHeader(string outWfmFile, byte[][] rawHdrs)
		{
			int result;
			using (new MutexLock(LicenseManager.SyncMutex)) {
				AssemblyTracker.VerifyAssemblies();
				if (m_initialized) {
					if (m_codec != null) {
						// The output path is recorded before the delete, so it is kept even if
						// this call then fails.
						m_currentGeneratingWfmName = outWfmFile;
						try {
							// Any existing file at the path is removed first. If that throws, the
							// exception is printed and -1 returned without touching the session
							// state.
							File.Delete(outWfmFile);
						} catch (Exception ex) {
							Console.Write("Exception: ");
							Console.WriteLine(ex.ToString());
							return -1;
						}
						// A session left in HeaderReady, Streaming or Failed is flushed before a
						// new header starts, so its pending codec state is not carried into the
						// new file.
						if (m_state != ProcessingState.Idle && m_state != ProcessingState.Completed) {
							m_codec.Flush();
						}
						m_state = ProcessingState.Idle;
						int status = m_codec.InitHeader(rawHdrs);
						// Codec errors below -1 are shifted down by one. For example, -3 becomes
						// -4 and -1 stays -1.
						if (status < -1) {
							status += -1;
						}
						if (status != 0) {
							// Failed blocks SetWaveformInfo, StartWaveform and AppendWaveformData
							// until another InitWaveformHeader succeeds.
							m_state = ProcessingState.Failed;
						} else {
							m_state = ProcessingState.HeaderReady;
						}
						result = status;
					} else {
						result = -2;
					}
				} else {
					result = -2;
				}
			}
			return result;
		}

		public static int SetWaveformInfo(string infoProperty, string infoValue)
		{
			int result;
			using (new MutexLock(LicenseManager.SyncMutex)) {
				AssemblyTracker.VerifyAssemblies();
				if (m_initialized) {
					if (m_codec != null) {
						// Info can only be set between a successful header init and the stream
						// open; any other stage returns -3.
						if (m_state == ProcessingState.HeaderReady) {
							int status = m_codec.SetInfo(infoProperty, infoValue);
							// Codec errors below -1 are shifted down by two. For example, -2
							// becomes -4.
							if (status < -1) {
								status += -2;
							}
							result = status;
						} else {
							result = -3;
						}
					} else {
						result = -2;
					}
				} else {
					result = -2;
				}
			}
			return result;
		}

		public static int StartWaveform([MarshalAs(UnmanagedType.U1)] bool hasMkr, long samplePointCount)
		{
			int result;
			using (new MutexLock(LicenseManager.SyncMutex)) {
				AssemblyTracker.VerifyAssemblies();
				// A count of zero or less is rejected with -1 before any state check.
				if (samplePointCount > 0L) {
					if (m_initialized) {
						if (m_codec != null) {
							if (m_state == ProcessingState.HeaderReady) {
								int status = m_codec.OpenStream(m_currentGeneratingWfmName, hasMkr, samplePointCount);
								// Any nonzero OpenStream status is reported as -4 and the session
								// is marked Failed.
								if (status != 0) {
									m_state = ProcessingState.Failed;
									result = -4;
								} else {
									m_state = ProcessingState.Streaming;
									result = status;
								}
							} else {
								result = -3;
							}
						} else {
							result = -2;
						}
					} else {
						result = -2;
					}
				} else {
					result = -1;
				}
			}
			return result;
		}

		public static int AppendWaveformData(double[] Idata, double[] Qdata, byte[] mkr, [MarshalAs(UnmanagedType.U1)] bool finish)
		{
			int result;
			using (new MutexLock(LicenseManager.SyncMutex)) {
				AssemblyTracker.VerifyAssemblies();
				if (Idata != null) {
					if (Idata.Length > 0) {
						if (Qdata != null) {
							if (Qdata.Length > 0) {
								if (m_initialized) {
									if (m_codec != null) {
										// Appends are allowed right after the header as well as
										// mid-stream. From HeaderReady the stream is opened here
										// with marker use taken from whether mkr is non-null and a
										// sample count of -1.
										if (m_state == ProcessingState.HeaderReady || m_state == ProcessingState.Streaming) {
											if (m_state == ProcessingState.HeaderReady) {
												if (m_codec.OpenStream(m_currentGeneratingWfmName, mkr != null, -1L) != 0) {
													m_state = ProcessingState.Failed;
													return -4;
												}
											}
											int status = m_codec.AppendData(Idata, Qdata, mkr, finish);
											// Success with finish set closes the session as
											// Completed, so any further append returns -3. A
											// nonzero status becomes -5 and marks Failed.
											if (status == 0) {
												if (finish) {
													m_state = ProcessingState.Completed;
												} else {
													m_state = ProcessingState.Streaming;
												}
											} else {
												status = -5;
												m_state = ProcessingState.Failed;
											}
											result = status;
										} else {
											result = -3;
										}
									} else {
										result = -2;
									}
								} else {
									result = -2;
								}
							} else {
								result = -1;
							}
						} else {
							result = -1;
						}
					} else {
						result = -1;
					}
				} else {
					result = -1;
				}
			}
			return result;
		}

		public static int AppendWaveformData(byte[] data, byte[] mkr, [MarshalAs(UnmanagedType.U1)] bool finish)
		{
			int result;
			using (new MutexLock(LicenseManager.SyncMutex)) {
				AssemblyTracker.VerifyAssemblies();
				if (data != null) {
					int length = data.Length;
					// The byte buffer must be non-empty and a multiple of four bytes. For example,
					// 10 bytes returns -1 and 12 bytes is accepted.
					if (length > 0 && length % 4 == 0) {
						if (m_initialized) {
							if (m_codec != null) {
								if (m_state == ProcessingState.HeaderReady || m_state == ProcessingState.Streaming) {
									if (m_state == ProcessingState.HeaderReady) {
										if (m_codec.OpenStream(m_currentGeneratingWfmName, mkr != null, -1L) != 0) {
											m_state = ProcessingState.Failed;
											return -4;
										}
									}
									int status = m_codec.AppendData(data, mkr, finish);
									if (status == 0) {
										if (finish) {
											m_state = ProcessingState.Completed;
										} else {
											m_state = ProcessingState.Streaming;
										}
									} else {
										status = -5;
										m_state = ProcessingState.Failed;
									}
									result = status;
								} else {
									result = -3;
								}
							} else {
								result = -2;
							}
						} else {
							result = -2;
						}
					} else {
						result = -1;
					}
				} else {
					result = -1;
				}
			}
			return result;
		}

		public static void CloseOnDecipherFile()
		{
			// Ends a read session only; a write session's m_state is left as it is.
			CloseCore();
		}

		public static AcclLicenseType GetAcclLicenseType()
		{
			return m_licenseType;
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public static bool IsAcclInitialized()
		{
			return m_initialized;
		}

		public static int GetConnectivity()
		{
			return m_connectivity;
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public static bool InitializeWaveformPackLicensing()
		{
			// Returns false when not initialized, when a store instance already exists, or when
			// creation throws.
			bool result = false;
			ICodecBridge clientFactory = null;
			LicenseGuard vaHelpers = null;
			AssemblyTracker.VerifyAssemblies();
			try {
				if (m_initialized && WaveformLicenseStore.GetInstance() == null) {
					// A separate codec is built for the license guard, so the shared m_codec is
					// not handed to the store.
					clientFactory = CreateCodec();
					vaHelpers = new LicenseGuard(clientFactory);
					result = WaveformLicenseStore.Create(vaHelpers) != null;
				}
			} catch (Exception) {
				result = false;
			}

			return result;
		}

		public static int GetWaveformPackSummary(ref string outSummary)
		{
			// Returns 0 with outSummary unchanged when no store instance exists. A
			// NativeLoadException turns into its numeric code.
			int result = 0;
			try {
				WaveformLicenseStore wfmPackLocker = WaveformLicenseStore.GetInstance();
				if (wfmPackLocker != null) {
					outSummary = wfmPackLocker.SlotSummary;
				}
			}
			catch (NativeLoadException ex) {
				result = (int)ex.Code;
			}

			return result;
		}

		public static int ReadWaveformPackSlot(int index, ref string outStatus, ref string outTime, ref string outFilename, ref string outId)
		{
			int result = 0;
			try {
				WaveformLicenseStore wfmPackLocker = WaveformLicenseStore.GetInstance();
				if (wfmPackLocker != null) {
					// Returns 0 on success or when no store exists, -1 when TryGetSlotInfo returns
					// false, and the exception code on a NativeLoadException. The other slot
					// methods below use the same scheme.
					result = wfmPackLocker.TryGetSlotInfo(index, ref outStatus, ref outTime, ref outFilename, ref outId) ? result : -1;
				}
			}
			catch (NativeLoadException ex) {
				result = (int)ex.Code;
			}

			return result;
		}

		public static int UpdateWaveformPackSlot(int index, string filename)
		{
			int result = 0;
			try {
				WaveformLicenseStore wfmPackLocker = WaveformLicenseStore.GetInstance();
				if (wfmPackLocker != null) {
					result = wfmPackLocker.UpdateSlot(index, filename) ? result : -1;
				}
			}
			catch (NativeLoadException ex) {
				result = (int)ex.Code;
			}

			return result;
		}

		public static int LockWaveformPackSlot(int index)
		{
			int result = 0;
			try {
				WaveformLicenseStore wfmPackLocker = WaveformLicenseStore.GetInstance();
				if (wfmPackLocker != null) {
					result = wfmPackLocker.LockSlot(index) ? result : -1;
				}
			} catch (NativeLoadException ex) {
				result = (int)ex.Code;
			}

			return result;
		}

		public static int RestoreWaveformPackSlot(int index, string directoryName)
		{
			int result = 0;
			try {
				WaveformLicenseStore wfmPackLocker = WaveformLicenseStore.GetInstance();
				if (wfmPackLocker != null) {
					result = wfmPackLocker.RestoreSlot(index, directoryName) ? result : -1;
				}
			} catch (NativeLoadException ex) {
				result = (int)ex.Code;
			}

			return result;
		}

		public static int UpdateAllWaveformPackTrialTimes()
		{
			int result = 0;
			try {
				WaveformLicenseStore wfmPackLocker = WaveformLicenseStore.GetInstance();
				if (wfmPackLocker != null) {
					wfmPackLocker.RefreshTrialSlots();
				}
			} catch (NativeLoadException ex) {
				result = (int)ex.Code;
			}

			return result;
		}

		/// <summary>
		/// Only the private constructor exists, so instances cannot be created outside the class
		/// and all use goes through the static members.
		/// </summary>
		private SourceWfmExplorer() { }

		[return: MarshalAs(UnmanagedType.U1)]
		private static bool EnsureCodec()
		{
			bool result;
			using (new MutexLock(LicenseManager.SyncMutex)) {
				// Returns false both when not initialized and when a codec already exists. An
				// existing codec is never replaced here.
				if (!m_initialized || m_codec != null) {
					result = false;
				} else {
					m_codec = CreateCodec();
					result = m_codec != null;
				}
			}
			return result;
		}

		private static ICodecBridge CreateCodec()
		{
			ICodecBridge result;
			using (new MutexLock(LicenseManager.SyncMutex)) {
				ICodecBridge codec = null;
				if (m_initialized) {
					// Only two license types yield a codec: NodeLockOnlyLicense gives
					// NodeLockDecoder and NodeLockFloatingLicense gives NativeDecoder. Any other
					// type leaves the codec null, so later calls return -1 or -2.
					if (m_licenseType == AcclLicenseType.NodeLockOnlyLicense) {
						codec = new NodeLockDecoder(m_connectivity);
					} else {
						if (m_licenseType == AcclLicenseType.NodeLockFloatingLicense) {
							codec = new NativeDecoder(m_connectivity);
						}
					}
				}
				result = codec;
			}
			return result;
		}

		[return: MarshalAs(UnmanagedType.U1)]
		private static bool InitializeCore(AcclLicenseType licenseType, int connectivity, [MarshalAs(UnmanagedType.U1)] bool initLicenseProvider, [MarshalAs(UnmanagedType.U1)] bool iserverRemotely)
		{
			bool result;
			using (new MutexLock(LicenseManager.SyncMutex)) {
				// The handler is removed before being added, so repeated Initialize calls leave
				// exactly one subscription.
				AppDomain.CurrentDomain.AssemblyResolve -= new ResolveEventHandler(SourceWfmExplorer.OnAssemblyResolve);
				AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(SourceWfmExplorer.OnAssemblyResolve);
				if (m_initialized) {
					// A second Initialize without Finish returns false and keeps the existing
					// license type, connectivity and codec.
					result = false;
				} else {
					m_state = ProcessingState.Idle;
					m_waveformAnalysed = false;
					m_binaryAnalysed = false;
					m_currentGeneratingWfmName = "";
					m_licenseType = licenseType;
					m_connectivity = connectivity;
					// The first LicenseManager flag is true only for NodeLockFloatingLicense.
					byte b = (byte)((m_licenseType == AcclLicenseType.NodeLockFloatingLicense) ? 1 : 0);
					m_initialized = LicenseManager.Initialize((int)b != 0, initLicenseProvider, iserverRemotely);
					// If LicenseManager.Initialize failed, m_initialized is false and EnsureCodec
					// returns false, so this method reports failure.
					result = EnsureCodec();
				}
			}
			return result;
		}

		[return: MarshalAs(UnmanagedType.U1)]
		private static bool FinishCore([MarshalAs(UnmanagedType.U1)] bool finishLicenseProvider)
		{
			bool result;
			using (new MutexLock(LicenseManager.SyncMutex)) {
				// The license store is released first, then local state is reset. The codec is
				// disposed only if it implements IDisposable.
				WaveformLicenseStore.ReleaseInstance();
				m_initialized = false;
				m_state = ProcessingState.Idle;
				m_waveformAnalysed = false;
				m_binaryAnalysed = false;
				m_currentGeneratingWfmName = "";
				IDisposable disposable = m_codec as IDisposable;
				if (disposable != null) {
					disposable.Dispose();
				}
				m_codec = null;
				// The method's result comes from LicenseManager.Shutdown alone; the earlier resets
				// happen regardless.
				result = LicenseManager.Shutdown(finishLicenseProvider);
			}
			return result;
		}

		private static int AnalyseCore(string wfmFile, WaveformFileInfo wfmInfo, WfmHeaderDescription hdrDscrpt, ref byte[] hdrRaw)
		{
			int result;
			using (new MutexLock(LicenseManager.SyncMutex)) {
				if (m_initialized) {
					if (m_codec != null) {
						if (wfmInfo != null) {
							if (string.IsNullOrEmpty(m_hardwareKey) || m_hardwareKey[0] == ' ')
							{
								AssemblyTracker.VerifyAssemblies();
							}
							// Outputs are set to invalid, with lengths -1, before opening. A
							// failed open therefore leaves wfmInfo marked invalid and the IQ and
							// marker reads blocked with -3.
							m_waveformAnalysed = false;
							wfmInfo.FormatValid = false;
							wfmInfo.HeaderLength = -1;
							wfmInfo.IqDataLength = -1L;
							wfmInfo.MarkerLength = -1L;
							int status = m_codec.OpenWaveform(wfmFile, m_hardwareKey);
							// Same retry as AnalyseBinary: on -11, up to three more opens, each
							// after EnsureCodec.
							if (status == -11) {
								for (int i = 0; i < 3; i++) {
									EnsureCodec();
									status = m_codec.OpenWaveform(wfmFile, m_hardwareKey);
									if (status != -11) {
										break;
									}
								}
							}
							if (status == 0) {
								int headerLength = m_codec.GetHeaderLength();
								if (headerLength > 0) {
									// The caller's buffer is reused when it is large enough;
									// otherwise it is replaced through the ref parameter. For
									// example, a 100-byte buffer with a 256-byte header gets a new
									// 256-byte array.
									if (hdrRaw == null || hdrRaw.Length < headerLength) {
										hdrRaw = new byte[headerLength];
									}
									m_codec.ReadRawHeader(hdrRaw, headerLength);
								}
								wfmInfo.FormatValid = true;
								wfmInfo.HeaderLength = m_codec.GetHeaderLength();
								long sampleCount = m_codec.GetSampleCount();
								// IQ and marker lengths are both reported as the sample count.
								wfmInfo.IqDataLength = sampleCount;
								wfmInfo.MarkerLength = sampleCount;
								// The header description is optional. When it is null, only
								// wfmInfo and hdrRaw are filled.
								if (hdrDscrpt != null) {
									hdrDscrpt.SupportsTcaLicensing = m_codec.GetSupportsTcaLicensing();
									hdrDscrpt.SampleRate = m_codec.GetSampleRate();
									hdrDscrpt.Event1Routing = m_codec.GetEvent1Routing();
									hdrDscrpt.Event2Routing = m_codec.GetEvent2Routing();
									hdrDscrpt.Event3Routing = m_codec.GetEvent3Routing();
									hdrDscrpt.Event4Routing = m_codec.GetEvent4Routing();
									hdrDscrpt.AlcHoldRouting = m_codec.GetAlcHoldRouting();
									hdrDscrpt.AltPowerRouting = m_codec.GetAltPowerRouting();
									hdrDscrpt.PulseRouting = m_codec.GetPulseRouting();
									hdrDscrpt.PeakPower = m_codec.GetPeakPower();
									hdrDscrpt.RMS = m_codec.GetRms();
									hdrDscrpt.RuntimeScaling = m_codec.GetRuntimeScaling();
									hdrDscrpt.MarkerPolarity = m_codec.GetMarkerPolarity();
									hdrDscrpt.FrequencyOffset = m_codec.GetFrequencyOffset();
									hdrDscrpt.RealtimeNoiseOnOff = m_codec.GetRealtimeNoiseOnOff();
									hdrDscrpt.NoiseCnRatioindB = m_codec.GetNoiseCnRatioInDb();
									hdrDscrpt.CarrierBandwidth = m_codec.GetCarrierBandwidth();
									hdrDscrpt.NoiseBandwidth = m_codec.GetNoiseBandwidth();
									hdrDscrpt.RealtimeNoiseCarrierRmsOverride = m_codec.GetRealtimeNoiseCarrierRmsOverride();
									hdrDscrpt.OptimizedforPlatform = m_codec.GetOptimizedForPlatform();
									hdrDscrpt.DacOverflowProtectionState = m_codec.GetDacOverflowProtectionState();
									hdrDscrpt.CarrierBitRate = m_codec.GetCarrierBitRate();
									hdrDscrpt.NoiseCnRatioFormat = m_codec.GetNoiseCnRatioFormat();
									hdrDscrpt.RFOccupiedBandwidth = m_codec.GetRFOccupiedBandwidth();
								}
								m_waveformAnalysed = true;
							}
							// The same tens compression as AnalyseBinary applies. For example, a
							// codec status of -11 returns -2.
							status = -status;
							if (status > 0) {
								status = (status + 10) / 10;
							}
							result = -status;
						} else {
							result = -1;
						}
					} else {
						result = -1;
					}
				} else {
					result = -1;
				}
			}
			return result;
		}

		private static Assembly OnAssemblyResolve(object sender, ResolveEventArgs args)
		{
			Assembly result;
			char[] separator = new char[]
			{
				','
			};
			string name = args.Name;
			string fileName = name.Split(separator)[0] + ".dll";
			Assembly executingAssembly = Assembly.GetExecutingAssembly();
			string path;
			if (executingAssembly != null) {
				path = Path.Combine(Path.GetDirectoryName(executingAssembly.Location), fileName);
			} else {
				path = Path.GetFullPath(fileName);
			}
			// Returning null lets the runtime continue its normal failure when the file is absent.
			if (!File.Exists(path)) {
				result = null;
			} else {
				Console.Write("Resolved assembly:    ");
				Console.WriteLine(path);
				Assembly assembly = Assembly.LoadFile(path);
				if (assembly != null) {
					// Each assembly loaded here is registered with AssemblyTracker, which the
					// VerifyAssemblies calls elsewhere rely on.
					AssemblyTracker.TrackAssembly(assembly);
				}
				result = assembly;
			}
			return result;
		}

		private static void CloseCore()
		{
			using (new MutexLock(LicenseManager.SyncMutex)) {
				if (m_initialized) {
					if (m_codec != null) {
						// The codec is reset only when initialized. The flags and key are cleared
						// in every case, so later reads return -3 until a new Analyse.
						m_codec.Reset();
					}
				}
				m_waveformAnalysed = false;
				m_binaryAnalysed = false;
				m_hardwareKey = string.Empty;
			}
		}

		#region IDisposable Members

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Holds no resources, because all state is static and is released by Finish rather than by
		/// disposing an instance.
		/// </summary>
		protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
		{
		}
		#endregion
	}
}
