/*
 * Keeps the waveform license slots in step with several store files. Each public operation takes
 * the lock on oWfmMutex, re-reads every store file into the slot array, checks the slot number
 * against both the license-specific and the locally supported slot counts, and then acts on the
 * slot's status. UpdateSlot turns an available slot into a 48-hour trial and writes the store, and
 * RestoreSlot copies a locked slot's backup file into a folder. Store headers and records go
 * through an encryptor and a decryptor that are created from pDesDecrypt on first use and then
 * reused.
 */
using System;
using System.IO;
using System.Collections;
using System.Runtime.InteropServices;
using SourceWaveformServices;

/// <summary>
/// The store files of the waveform license slots, the slot updates and the restore of locked waveforms.
/// </summary>
internal partial class WaveformLicenseStore
{
  // Trial time of a waveform put into an available slot
  static System.TimeSpan oTrialTimePeriod = System.TimeSpan.FromHours(48);

  /// <summary>
  /// Returns false for a slot number out of range, true after an available slot becomes a trial,
  /// and throws for every other status.
  /// </summary>
  [return: MarshalAs( UnmanagedType.U1 )]
  public unsafe bool UpdateSlot(int nSlot, string fileName)
  {
    // Holding the mutex across the parse, the checks and the write makes them one step for every
    // caller that takes the same mutex.
    using(new MutexLock(oWfmMutex))
    {
      // The files are re-read first so that the status check sees what other processes wrote.
      ParseWaveStore();

      // The slot must fit under both counts; with 4 licensed and 8 local slots, only slots 0 to 3
      // pass.
      if((nSlot >= mnSlotCountLicenseSpecific) || (nSlot >= mnSlotCountSupportedLocal) || (nSlot < 0))
        return false;

      switch(mWaveformPackLicenseSlots[nSlot].Status)
      {
      case WaveformSlotStatus.NotLicensed:
        throw new NativeLoadException(StatusCode.Denied, string.Format("Attempt to update unlicensed waveform slot #{0}.", nSlot));
      case WaveformSlotStatus.Trial:
      case WaveformSlotStatus.LockRequired:
      case WaveformSlotStatus.Locked:
        throw new NativeLoadException(StatusCode.Missing, string.Format("Attempt to update waveform slot #{0}, which holds a waveform.", nSlot));
      case WaveformSlotStatus.Available:
        {
          bool noDataLicensed = true;
          bool hasData = false;
          uint waveformId = 0;
          // The waveform is accepted only when the query succeeds, reports data and leaves
          // noDataLicensed false.
          if(!Upgradedevicesettings.TryQuerySource(fileName, &noDataLicensed, &hasData, &waveformId) || !hasData || noDataLicensed)
          {
            throw new NativeLoadException(StatusCode.Invalid, string.Format("Waveform {0} cannot be licensed in slot #{1}.", fileName, nSlot));
          }

          WaveformPackLicenseSlot slot = mWaveformPackLicenseSlots[nSlot];
          slot.Status = WaveformSlotStatus.Trial;
          slot.WaveformId = waveformId;
          // The full path is stored because RestoreSlot later takes the file name from it.
          slot.WaveformName = Path.GetFullPath(fileName);
          // The trial clock starts now with the full 48 hours remaining.
          slot.TrialTimeLastWrite = System.DateTime.Now;
          slot.TrialTimeRemaining = oTrialTimePeriod;

          WriteStore();
          return true;
        }

      default:
        break;
      }

      // Reached only for a status that none of the cases above handles.
      throw new NativeLoadException(StatusCode.Busy,
        string.Format("Unsupported WaveformSlotStatus: {0}", SlotStatusToString(mWaveformPackLicenseSlots[nSlot].Status)));
    }
  }

  // Copies the backup that LockSlot wrote back into the given folder.
  [return: MarshalAs( UnmanagedType.U1 )]
  public bool RestoreSlot(int nSlot, string directoryName)
  {
    using(new MutexLock(oWfmMutex))
    {
      ParseWaveStore();

      if((nSlot >= mnSlotCountLicenseSpecific) || (nSlot >= mnSlotCountSupportedLocal) || (nSlot < 0))
        return false;

      WaveformPackLicenseSlot slot = mWaveformPackLicenseSlots[nSlot];
      if(WaveformSlotStatus.Locked != slot.Status)
        throw new NativeLoadException(StatusCode.Invalid, string.Format("Attempt to restore waveform slot #{0}, which is not locked.", nSlot));

      try
      {
        // For slot 2 and waveform C:\w\tone.wfm the stub is Slot2_tone.wfm.
        string backupFileNameStub = string.Format("Slot{0}_{1}", nSlot, Path.GetFileName(slot.WaveformName));
        string backupPath = GetAppDataFilePath(true, sMainBackupFolder, backupFileNameStub, "Instrumentix", true);
        // The old folder is tried only when the file is missing from the current one; if it is
        // missing from both, File.Copy throws below.
        if(!File.Exists(backupPath))
          backupPath = GetAppDataFilePath(true, sOldMainBackupFolder, backupFileNameStub, "Agilent", false);

        // The final true lets the copy replace a file of the same name in the target folder.
        File.Copy(backupPath, Path.Combine(directoryName, Path.GetFileName(slot.WaveformName)), true);
      }
      catch(System.Exception ex)
      {
        // Every failure, including a missing backup, becomes a Retry error that carries the
        // original message.
        throw new NativeLoadException(StatusCode.Retry, string.Format("Could not restore the locked waveform of slot {0}. {1}", nSlot, ex.Message));
      }

      return true;
    }
  }

