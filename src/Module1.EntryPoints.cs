/*
 * Exposes a flat, pointer-based entry surface over the waveform explorer. Most methods forward to
 * static SourceWfmExplorer calls, converting null-terminated UTF-16 pointers to strings and
 * returning -1 when a required pointer is null. The Ex methods instead work on a per-file
 * SourceWfmExplorerEx kept behind a GCHandle whose value is stored in the caller's ExplorerHandle.
 * CreateExplorerEx must run before the other Ex calls, which return -2 when the handle resolves to
 * no explorer. Helpers also swap byte order, pick a pack digit character, filter installed
 * licenses and test the shared lock state.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Keysight.Ccl.Licensing.Api.Full;

internal partial class Module1 {
  /// <summary>
  /// A single byte has no order to swap, so the value comes back unchanged.
  /// </summary>
  internal static sbyte SwapBytes(sbyte value) {
    return value;
  }

  internal static short SwapBytes(short value) {
    // The high byte moves down and the low byte moves up, so 0x1234 gives 0x3412. For -2 (0xFFFE)
    // the result is 0xFEFF, which is -257, because the ushort cast drops the sign-extended bits of
    // the shift.
    return (short) ((byte) ((ushort) value >> 8) | (ushort) (value << 8));
  }

  internal static ushort SwapBytes(ushort value) {
    return (ushort) ((uint) (byte) (value >> 8) | (uint) (ushort) (value << 8));
  }

  /// <summary>
  /// U1 marshals each bool as one byte, and the license type is cast to AcclLicenseType by its
  /// numeric value.
  /// </summary>
  [return: MarshalAs(UnmanagedType.U1)]
  internal static bool ExplorerInitialize(
    NativeLicenseType licenseType,
    int connectivity,
    [MarshalAs(UnmanagedType.U1)]
    bool initLicenseProvider,
    [MarshalAs(UnmanagedType.U1)]
    bool serverRemotely
  ) {
    return SourceWaveformServices.SourceWfmExplorer.Initialize((SourceWaveformServices.AcclLicenseType) licenseType, connectivity, initLicenseProvider, serverRemotely);
  }

  [return: MarshalAs(UnmanagedType.U1)]
  internal static bool ExplorerFinish([MarshalAs(UnmanagedType.U1)] bool finishLicenseProvider) {
    return SourceWaveformServices.SourceWfmExplorer.Finish(finishLicenseProvider);
  }

  internal static unsafe int ExplorerSetWaveformInfo(char* infoProperty, char* infoValue) {
    if (infoProperty != null && infoValue != null) {
      // Both strings are read as UTF-16 up to their first null character.
      string property = Marshal.PtrToStringUni((IntPtr) infoProperty);
      string value = Marshal.PtrToStringUni((IntPtr) infoValue);
      return SourceWaveformServices.SourceWfmExplorer.SetWaveformInfo(property, value);
    }

    return -1;
  }

  internal static int ExplorerStartWaveform([MarshalAs(UnmanagedType.U1)] bool hasMkr, long samplePointCount) {
    return SourceWaveformServices.SourceWfmExplorer.StartWaveform(hasMkr, samplePointCount);
  }

  internal static void CloseWaveformFile() {
    SourceWaveformServices.SourceWfmExplorer.CloseOnDecipherFile();
  }

  [return: MarshalAs(UnmanagedType.U1)]
  internal static bool InitializeLicensing() {
    return SourceWaveformServices.SourceWfmExplorer.InitializeWaveformPackLicensing();
  }

  internal static unsafe int UpdateWaveformPackSlot(int slot, char* filename) {
    // The result stays -1 when the file name pointer is null, so the slot update is skipped.
    int result = -1;
    if (filename != null) {
      string value = Marshal.PtrToStringUni((IntPtr) filename);
      result = SourceWaveformServices.SourceWfmExplorer.UpdateWaveformPackSlot(slot, value);
    }

    return result;
  }

  internal static int LockWaveformPackSlot(int slot) {
    return SourceWaveformServices.SourceWfmExplorer.LockWaveformPackSlot(slot);
  }

  internal static unsafe int RestoreWaveformPackSlot(int slot, char* directoryName) {
    int result = -1;
    if (directoryName != null) {
      string value = Marshal.PtrToStringUni((IntPtr) directoryName);
      result = SourceWaveformServices.SourceWfmExplorer.RestoreWaveformPackSlot(slot, value);
    }

    return result;
  }

  internal static int UpdateAllTrialTimes() {
    return SourceWaveformServices.SourceWfmExplorer.UpdateAllWaveformPackTrialTimes();
  }

  internal static unsafe ExplorerHandle* CreateExplorerEx(ExplorerHandle* handle, char* wfmFile) {
    // The GCHandle keeps the explorer reachable while native code holds only an integer.
    // DestroyExplorerEx passes the handle on to ReleaseExplorerEx.
    IntPtr value = GCHandle.ToIntPtr(GCHandle.Alloc(new SourceWaveformServices.SourceWfmExplorerEx(Marshal.PtrToStringUni((IntPtr) wfmFile))));
    *(long*) handle = value.ToInt64();
    return handle;
  }

  internal static unsafe void DestroyExplorerEx(ExplorerHandle* handle) {
    ReleaseExplorerEx(handle);
  }

  internal static unsafe int ExplorerExSetWaveformInfo(ExplorerHandle* handle, char* infoProperty, char* infoValue) {
    if (infoProperty != null && infoValue != null) {
      SourceWaveformServices.SourceWfmExplorerEx explorer = GetExplorerEx(*(long*) handle);
      if (explorer == null) {
        return -2;
      }

      string property = Marshal.PtrToStringUni((IntPtr) infoProperty);
      string value = Marshal.PtrToStringUni((IntPtr) infoValue);
      return explorer.SetWaveformInfo(property, value);
    }

    return -1;
  }

  internal static unsafe int ExplorerExStartWaveform(ExplorerHandle* handle, [MarshalAs(UnmanagedType.U1)] bool hasMkr, long samplePointCount) {
    SourceWaveformServices.SourceWfmExplorerEx explorer = GetExplorerEx(*(long*) handle);
    if (explorer == null) {
      return -2;
    }

    return explorer.StartWaveform(hasMkr, samplePointCount);
  }

  internal static void SetWaveformPackDigit(int digit) {
    // Maps 0-9 to the characters '0'-'9' (48 is '0') and 10 upward to 'A' onward; for example, 11
    // + 55 = 66, which is 'B'.
    if (digit < 10) {
      waveformPackDigit = (sbyte) (digit + 48);
    } else {
      waveformPackDigit = (sbyte) (digit + 55);
    }
  }

  internal static IEnumerable<AgilentLicense> GetValidLicenses() {
    IEnumerable<AgilentLicense> installed = AgilentLicenseProvider.InstalledFeatureDefinitions();
    List<AgilentLicense> valid = new List<AgilentLicense>();
    using (IEnumerator<AgilentLicense> enumerator = installed.GetEnumerator()) {
      while (enumerator.MoveNext()) {
        AgilentLicense license = enumerator.Current;
        // A feature is kept only when TryValidate accepts it at version "0.0". If nothing is
        // installed or nothing validates, the returned list is empty.
        if (AgilentLicenseProvider.TryValidate(license.Feature, "0.0")) {
          valid.Add(license);
        }
      }
    }

    return valid;
  }

  [return: MarshalAs(UnmanagedType.U1)]
  internal static bool IsLockStateUndefined() {
    // Only 0 and 1 count as defined states, so uint.MaxValue, 2 or any other value yields true.
    if (lockState == uint.MaxValue) {
      return true;
    }

    return lockState != 1u && lockState != 0u;
  }
}
