using System;
using System.Runtime.Serialization;

namespace SourceWaveformServices
{
    /// <summary>
    /// Only status, ID, name and lock time are serialized. The trial fields live only in memory.
    /// </summary>
    [Serializable]
    public class WaveformPackLicenseSlot
    {
        /// <summary>
        /// the status of this soft panel
        /// </summary>
        WaveformSlotStatus status;

        //
        // These members are serialized
        //

        /// <summary>
        /// unique identifier for this soft panel type
        /// </summary>
        UInt32 waveformId;
        /// <summary>
        /// name of this soft panel type
        /// </summary>
        String waveformName;

        /// <summary>
        /// the date and time this slot was locked
        /// </summary>
        DateTime timeLocked;

        //
        // These memebrs are NOT serialized
        //

        /// <summary>
        /// the timestamp whenever the trial time or locked time was updated
        /// </summary>
        DateTime trialTimeLastWrite;
        /// <summary>
        /// the remaining trial time allowed for this soft panel
        /// </summary>
        TimeSpan trialTimeRemaining;


        /// <summary>
        /// constructor for serialization
        /// </summary>
        /// <param name="info">hash table of serlized data</param>
        /// <param name="context">description of the source of this serialized data</param>
        public WaveformPackLicenseSlot(
            SerializationInfo info,
            StreamingContext context
            )
        {
            // These keys must match GetObjectData exactly. GetValue throws if a key is missing,
            // and the casts throw if a stored type differs. The trial fields are not set here, so
            // they keep their defaults (DateTime.MinValue and zero), unlike the other
            // constructors, which use MaxValue.
            status
                = (WaveformSlotStatus)info.GetValue(
                "WaveformLicenseSlot+Status", typeof(WaveformSlotStatus));

            waveformId = (UInt32)info.GetValue(
                "WaveformLicenseSlot+WaveformID", typeof(UInt32));
            waveformName = (String)info.GetValue(
                "WaveformLicenseSlot+WaveformName", typeof(String));

            timeLocked = (DateTime)info.GetValue(
                "WaveformLicenseSlot+TimeLocked", typeof(DateTime));
        }

        /// <summary>
        /// constructor for locked slots
        /// </summary>
        /// <param name="status">the status of this slot</param>
        /// <param name="id">unique identifier for this soft panel type</param>
        /// <param name="name">name of this soft panel type</param>
        /// <param name="time">the time this slot was locked</param>
        public WaveformPackLicenseSlot(
            WaveformSlotStatus status,
            UInt32 id,
            String name,
            DateTime time)
        {
            this.status = status;
            this.waveformId = id;
            this.waveformName = name;
            this.timeLocked = time;
            // MaxValue marks trial time that has never been written, and no trial time remains.
            this.trialTimeLastWrite = DateTime.MaxValue;
            this.trialTimeRemaining = TimeSpan.Zero;
        }

        /// <summary>
        /// constructor for an empty slot
        /// </summary>
        public WaveformPackLicenseSlot()
        {
            this.status = WaveformSlotStatus.NotLicensed;
            this.waveformId = 0;
            this.waveformName = String.Empty;
            // MaxValue here stands for "never locked". ID 0 and an empty name mark the slot as
            // unused.
            this.timeLocked = DateTime.MaxValue;
            this.trialTimeLastWrite = DateTime.MaxValue;
            this.trialTimeRemaining = TimeSpan.Zero;
        }


        /// <summary>
        /// Get/Set method for the status of the license slot
        /// </summary>
        public WaveformSlotStatus Status
        {
            get
            {
                return this.status;
            }
            set
            {
                this.status = value;
            }
        }

        /// <summary>
        /// Get/Set method for the soft panel ID of the license slot
        /// </summary>
        public uint WaveformId
        {
            get
            {
                return this.waveformId;
            }
            set
            {
                this.waveformId = value;
            }
        }

        /// <summary>
        /// Get/Set method for the soft panel type name of the license slot
        /// </summary>
        public string WaveformName
        {
            get
            {
                return this.waveformName;
            }
            set
            {
                this.waveformName = value;
            }
        }

        /// <summary>
        /// Get/Set method for the time the slot was locked
        /// </summary>
        public DateTime TimeLocked
        {
            get
            {
                return this.timeLocked;
            }
            set
            {
                this.timeLocked = value;
            }
        }

        /// <summary>
        /// Get/Set method for the time the last write was performed on the trial time
        /// </summary>
        public DateTime TrialTimeLastWrite
        {
            get
            {
                return this.trialTimeLastWrite;
            }
            set
            {
                this.trialTimeLastWrite = value;
            }
        }

        /// <summary>
        /// Get/Set method for the remaining trial time
        /// </summary>
        public TimeSpan TrialTimeRemaining
        {
            get
            {
                return this.trialTimeRemaining;
            }
            set
            {
                this.trialTimeRemaining = value;
            }
        }


        /// <summary>
        /// serialize this license data
        /// </summary>
        /// <param name="info">hash table of serialized data</param>
        /// <param name="context">description of the destination for this serialized data</param>
        public void GetObjectData(
            SerializationInfo info,
            StreamingContext context)
        {
            // The key names, including the "WaveformLicenseSlot+" prefix, must stay in step with
            // the deserialization constructor. Renaming one breaks reading of stored data.
            info.AddValue("WaveformLicenseSlot+Status", status);

            info.AddValue("WaveformLicenseSlot+WaveformID", waveformId);
            info.AddValue("WaveformLicenseSlot+WaveformName", waveformName);

            DateTime time = timeLocked;
            info.AddValue("WaveformLicenseSlot+TimeLocked", time);
        }

        /// <summary>
        /// generate a string representation of this license data
        /// </summary>
        /// <returns>human-readable string describing this license data</returns>
        public override string ToString()
        {
            // Dates use the current culture's short formats, so the text varies by machine. An
            // unlocked slot shows the last representable day.
            return String.Format("{0}, {1} {2}, {3}, {4}",
                this.status,
                this.timeLocked.ToShortDateString(),
                this.timeLocked.ToShortTimeString(),
                this.waveformId,
                this.waveformName);
        }

        /// <summary>
        /// this license allows the waveform play only for Trail or Locked licenses
        /// </summary>
        /// <param name="waveformId">the waveform ID to check licensing for</param>
        /// <returns>whether the license status allows playing of this waveform ID</returns>
        public bool AllowWaveformPlay(uint waveformId)
        {
            // Play needs a matching ID and a Trial or Locked status. NotLicensed and any other
            // status are refused even when the ID matches, and remaining trial time is not checked
            // here.
            return (this.waveformId == waveformId &&
                (this.status == WaveformSlotStatus.Trial || this.status == WaveformSlotStatus.Locked)) ? true : false;
        }

    }
}