  // Reads every store file there is; the most restrictive state of each slot wins.
  private void ParseWaveStore()
  {
    // Each file is read with its own key text joined to the host id, in the order hidden, main,
    // old main and then secondary.
    string hostId = HostId;
    ReadStoreData(GetHiddenStorePath(), sSerialNumString + hostId);
    ReadStoreData(GetMainStorePath(), sWriteLicenseSlotsText + hostId);
    ReadStoreData(GetOldMainStorePath(), sWriteLicenseSlotsText + hostId);
    ReadStoreData(GetSecondaryStorePath(), sWriteWriteLicenseSlotsText + hostId);
  }

  // Writes the store files; the secondary one only where its folder is there.
  private void SaveStore(ArrayList records)
  {
    string hostId = HostId;
    // The hidden and main stores are always written, while the old main store is never written
    // here.
    WriteStoreData(GetHiddenStorePath(), sSerialNumString + hostId, records);
    WriteStoreData(GetMainStorePath(), sWriteLicenseSlotsText + hostId, records);
    string secondaryPath = GetSecondaryStorePath();
    if(Directory.Exists(Path.GetDirectoryName(secondaryPath)))
      WriteStoreData(secondaryPath, sWriteWriteLicenseSlotsText + hostId, records);
  }

  /// <summary>
  /// The first element is the header and every later element is one slot record, so an empty list
  /// returns false. The header's count must lie between 0 and the slot array length, and each
  /// record's slot number must be below that count. The local supported count is only ever raised
  /// to the header count, never lowered.
  /// </summary>
  [return: MarshalAs( UnmanagedType.U1 )]
  private bool ParseStoreRecords(ArrayList file)
  {
    Exception error = null;
    int count;
    if(file.Count == 0)
      return false;

    int version = ParseStoreHeader((byte[])file[0], out count, ref error);
    if(!IsSupportedVersion(version) || count < 0 || count > mWaveformPackLicenseSlots.Length)
      throw new NativeLoadException(StatusCode.Unknown, sWaveformSlotDecodeFailed + "Unsupported store header.", error);

    for(int i = 1; i < file.Count; i++)
    {
      WaveformPackLicenseSlot slot = null;
      int slotNum = ParseStoreRecord(version, (byte[])file[i], ref slot, ref error);
      if(slotNum < 0 || slotNum >= count)
        throw new NativeLoadException(StatusCode.Unknown, sWaveformSlotDecodeFailed + string.Format("Record {0}.", i), error);
      MergeSlot(slotNum, slot);
    }

    if(mnSlotCountSupportedLocal < count)
      mnSlotCountSupportedLocal = count;
    return true;
  }

  /// <summary>
  /// The encryptor is shared by headers and records and is created on the first call.
  /// </summary>
  private byte[] EncryptHeader(byte[] header)
  {
    return EncodeBytes(header, mpEncryptor ??= pDesDecrypt.CreateEncryptor());
  }

  private byte[] EncryptRecord(byte[] record)
  {
    return EncodeBytes(record, mpEncryptor ??= pDesDecrypt.CreateEncryptor());
  }

  /// <summary>
  /// The decryptor is likewise created once and shared with DecryptBuffer.
  /// </summary>
  [return: MarshalAs( UnmanagedType.U1 )]
  private bool DecryptHeader(byte[] buffer, ref byte[] header)
  {
    return DecodeBytes(buffer, ref header, mpDecryptor ??= pDesDecrypt.CreateDecryptor());
  }

  [return: MarshalAs( UnmanagedType.U1 )]
  private bool DecryptBuffer(byte[] buffer, ref byte[] record)
  {
    return DecodeBytes(buffer, ref record, mpDecryptor ??= pDesDecrypt.CreateDecryptor());
  }
}
