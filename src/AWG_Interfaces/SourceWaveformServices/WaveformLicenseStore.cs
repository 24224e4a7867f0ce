/*
 * Tracks the status of waveform multi-pack license slots and keeps it in a DES-encrypted file
 * under the common application data folder. The licensed slot count comes from feature checks on
 * the LicenseGuard. Each slot's status, waveform id and path, lock time and remaining trial time
 * live in an array of 545 entries. One shared instance is managed through Create, GetInstance and
 * ReleaseInstance under a static mutex, and instance calls serialize on their own mutex. Most
 * public calls first run ParseWaveStore, then read or change the array, and WriteStore charges
 * elapsed trial time before writing a header record and one binary record per slot.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using SourceWaveformServices;

/// <summary>
/// Maintain Product Wave License slot status.
///
/// Slot counts come from the installed license keys. Slot status is maintained locally and
/// written to an encrypted store file on the clients machine.
/// </summary>
internal partial class WaveformLicenseStore : IDisposable
{
  /// <summary>
  /// Folder and file names set by the constructor; the GetAppDataFilePath helpers join them under a
  /// company folder to form the store and backup paths.
  /// </summary>
  private string sMainFolder;
  private string sMainGuid;
  private string sConfigFolder;
  private string sConfigFileName;
  private string sOldConfigFolder;
  private string sOldConfigFileName;
  private string sBackupConfigFolder;
  private string sBackupConfigFileName;
  private string sMainBackupFolder;
  private string sOldMainBackupFolder;

  /// <summary>
  /// Serializes every instance-level read and change of the slot array and slot counts.
  /// </summary>
  private Mutex oWfmMutex;
  private bool bCleanedUp;
  /// <summary>
  /// Source of the license checks: HasLicense, per-feature IsFeatureLicensed and the
  /// comma-separated license text.
  /// </summary>
  private LicenseGuard Upgradedevicesettings;

  /// <summary>
  /// A trial slot whose last write lies more than 30 minutes in the future is charged the two-hour
  /// oTimeAdjustWrite instead of the measured gap; see UpdateTrialStatus.
  /// </summary>
  private System.TimeSpan oTimeAdjustUse;
  private System.TimeSpan oTimeAdjustWrite;

  /// <summary>
  /// The only store format version that ParseStoreRecord accepts, written as the first four bytes
  /// of the header record.
  /// </summary>
  static int nWaveformLicenseSlot_signature_version = 1;
  /// <summary>
  /// A header holds two Int32 values, so 8 bytes; a record needs at least 11 bytes for its slot
  /// number, status, lock time and waveform id.
  /// </summary>
  static int nStoreHeaderMinLength = 8;
  static int nStoreRecordMinLength = 11;

  /// <summary>
  /// Nine key ids in 221..229 give 5 slots each, and ten ids in 250..259 give 50 each, so at most
  /// 9*5 + 10*50 = 545 slots.
  /// </summary>
  static int nSupportedSlotIdExtraCount = 9;
  static int nSupportedSlotIdExtra_M938xA_Count = 10;
  static int nSlotsPerKey = 5;
  static int nSlotsPerKey_M938xA = 50;
  static int nMaxCountWfmLicenses = 48;

  // Supported slot id ranges of the license keys
  static int nSupportedSlotIdExtra_Start = 221;
  static int nSupportedSlotIdEnd = 229;
  static int nSupportedSlotIdExtra_M938xA_Start = 250;
  static int nSupportedSlotIdExtra_M938xA_End = 259;

  // Waveform Multi-pack License slot information
  // (45 permanent slots and 500 trial slots, some of which may not be currently licensed.)
  static int nSupportedBilliboardSlotCount = 45;
  static int nSupportedTrialSlotCount = 500;
  /// <summary>
  /// 45 + 500 = 545, equal to the largest count StatusRequest can add up; this sets the slot array
  /// length.
  /// </summary>
  static int nSupportedSlotCount = nSupportedTrialSlotCount + nSupportedBilliboardSlotCount;
  /// <summary>
  /// Indexed by slot number; indexes below mnSlotCountLicenseSpecific are licensed, and those up to
  /// mnSlotCountSupportedLocal are also written to the store.
  /// </summary>
  WaveformPackLicenseSlot[] mWaveformPackLicenseSlots;
  int mnSlotCountLicenseSpecific;		// count of licensed slots
  int mnSlotCountSupportedLocal;		// count of slots kept in the store file

  // Set when the license keys are available.
  bool mbWaveformLicenseSlotKeepAliveCompleted;

  /// <summary>
  /// Folder, GUID and file-name constants that Create passes to the constructor; the same two names
  /// serve as both the current and the previous store locations.
  /// </summary>
  const string sWaveformLicenseSlot_name_hiddenfolder =
    @"..\{094E6CEF-6876-47b5-A68A-7EEF0ACF07CD}";
  const string sWaveformLicenseSlot_name_guid =
    @"135DF5D3-FC7B-4a69-84D0-02407C890BE1";

  const string sWaveformLicenseSlot_name_licensefileonetime
    = @"N7650B";

  const string sWaveformLicenseSlot_name_licensefilebackupfile
    = @"WaveformLicenseBackup.bin";

  const string sWaveformLicenseSlot_waveform_backup_foldername =
    @"M9381A";

  const string sWaveformLicenseSlot_waveform_backup_licensefile =
    @"M9381A_Configuration.bin";

  /// <summary>
  /// Returns the one shared instance, building it on first use under appInstanceLock so that
  /// concurrent first calls create only one; later calls ignore guard and return the existing
  /// object.
  /// </summary>
  static public WaveformLicenseStore Create(LicenseGuard guard)
  {
    using(new MutexLock(appInstanceLock))
    {
      if(null == mAppInstance)
      {
        mAppInstance = new WaveformLicenseStore(guard, sWaveformLicenseSlot_name_hiddenfolder, sWaveformLicenseSlot_name_guid,
          // Current folder locations
          sWaveformLicenseSlot_name_licensefileonetime, sWaveformLicenseSlot_name_licensefilebackupfile,
          // Previous folder locations
          sWaveformLicenseSlot_name_licensefileonetime, sWaveformLicenseSlot_name_licensefilebackupfile,
          // Secondary Locked Waveforms folder locations
          sWaveformLicenseSlot_waveform_backup_foldername,
          sWaveformLicenseSlot_waveform_backup_licensefile);
      }

      return mAppInstance;
    }
  }

  /// <summary>
  /// Returns the shared instance, or null before Create or after ReleaseInstance.
  /// </summary>
  static public WaveformLicenseStore GetInstance()
  {
    using(new MutexLock(appInstanceLock))
    {
      return mAppInstance;
    }
  }

  /// <summary>
  /// Disposes the shared instance, which writes the store, and clears the reference so the next
  /// Create builds a fresh one from the current license keys.
  /// </summary>
  static public void ReleaseInstance()
  {
    using(new MutexLock(appInstanceLock))
    {
      if(mAppInstance != null) mAppInstance.Dispose();
      mAppInstance = null;
    }
  }

  // Summary string for status display: Slot count by category plus one slot per line.
  public string SlotSummary
  {
    get
    {
      using(new MutexLock(oWfmMutex))
      {
        // Without license keys no slot data is reported and a single fixed message is returned.
        if(mbWaveformLicenseSlotKeepAliveCompleted)
        {
          ParseWaveStore();

          StringBuilder strSummary = new StringBuilder();

          // Count up each type

          int pos, numAvail = 0, numTrial = 0, numLockReq = 0, numLocked = 0, numNotLic;
          string tempString;

          // Emits one record per licensed slot as slot|status|time|name|id followed by '*'; the
          // time field is trial time left for Trial slots, the lock time for Locked slots and
          // empty otherwise.
          for(pos = 0; pos < mnSlotCountLicenseSpecific; pos++)
          {
            WaveformPackLicenseSlot wSlot = mWaveformPackLicenseSlots[pos];
            // A null entry in the licensed range is reported as an error instead of being skipped.
            if(null != wSlot)
            {
              tempString = "";
              switch(wSlot.Status)
              {
              case WaveformSlotStatus.Available:
                numAvail++;
                break;

              case WaveformSlotStatus.Trial:
                numTrial++;
                tempString = wSlot.TrialTimeRemaining.ToString();
                break;

              case WaveformSlotStatus.LockRequired:
                numLockReq++;
                break;

              case WaveformSlotStatus.Locked:
                numLocked++;
                tempString = wSlot.TimeLocked.ToString();
                break;
              }
              strSummary.Append(pos.ToString() + "|" + SlotStatusToString(wSlot.Status) + "|" + tempString + "|" + string.Format("{0}", wSlot.WaveformName) + "|" + wSlot.WaveformId.ToString() + "*");
            }
            else
              throw new NativeLoadException(StatusCode.Throttled, string.Format("Error reading summary information for slot #{0}.", pos));
          }

          // Add unlicensed as type following all slots
          for(pos = mnSlotCountLicenseSpecific; pos < mnSlotCountSupportedLocal; pos++)
          {
            WaveformPackLicenseSlot wSlot = mWaveformPackLicenseSlots[pos];
            if(null != wSlot)
            {
              strSummary.Append(pos.ToString() + "|" + SlotStatusToString(WaveformSlotStatus.NotLicensed) + "||" + wSlot.WaveformName + "|" + wSlot.WaveformId.ToString() + "*");
            }
            else
              throw new NativeLoadException(StatusCode.Throttled, string.Format("Error reading summary information for slot #{0}.", pos));
          }

          // Insert summary
          numNotLic = nSupportedSlotCount - mnSlotCountLicenseSpecific;	// not licensed
          // Prepends the count line so that the caller sees totals first, then the '*'-separated
          // slot records.
          strSummary.Insert(0, "Slot Summary\nAvailable: " + numAvail +
            "   Trial: " + numTrial +
            "   Lock Required: " + numLockReq +
            "   Locked: " + numLocked +
            "   Not Licensed: " + numNotLic + "*");

          // Return serialized result
          return strSummary.ToString();
        }
        else
          return
            "Waveform multi-pack licenses are not available due to a licensing system problem.*";
      }
    }
  }

  /// <summary>
  /// Fills the four strings for one slot and returns false when slotNum is negative or not below
  /// the stored slot count; U1 marshals the result as a one-byte bool for native callers.
  /// </summary>
  [return: MarshalAs( UnmanagedType.U1 )]
  public bool TryGetSlotInfo(int slotNum, ref string status, ref string trialTimeRemain, ref string name, ref string id)
  {
    using(new MutexLock(oWfmMutex))
    {
      // Initialize
      status = "";
      trialTimeRemain = "";
      name = "";
      id = "";

      ParseWaveStore();

      if(slotNum >= mnSlotCountSupportedLocal)	// max out
        return false;
      if(slotNum < 0)
        return false;

      // Slots past the licensed range report Not Licensed, but the time field below still follows
      // the stored status.
      if(slotNum < mnSlotCountLicenseSpecific)
        status = SlotStatusToString(mWaveformPackLicenseSlots[slotNum].Status);
      else
        status = SlotStatusToString(WaveformSlotStatus.NotLicensed);

      switch(mWaveformPackLicenseSlots[slotNum].Status)
      {
      case WaveformSlotStatus.Trial:
        trialTimeRemain = mWaveformPackLicenseSlots[slotNum].TrialTimeRemaining.ToString();
        break;

      case WaveformSlotStatus.Locked:
        trialTimeRemain = mWaveformPackLicenseSlots[slotNum].TimeLocked.ToString();
        break;

      default:
        trialTimeRemain = "";
        break;
      }
      name = mWaveformPackLicenseSlots[slotNum].WaveformName;
      id = mWaveformPackLicenseSlots[slotNum].WaveformId.ToString();
      return true;
    }
  }

  /// <summary>
  /// Moves a Trial or LockRequired slot that holds a waveform to Locked, saves the store and copies
  /// the waveform file into the Locked Waveforms folder; other states throw a NativeLoadException
  /// with a status code for each case.
  /// </summary>
  [return: MarshalAs( UnmanagedType.U1 )]
  public bool LockSlot(int nSlot)
  {
    using(new MutexLock(oWfmMutex))
    {
      ParseWaveStore();

      // Only licensed slots can be locked; an out-of-range number returns false rather than
      // throwing.
      if((nSlot >= mnSlotCountLicenseSpecific) || (nSlot >= mnSlotCountSupportedLocal) || (nSlot < 0))
        return false;

      switch(mWaveformPackLicenseSlots[nSlot].Status)
      {
      case WaveformSlotStatus.NotLicensed:
        throw new NativeLoadException(StatusCode.Denied, string.Format("Attempt to Lock unlicensed waveform slot #{0}.", nSlot));
      case WaveformSlotStatus.Available:
        throw new NativeLoadException(StatusCode.Invalid, string.Format("Attempt to Lock empty waveform slot #{0}.", nSlot));
      case WaveformSlotStatus.Locked:
        throw new NativeLoadException(StatusCode.Missing, string.Format("Attempt to Lock already locked waveform slot #{0}.", nSlot));
      case WaveformSlotStatus.Trial:
      case WaveformSlotStatus.LockRequired:
        {
          // Check slot again, in case it was emptied meanwhile.
          if(0 == mWaveformPackLicenseSlots[nSlot].WaveformId)
          {
            throw new NativeLoadException(StatusCode.Invalid, string.Format("Attempt to Lock empty waveform slot #{0}.",
              nSlot));
          }

          mWaveformPackLicenseSlots[nSlot].Status = WaveformSlotStatus.Locked;
          mWaveformPackLicenseSlots[nSlot].TimeLocked = System.DateTime.Now;

          // The lock is written before the copy is tried, so a failed backup still leaves the slot
          // stored as Locked.
          WriteStore();

          // Write back up copy of waveform data to the Locked Waveforms folder
          try
          {
            string backupFileNameStub = string.Format("Slot{0}_{1}", nSlot, Path.GetFileName(
              mWaveformPackLicenseSlots[nSlot].WaveformName));

            string mainBackupPath = GetAppDataFilePath(true, sMainBackupFolder, backupFileNameStub, "Instrumentix", true);
            string oldBackupPath = GetAppDataFilePath(true, sOldMainBackupFolder, backupFileNameStub, "Agilent", false);

            // A backup with that name in either the current or the legacy folder blocks the copy;
            // the copy is marked read-only.
            if(!File.Exists(mainBackupPath) && !File.Exists(oldBackupPath))
            {
              File.Copy(mWaveformPackLicenseSlots[nSlot].WaveformName, mainBackupPath, true);
              File.SetAttributes(mainBackupPath, System.IO.FileAttributes.ReadOnly);
            }
            else
            {
              throw new NativeLoadException(StatusCode.Mismatch,
                "Waveform file was not backed up because a backup file with the same name already exists.");
            }
          }
          catch(System.Exception ex)
          {
            throw new NativeLoadException(StatusCode.Retry, string.Format("Could not write backup copy of locked waveform in slot {0}. {1}", nSlot, ex.Message));
          }

          return true;
        }

      default:
        break;
      }

      throw new NativeLoadException(StatusCode.Busy,
        string.Format("Unsupported WaveformSlotStatus: {0}", SlotStatusToString(mWaveformPackLicenseSlots[nSlot].Status)));
    }
  }

  /// <summary>
  /// Charges elapsed time to each Trial slot among the stored slots, using one timestamp for all of
  /// them; expired trials become LockRequired.
  /// </summary>
  public void RefreshTrialSlots()
  {
    using(new MutexLock(oWfmMutex))
    {
      // Query time
      System.DateTime now = System.DateTime.Now;
      for(int pos = 0; pos < mnSlotCountSupportedLocal; pos++)
      {
        if(WaveformSlotStatus.Trial == mWaveformPackLicenseSlots[pos].Status)
        {
          UpdateTrialStatus(pos, now);
        }
      }
    }
  }

  /// <summary>
  /// Looks only in the licensed range for the first slot holding waveformId; returns false when
  /// none matches, otherwise updates that slot's trial time and lets the slot decide through
  /// AllowWaveformPlay.
  /// </summary>
  [return: MarshalAs( UnmanagedType.U1 )]
  public bool TryAllowPlay(uint waveformId)
  {
    using(new MutexLock(oWfmMutex))
    {
      int slotId;
      bool playPermitted = false;

      slotId = FindSlotByWaveformId(waveformId, mnSlotCountLicenseSpecific);

      if(slotId <= -1)
        return false;

      DateTime now = System.DateTime.Now;
      UpdateTrialStatus(slotId, now);
      playPermitted = mWaveformPackLicenseSlots[slotId].AllowWaveformPlay(waveformId);
      return playPermitted;
    }
  }

  /// <summary>
  /// Order matters: the license count is set, the 545-entry array is allocated before
  /// ParseWaveStore uses it, InitWaveformSlotArray fills licensed gaps, and WriteStore saves the
  /// result.
  /// </summary>
  private WaveformLicenseStore(LicenseGuard guard, string wfmFolder, string wfmGuid,
    string wfmConfigFolder, string wfmConfigFilename, string wfmOldConfigFolder, string wfmOldConfigFilename,
    string wfmbuFolder, string wfmbuFilename)
  {
    sMainFolder = wfmFolder;
    sMainGuid = wfmGuid;
    sConfigFolder = wfmConfigFolder;
    sConfigFileName = wfmConfigFilename;
    sOldConfigFolder = wfmOldConfigFolder;
    sOldConfigFileName = wfmOldConfigFilename;
    sBackupConfigFolder = wfmbuFolder;
    sBackupConfigFileName = wfmbuFilename;

    // Locked waveform copies go to a Locked Waveforms subfolder of the current and legacy config
    // folders.
    sMainBackupFolder = wfmConfigFolder + "\\Locked Waveforms";

    sOldMainBackupFolder = wfmOldConfigFolder + "\\Locked Waveforms";

    oWfmMutex = new Mutex();

    oTimeAdjustUse = System.TimeSpan.FromMinutes(-30);
    oTimeAdjustWrite = System.TimeSpan.FromHours(2);

    Upgradedevicesettings = guard;
    // Without a license StatusRequest is skipped and the licensed count stays 0, so no slot can be
    // locked or played.
    mbWaveformLicenseSlotKeepAliveCompleted = Upgradedevicesettings.HasLicense();

    if(mbWaveformLicenseSlotKeepAliveCompleted == true)
    {
      StatusRequest();
    }

    // Initialize local WaveformLicenseSlot array
    mWaveformPackLicenseSlots = new WaveformPackLicenseSlot[nSupportedSlotCount];

    // Parse store file
    ParseWaveStore();

    // Reset array
    InitWaveformSlotArray();
    // Rebuild store file
    WriteStore();
  }

  /// <summary>
  /// bCleanedUp makes repeated calls return at once; the store is written only when some slots are
  /// kept locally.
  /// </summary>
  private void DisposeManaged()
  {
    using(new MutexLock(appInstanceLock))
    {
      if(bCleanedUp) return;

      // Write store if any slots are in use.
      if(mnSlotCountSupportedLocal > 0)
      {
        // Write store file
        ParseWaveStore();
        WriteStore();
      }

      StatusRelease();

      bCleanedUp = true;
    }
  }

  /// <summary>
  /// Writes the store once if it has not already been cleaned up, then marks the object cleaned up.
  /// </summary>
  private void StatusRelease()
  {
    using(new MutexLock(appInstanceLock))
    {
      if(!bCleanedUp)
      {
        if(mnSlotCountSupportedLocal > 0)
        {
          ParseWaveStore();
          WriteStore();
        }

        bCleanedUp = true;
      }
    }
  }

  // Set the number of licensed slots from the installed license keys
  private void StatusRequest()
  {
    string sstring;

    int sum = 0;

    // Add up the slots of each licensed key
    for(var q = nSupportedSlotIdExtra_Start; q <= nSupportedSlotIdEnd; q++)
    {
      sstring = sIdStart + q;

      if(Upgradedevicesettings.IsFeatureLicensed(sstring) == true)
      {
        sum = sum + 5;
      }
    }

    // Look for M9381A slot keys.
    for(var q = nSupportedSlotIdExtra_M938xA_Start; q <= nSupportedSlotIdExtra_M938xA_End; q++)
    {
      sstring = sIdStart + q;
      if(Upgradedevicesettings.IsFeatureLicensed(sstring))
      {
        sum = sum + 50;
      }
    }

    mnSlotCountLicenseSpecific = sum;
  }

  // Convert WaveformSlotStatus types to a constant string
  private string SlotStatusToString(WaveformSlotStatus status)
  {
    switch(status)
    {
    case WaveformSlotStatus.NotLicensed:	// Check first, as it will be pretty common.
      return ("Not Licensed");
    case WaveformSlotStatus.Available:
      return ("Available");
    case WaveformSlotStatus.Trial:
      return ("Trial");
    case WaveformSlotStatus.LockRequired:
      return ("LockRequired");
    case WaveformSlotStatus.Locked:
      return ("Locked");
    default:
      return ("Unknown");
    }
  }

  // Create and initialize data as fresh
  private void InitWaveformSlotArray()
  {
    // Initialize missing or unlicensed licensed slots
    for(int i = 0; i < mnSlotCountLicenseSpecific; i++)
    {
      if((null == mWaveformPackLicenseSlots[i]) || (WaveformSlotStatus.NotLicensed == mWaveformPackLicenseSlots[i].Status))
      {
        mWaveformPackLicenseSlots[i] = new WaveformPackLicenseSlot(WaveformSlotStatus.Available, 0, "", System.DateTime.MaxValue);
      }
    }

    // Extend slot count to the licensed count
    if(mnSlotCountSupportedLocal < mnSlotCountLicenseSpecific)
    {
      mnSlotCountSupportedLocal = mnSlotCountLicenseSpecific;
    }
  }

  // Erase all data in current slots.
  private void ClearWaveformSlotArray()
  {
    // Erase array data
    WaveformPackLicenseSlot slot;
    // This local is DateTime's default value, not the static reference date of the same name, so
    // these times later encode as 0.
    System.DateTime zeroDateTime = new System.DateTime();

    for(int i = 0; i < mWaveformPackLicenseSlots.Length; i++)
    {
      slot = mWaveformPackLicenseSlots[i];

      slot.Status = WaveformSlotStatus.Available;
      slot.WaveformName = "";
      slot.WaveformId = 0;

      slot.TrialTimeLastWrite = zeroDateTime;
      slot.TrialTimeRemaining = System.TimeSpan.Zero;
      slot.TimeLocked = zeroDateTime;
    }
  }

  // Deducts the time since the last recorded write from the remaining trial time.
  private void UpdateTrialStatus(int slotId, System.DateTime currDateTime)
  {
    WaveformPackLicenseSlot wfmSlot = mWaveformPackLicenseSlots[slotId];

    if(WaveformSlotStatus.Trial == wfmSlot.Status)
    {
      // Example: last write 10:00 and now 10:45 deducts 45 minutes; a last write at 11:00 is only
      // 15 minutes ahead, which is not below -30 minutes, so Duration turns -15 into a 15-minute
      // deduction.
      System.TimeSpan minutesSinceLastWrite = currDateTime - wfmSlot.TrialTimeLastWrite;
      System.TimeSpan minutesToDeduct = minutesSinceLastWrite;

      // If last write time seems wrong, deduct 2 hours.
      if(minutesSinceLastWrite < oTimeAdjustUse)
        minutesToDeduct = oTimeAdjustWrite;
      minutesToDeduct = minutesToDeduct.Duration();

      // Update current state
      wfmSlot.TrialTimeLastWrite = currDateTime;
      wfmSlot.TrialTimeRemaining = wfmSlot.TrialTimeRemaining.Subtract(minutesToDeduct);

      //Change status to lock required on trial time expiry
      if(wfmSlot.TrialTimeRemaining <= System.TimeSpan.Zero)
      {
        wfmSlot.TrialTimeLastWrite = currDateTime;
        wfmSlot.TrialTimeRemaining = System.TimeSpan.Zero;
        wfmSlot.Status = WaveformSlotStatus.LockRequired;
      }
    }
  }

  // Search the first slotCount slots for matching id.  Return slot number if found, else -1.
  private int FindSlotByWaveformId(uint waveformId, int slotCount)
  {
    int posMatch = -1;
    bool blockLoop = false;
    for(int pos = 0; pos < slotCount; pos++)
    {
      if((null != mWaveformPackLicenseSlots[pos]) && (mWaveformPackLicenseSlots[pos].WaveformId == waveformId))
      {
        blockLoop = true;
        posMatch = pos;
      }
      if(blockLoop)
        break;
    }

    return posMatch;
  }

  // Convert byte values to WaveformSlotStatus values once the values are parsed from the input store.
  static WaveformSlotStatus ByteToWaveformSlotStatus(byte b)
  {
    switch(b)
    {
    case 0:
      return WaveformSlotStatus.NotLicensed;

    case 1:
      return WaveformSlotStatus.Available;

    case 2:
      return WaveformSlotStatus.Trial;

    case 3:
      return WaveformSlotStatus.LockRequired;

    case 4:
      return WaveformSlotStatus.Locked;

    default:
      throw new System.ApplicationException(string.Format("Unmapped WaveformSlotStatus {0}", b));
    }
  }

  // Convert WaveformSlotStatus values to byte for addition to the output store.
  static byte WaveformSlotStatusToByte(WaveformSlotStatus status)
  {
    switch(status)
    {
    case WaveformSlotStatus.NotLicensed:
      return 0;

    case WaveformSlotStatus.Available:
      return 1;

    case WaveformSlotStatus.Trial:
      return 2;

    case WaveformSlotStatus.LockRequired:
      return 3;

    case WaveformSlotStatus.Locked:
      return 4;

    default:
      throw new System.ApplicationException(string.Format("Unmapped WaveformSlotStatus {0}", status));
    }
  }

  // Stored times are tenths of a minute since the reference date; -1 stands for MaxValue, 0 for an unset value.
  static int DateTimeToInt32(System.DateTime value)
  {
    if(value == System.DateTime.MaxValue)
      return -1;
    if(value == new System.DateTime())
      return 0;
    return (int)Math.Ceiling((value - zeroDateTime).TotalMinutes * 10);
  }

  /// <summary>
  /// Reverses DateTimeToInt32: 900 adds 90.0 minutes to the reference date, and 0 and -1 map back
  /// to the default and MaxValue.
  /// </summary>
  static System.DateTime Int32ToDateTime(int value)
  {
    if(value == -1)
      return System.DateTime.MaxValue;
    if(value == 0)
      return new System.DateTime();
    return zeroDateTime.AddMinutes(value / 10d);
  }

  /// <summary>
  /// Rounds up to tenths of a minute: 90 minutes 1 second is 900.17 tenths, stored as 901.
  /// </summary>
  static int TimeSpanToInt32(System.TimeSpan value)
  {
    if(value == System.TimeSpan.MaxValue)
      return -1;
    if(value == new System.TimeSpan())
      return 0;
    return (int)Math.Ceiling(value.TotalMinutes * 10);
  }

  /// <summary>
  /// Keeps only whole minutes: 901 gives 90.1, truncated to a 90-minute span.
  /// </summary>
  static System.TimeSpan Int32ToTimeSpan(int value)
  {
    if(value == -1)
      return System.TimeSpan.MaxValue;
    if(value == 0)
      return new System.TimeSpan();
    return new System.TimeSpan(0, (int)(value / 10d), 0);
  }

  // Writes the current status record-keeping to the client data file
  private void WriteStore()
  {
    if(mnSlotCountSupportedLocal > 0)
    {
      // Update trial status based on last time used
      RefreshTrialSlots();

      // Write store file
      SaveStore(BuildStoreRecords());
    }
  }

  /// <summary>
  /// Rereads the store into the slot array through ParseWaveStore.
  /// </summary>
  private void ReloadStore()
  {
    ParseWaveStore();
  }

  // Enumerate store items: header record followed by one record per slot
  private ArrayList BuildStoreRecords()
  {
    ArrayList store = new ArrayList();
    List<byte> aryHeader = new List<byte>();
    aryHeader.AddRange(BitConverter.GetBytes((int)nWaveformLicenseSlot_signature_version));
    aryHeader.AddRange(BitConverter.GetBytes(mnSlotCountSupportedLocal));
    store.Add(aryHeader.ToArray());

    for(short i = 0; i < mnSlotCountSupportedLocal; i++)
    {
      WaveformPackLicenseSlot slot = mWaveformPackLicenseSlots[i];

      List<byte> aryRecord = new List<byte>();
      aryRecord.AddRange(BitConverter.GetBytes((short)i));
      aryRecord.Add(WaveformSlotStatusToByte(slot.Status));
      aryRecord.AddRange(BitConverter.GetBytes(DateTimeToInt32(slot.TimeLocked)));
      aryRecord.AddRange(BitConverter.GetBytes(slot.WaveformId));
      aryRecord.AddRange(BitConverter.GetBytes(DateTimeToInt32(slot.TrialTimeLastWrite)));
      aryRecord.AddRange(BitConverter.GetBytes(TimeSpanToInt32(slot.TrialTimeRemaining)));
      aryRecord.AddRange(Encoding.Unicode.GetBytes(slot.WaveformName));
      store.Add(aryRecord.ToArray());
    }

    return store;
  }

  /// <summary>
  /// True only for version 1.
  /// </summary>
  [return: MarshalAs( UnmanagedType.U1 )]
  private static bool IsSupportedVersion(int version)
  {
    return version == nWaveformLicenseSlot_signature_version;
  }

  // Reads signature version and slot count from the header record. Returns the version, or -1 on failure.
  private static int ParseStoreHeader(byte[] header, out int count, ref Exception error)
  {
    error = null;
    count = 0;
    if(header.Length < 8)
      return -1;

    int version = -1;
    try
    {
      version = BitConverter.ToInt32(header, 0);
      count = BitConverter.ToInt32(header, 4);
    }
    catch(Exception e)
    {
      error = e;
      return -1;
    }
    return version;
  }

  // Reads one slot record. Returns the slot number, or -1 on failure.
  private static int ParseStoreRecord(int version, byte[] record, ref WaveformPackLicenseSlot slot, ref Exception error)
  {
    error = null;
    slot = new WaveformPackLicenseSlot();
    if(version != 1)
      return -1;
    if(record.Length < 11)
      return -1;

    short slotNum = 0;
    try
    {
      slotNum = BitConverter.ToInt16(record, 0);
      slot.Status = ByteToWaveformSlotStatus(record[2]);
      slot.TimeLocked = Int32ToDateTime(BitConverter.ToInt32(record, 3));
      slot.WaveformId = BitConverter.ToUInt32(record, 7);
      slot.TrialTimeLastWrite = Int32ToDateTime(BitConverter.ToInt32(record, 11));
      slot.TrialTimeRemaining = Int32ToTimeSpan(BitConverter.ToInt32(record, 15));
      // Bytes after offset 19 are the UTF-16 name; a 19-byte record has an empty name.
      if(record.Length <= 19)
        slot.WaveformName = string.Empty;
      else
        slot.WaveformName = Encoding.Unicode.GetString(record, 19, record.Length - 19);
    }
    catch(Exception e)
    {
      error = e;
      return -1;
    }
    return slotNum;
  }

  // Keep the more restrictive of the current and the given slot data
  private void MergeSlot(int slotNum, WaveformPackLicenseSlot slot)
  {
    if(null == mWaveformPackLicenseSlots[slotNum])
    {
      mWaveformPackLicenseSlots[slotNum] = slot;
      return;
    }

    WaveformSlotStatus current = mWaveformPackLicenseSlots[slotNum].Status;
    if(WaveformSlotStatus.Locked == current)
      return;

    if(WaveformSlotStatus.Locked == slot.Status)
    {
      mWaveformPackLicenseSlots[slotNum] = slot;
      return;
    }

    if(WaveformSlotStatus.LockRequired == current)
      return;

    if(WaveformSlotStatus.LockRequired == slot.Status)
    {
      mWaveformPackLicenseSlots[slotNum] = slot;
    }
    else if(WaveformSlotStatus.Trial == current && WaveformSlotStatus.Trial == slot.Status)
    {
      if(mWaveformPackLicenseSlots[slotNum].TrialTimeRemaining > slot.TrialTimeRemaining)
        mWaveformPackLicenseSlots[slotNum] = slot;
    }
    else if(WaveformSlotStatus.Trial != current && WaveformSlotStatus.Trial == slot.Status)
    {
      mWaveformPackLicenseSlots[slotNum] = slot;
    }
  }

  /// <summary>
  /// Builds the DES key one byte at a time: byte i starts as i and is XORed with byte i of each of
  /// the three strings that is long enough; the same bytes also serve as the IV.
  /// </summary>
  static DESCryptoServiceProvider GetDesDecrypt(string first, string second, string third)
  {
    DESCryptoServiceProvider des = new DESCryptoServiceProvider();
    byte[] aryFirst = Encoding.ASCII.GetBytes(first);
    byte[] arySecond = Encoding.ASCII.GetBytes(second);
    byte[] aryThird = Encoding.ASCII.GetBytes(third);
    // KeySize is in bits, so the 64-bit DES key gives 8 bytes.
    int keyLength = des.KeySize / 8;
    byte[] key = new byte[keyLength];

    for(byte i = 0; i < keyLength; i++)
    {
      byte value = i;
      if(i < aryFirst.Length)
        value = (byte)(aryFirst[i] ^ i);
      if(i < arySecond.Length)
        value = (byte)(arySecond[i] ^ value);
      if(i < aryThird.Length)
        value = (byte)(aryThird[i] ^ value);
      key[i] = value;
    }

    des.Key = key;
    des.IV = key;
    return des;
  }

  // Writes the encrypted header and records to the given file
  private void WriteStoreData(string fileloc, string header, ArrayList store)
  {
    if(File.Exists(fileloc))
    {
      File.Delete(fileloc);
    }

    FileStream fileStream = null;

    try
    {
      fileStream = File.Create(fileloc);
      WriteBlock(fileStream, EncryptHeader(Encoding.Unicode.GetBytes(header)));

      foreach(byte[] record in store)
      {
        if(record != null)
        {
          WriteBlock(fileStream, EncryptRecord(record));
        }
      }
    }
    catch(Exception e)
    {
      throw new NativeLoadException(StatusCode.Misaligned, "Error writing Waveform License Slot backup file" + e.Message, e);
    }
    finally
    {
      if(fileStream != null)
      {
        fileStream.Close();
      }
    }
  }

  // Writes a block as a two byte length followed by at most 32767 bytes of data
  private static void WriteBlock(FileStream fileStream, byte[] data)
  {
    int length = data.Length <= 32767 ? data.Length : 32767;
    fileStream.WriteByte((byte)(length >> 8));
    fileStream.WriteByte((byte)length);
    fileStream.Write(data, 0, length);
  }

  /// <summary>
  /// Returns false when the file does not exist; otherwise the first block must decrypt to
  /// lockheader, later blocks that decrypt are collected and handed to ParseStoreRecords, and read
  /// errors become StatusCode.Duplicate.
  /// </summary>
  [return: MarshalAs( UnmanagedType.U1 )]
  private bool ReadStoreData(string fileloc, string lockheader)
  {
    byte[] data = null;
    byte[] fileinfo = null;

    if(File.Exists(fileloc) == false)
    {
      return false;
    }

    var file = new ArrayList();
    FileStream fileStream = null;

    try
    {
      fileStream = File.OpenRead(fileloc);
      // Compares the byte length with the header's character count as a quick lower bound before
      // reading.
      if(fileStream.Length < lockheader.Length)
      {
        throw new InvalidDataException("File does not contain a header");
      }

      // Read in the header key bytes
      var buffer = ReadBytes(fileStream);

      // Decrypt the data
      if(!DecryptHeader(buffer, ref data))
      {
        throw new InvalidDataException("Could not decrypt header info");
      }

      // Ensure that the header value is what we expect it to be
      if(Encoding.Unicode.GetString(data) != lockheader)
      {
        throw new InvalidDataException("Header info has incorrect format");
      }
      while(fileStream.Position < fileStream.Length)
      {
        buffer = ReadBytes(fileStream);
        if(DecryptBuffer(buffer, ref fileinfo))
        {
          file.Add(fileinfo);
        }
      } // end while
    }
    catch(Exception e)
    {
      throw new NativeLoadException(StatusCode.Duplicate, string.Format("Waveform Multi-pack read failed."), e);
    }
    finally
    {
      if(fileStream != null)
      {
        fileStream.Close();
      }
    }
    return ParseStoreRecords(file);
  }

  // Reads a block written by WriteBlock
  private static byte[] ReadBytes(FileStream fileStream)
  {
    int high = fileStream.ReadByte();
    int length = fileStream.ReadByte() + high * 256;
    byte[] buffer = new byte[length];
    fileStream.Read(buffer, 0, length);
    return buffer;
  }

  //---------------------------------------------------------------------
  // Provide data paths to main and backup store areas

  private string GetHiddenStorePath()
  {
    return GetAppDataFilePath(true, sMainFolder, sMainGuid, "Instrumentix", true);
  }

  private string GetMainStorePath()
  {
    return GetAppDataFilePath(true, sConfigFolder, sConfigFileName, "Instrumentix", true);
  }

  private string GetOldMainStorePath()
  {
    return GetAppDataFilePath(true, sOldConfigFolder, sOldConfigFileName, "Agilent", false);
  }

  private string GetSecondaryStorePath()
  {
    return GetAppDataFilePath(true, sBackupConfigFolder, sBackupConfigFileName, "Agilent", false);
  }

  private string GetCurrentAppDataFilePath(bool commonData, string folder, string fileName)
  {
    return GetAppDataFilePath(commonData, folder, fileName, "Instrumentix", true);
  }

  private string GetLegacyAppDataFilePath(bool commonData, string folder, string fileName)
  {
    return GetAppDataFilePath(commonData, folder, fileName, "Agilent", false);
  }

  /// <summary>
  /// Builds root\company\folder\fileName, where root is the common application data folder or, when
  /// commonData is false, the Personal folder; an empty folder is left out, and the directory is
  /// created only when createFolder is set.
  /// </summary>
  private string GetAppDataFilePath(bool commonData, string folder, string fileName, string company, bool createFolder)
  {
    string root;
    if(commonData)
      root = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
    else
      root = Environment.GetFolderPath(Environment.SpecialFolder.Personal);

    string path = Path.Combine(root, company);
    if(folder.Length > 0)
      path = Path.Combine(path, folder);

    if(createFolder && !Directory.Exists(path))
      Directory.CreateDirectory(path);

    return Path.Combine(path, fileName);
  }

  //---------------------------------------------------------------------
  // Local utility methods for dealing with MemoryStream.Write and CryptoStream in a
  // less error prone manner.

  private static byte[] EncodeBytes(byte[] data, ICryptoTransform transform)
  {
    byte[] result = null;
    try
    {
      MemoryStream memoryStream = new MemoryStream();
      CryptoStream cryptoStream = new CryptoStream(memoryStream, transform, CryptoStreamMode.Write);
      cryptoStream.Write(data, 0, data.Length);
      cryptoStream.Close();
      result = memoryStream.ToArray();
      memoryStream.Close();
    }
    catch(Exception e)
    {
      throw new NativeLoadException(StatusCode.Halted, "Error encoding WaveformPackLicenseSlot data", e);
    }
    return result;
  }

  /// <summary>
  /// Runs data through the given transform the same way as EncodeBytes; result starts as an empty
  /// array, and failures throw StatusCode.Unknown instead of returning false.
  /// </summary>
  [return: MarshalAs( UnmanagedType.U1 )]
  private static bool DecodeBytes(byte[] data, ref byte[] result, ICryptoTransform transform)
  {
    result = new byte[0];
    try
    {
      MemoryStream memoryStream = new MemoryStream();
      CryptoStream cryptoStream = new CryptoStream(memoryStream, transform, CryptoStreamMode.Write);
      cryptoStream.Write(data, 0, data.Length);
      cryptoStream.Close();
      result = memoryStream.ToArray();
      memoryStream.Close();
    }
    catch(Exception e)
    {
      throw new NativeLoadException(StatusCode.Unknown, "Error decoding WaveformPackLicenseSlot data", e);
    }
    return true;
  }

  //---------------------------------------------------------------------
  // Support data - WaveformLicenseSlot Processing
  private bool IsFileCreated
  {
    [return: MarshalAs( UnmanagedType.U1 )]
    get
    {
      return mbWaveformLicenseSlotKeepAliveCompleted;
    }
    [param: MarshalAs( UnmanagedType.U1 )]
    set
    {
      mbWaveformLicenseSlotKeepAliveCompleted = value;
    }
  }

  /// <summary>
  /// Another name for the licensed slot count computed by StatusRequest.
  /// </summary>
  private int SlotCount
  {
    get
    {
      return mnSlotCountLicenseSpecific;
    }
    set
    {
      mnSlotCountLicenseSpecific = value;
    }
  }

  private WaveformPackLicenseSlot[] WaveformPackLicenseSlots
  {
    get
    {
      return mWaveformPackLicenseSlots;
    }
    set
    {
      mWaveformPackLicenseSlots = value;
    }
  }

  /// <summary>
  /// The first comma-separated field of the license text, or empty without a license.
  /// </summary>
  private string HostId
  {
    get
    {
      if(Upgradedevicesettings.HasLicense())
        return Upgradedevicesettings.GetLicenseText().Split(',')[0];
      else
        return "";
    }
  }

  /// <summary>
  /// The second comma-separated field of the license text, or empty without a license.
  /// </summary>
  private string HostModel
  {
    get
    {
      if (Upgradedevicesettings.HasLicense())
        return Upgradedevicesettings.GetLicenseText().Split(',')[1];


      return "";
    }
  }

  /// <summary>
  /// With disposing true the full managed cleanup runs; otherwise only StatusRelease runs; both
  /// write the store at most once.
  /// </summary>
  [System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions()]
  protected virtual void Dispose2( [MarshalAs( UnmanagedType.U1 )] bool disposing )
  {
    if(disposing)
    {
      DisposeManaged();
    }
    else
    {
      StatusRelease();
    }
  }

  /// <summary>
  /// Finalization is suppressed because the store has already been written here.
  /// </summary>
  public void Dispose()
  {
    Dispose2(true);
    GC.SuppressFinalize(this);
  }

  /// <summary>
  /// Sets the static strings, the reference date for stored times, the key parts, the feature-name
  /// prefix and the instance lock before any Create or GetInstance call.
  /// </summary>
  static WaveformLicenseStore()
  {
    sLicenseType = typeof(ArrayList);
    sWaveformSlotDecodeFailed = "Waveform Slot decode from Secure Storage error. ";
    sSerialNumString = "Waveform license slot data for Host ID = ";
    sWriteLicenseSlotsText = "Waveform license slot data backup for ";
    sWriteWriteLicenseSlotsText = "Waveform license slot data secondary backup for ";

    // Reference point for stored time values
    DateTime zeroDate = new DateTime(2012, 1, 1);
    zeroDateTime = zeroDate;

    // Standard DES
    sAlgfirst = "<DES_KEY_PART_1>";
    sAlgsecond = "<DES_KEY_PART_2>";
    sAlgthird = "<DES_KEY_PART_3>";

    // StatusRequest appends the slot id to this prefix to form each feature name it checks.
    sIdStart = "N7650B-";

    appInstanceLock = new Mutex();
    mAppInstance = null;
  }

  static readonly Type sLicenseType;

  // Waveform License data

  static readonly string sWaveformSlotDecodeFailed;
  static string sSerialNumString;
  static string sWriteLicenseSlotsText;
  static string sWriteWriteLicenseSlotsText;

  /// <summary>
  /// Reference point of the tenths-of-a-minute values in the store.
  /// </summary>
  static readonly DateTime zeroDateTime;

  // Prefix of the license key feature names
  static string sIdStart;

  // Standard DES
  static readonly string sAlgfirst;
  static readonly string sAlgsecond;
  static readonly string sAlgthird;

  System.Security.Cryptography.DESCryptoServiceProvider mpDesBase = null;
  System.Security.Cryptography.ICryptoTransform mpEncryptor = null;
  System.Security.Cryptography.ICryptoTransform mpDecryptor = null;
  System.Security.Cryptography.ICryptoTransform mpOldEncryptor = null;
  System.Security.Cryptography.ICryptoTransform mpOldDecryptor = null;

  /// <summary>
  /// Cached DES provider built on first use of pDesDecrypt from the three static key parts.
  /// </summary>
  System.Security.Cryptography.DESCryptoServiceProvider mpDes = null;
  System.Security.Cryptography.DESCryptoServiceProvider pDesDecrypt {
    get
    {
      var localp = mpDes;
      if (localp != null)
        return localp;

      var temp = GetDesDecrypt( sAlgfirst, sAlgsecond, sAlgthird );
      mpDes = temp;
      return temp;
    }
  }

  /// <summary>
  /// Guards creation, lookup and release of mAppInstance, and the cleanup in DisposeManaged and
  /// StatusRelease.
  /// </summary>
  static Mutex appInstanceLock;
  static WaveformLicenseStore mAppInstance;
}
