/*
 * Declares the license kinds, waveform slot states and internal processing states as enums.
 */
namespace SourceWaveformServices
{
	public enum AcclLicenseType
	{
		/// <summary>
		/// Numbering starts at 1, so the default value 0 matches no named member.
		/// </summary>
		NodeLockOnlyLicense=1,
		NodeLockFloatingLicense=2
	}

	public enum WaveformSlotStatus
	{
		NotLicensed,
		Available,
		Trial,
		LockRequired,
		Locked
	}

	internal enum ProcessingState
	{
		Idle,
		HeaderReady,
		Streaming,
		Completed,
		Failed
	}
}
