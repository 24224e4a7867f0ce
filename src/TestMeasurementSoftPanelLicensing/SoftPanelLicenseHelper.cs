/*
 * Answers license queries through the LicenseManager singleton, where each query needs a non-null
 * instance that reports IsAvailable. If it gets one, it returns the manager's answer; otherwise it
 * returns false or null. Device probing is passed on to the wrapped codec bridge.
 */
using System;
using System.Runtime.ExceptionServices;

internal class LicenseGuard : IDisposable
{
	private ICodecBridge codec;

	public LicenseGuard(ICodecBridge codec_)
	{
		codec = codec_;
	}

	private void ReleaseManaged()
	{
	}

	private void ReleaseUnmanaged()
	{
	}

	public bool HasLicense()
	{
		bool valid = false;
		LicenseManager inj = LicenseManager.GetInstance();
		if (inj != null)
		{
			if (inj.IsAvailable())
			{
				valid = true;
			}
		}
		return valid;
	}

	public bool IsFeatureLicensed(string typeName)
	{
		bool valid = false;
		LicenseManager inj = LicenseManager.GetInstance();
		if (inj != null)
		{
			if (inj.IsAvailable())
			{
				// Licensed means typeName appears in the manager's collection of type names.
				valid = inj.GetTypeNames().Contains(typeName);
			}
		}
		return valid;
	}

	public string GetLicenseText()
	{
		LicenseManager inj = LicenseManager.GetInstance();
		string licenseText = null;
		if (inj != null)
		{
			if (inj.IsAvailable())
			{
				// The host id is returned; the method gives null when no manager is available.
				licenseText = inj.GetHostId();
			}
		}
		return licenseText;
	}

	public unsafe bool TryQuerySource(string typeName, bool* nodatalicensed, bool* hasdata, uint* cookie)
	{
		bool setupOk = true;
		if (codec != null)
		{
			// With no codec, the probe reports success without writing any of the three output
			// pointers, so callers should preset them.
			setupOk = codec.ProbeDevice(typeName, nodatalicensed, hasdata, cookie);
		}
		return setupOk;
	}

	[HandleProcessCorruptedStateExceptions]
	protected virtual void DisposeCore(bool disposing)
	{
		// Both release methods are empty, so disposal changes no state beyond suppressing
		// finalization.
		if (disposing)
		{
			ReleaseManaged();
		}
		else
		{
			ReleaseUnmanaged();
		}
	}

	public void Dispose()
	{
		DisposeCore(true);
		GC.SuppressFinalize(this);
	}
}
