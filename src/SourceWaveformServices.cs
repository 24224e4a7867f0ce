/*
 * Defines a native decoder whose disposal chains to its base class, plus three plain field
 * containers for file and header values that hold no logic of their own.
 */
using System.Runtime.ExceptionServices;

internal class NodeLockDecoder : NativeDecoderBase
{
	public NodeLockDecoder(int id) : base(id)
	{
	}

	private void ReleaseManaged()
	{
	}

	[HandleProcessCorruptedStateExceptions]
	protected override void DisposeCore(bool disposing)
	{
		if (disposing)
		{
			// The finally makes the base cleanup run with true even if releasing managed state
			// throws.
			try
			{
				this.ReleaseManaged();
			}
			finally
			{
				base.DisposeCore(true);
			}
			// Returning here stops a second base call with false.
			return;
		}
		// This is the finalizer path: other managed objects may already be collected, so only the
		// base cleanup runs.
		base.DisposeCore(false);
	}
}

namespace SourceWaveformServices
{
	public class WaveformFileInfo
	{
		public bool FormatValid;
		public int HeaderLength;
		public long IqDataLength;
		public long MarkerLength;
	}

	public class BinaryFileInfo
	{
		public bool FormatValid;
		public long DataLength;
	}

	public class WfmHeaderDescription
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
}
