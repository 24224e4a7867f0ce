// STAND-IN for the maker's licensing client (Keysight.Ccl.Licensing.Api.Full), which no registry serves.
// It stands for a machine with no licence installed and no licence server, and it always refuses:
// no feature is installed, none validates, and a checkout throws LicenseException. Nothing makes it grant one.
// Only the members that SourceWaveformServices calls are here.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace Keysight.Ccl.Licensing.Api.Full
{
    public class AgilentLicense
    {
        public string Feature { get; private set; }
    }

    public enum CheckoutsSharedBy
    {
    }

    public class LicenseServerConnectionEventArgs : EventArgs
    {
    }

    public class LicenseServerConnectionFailureException : Exception
    {
    }

    public static class AgilentLicenseProvider
    {
        public delegate void LicenseExpiredCallback(AgilentLicense license);
        public delegate void LicenseInstalledCallback(AgilentLicense license);
        public delegate void LicenseRemovedCallback(AgilentLicense license);
        public delegate void TimeRollbackDetectedCallback();

        public static event LicenseExpiredCallback LicenseExpiredEvent;
        public static event LicenseInstalledCallback LicenseInstalledEvent;
        public static event LicenseRemovedCallback LicenseRemovedEvent;
        public static event TimeRollbackDetectedCallback TimeRollbackEvent;
        public static event EventHandler<LicenseServerConnectionEventArgs> ServerConnectionLost;
        public static event EventHandler<LicenseServerConnectionEventArgs> ServerConnectionRestored;

        private static string hostId;

        // "<id>,<model>" of this machine.
        public static string HostId
        {
            get
            {
                if (hostId == null)
                {
                    Init();
                }
                return hostId;
            }
        }

        public static void Init()
        {
            hostId = Environment.MachineName + "," + RuntimeInformation.OSArchitecture;
        }

        // Ends the session: the callbacks registered with it are dropped.
        public static void Finish()
        {
            hostId = null;
            LicenseExpiredEvent = null;
            LicenseInstalledEvent = null;
            LicenseRemovedEvent = null;
            TimeRollbackEvent = null;
            ServerConnectionLost = null;
            ServerConnectionRestored = null;
        }

        // No licence is installed on this machine.
        public static IEnumerable<AgilentLicense> InstalledFeatureDefinitions()
        {
            return new List<AgilentLicense>();
        }

        public static bool TryValidate(string feature, string version)
        {
            return false;
        }

        public static void CheckOut(string feature, string version, int count, CheckoutsSharedBy sharedBy)
        {
            throw new LicenseException(typeof(AgilentLicense), null,
                "No licence for " + feature + " is installed and no licence server is reachable.");
        }

        public static void CheckIn(string feature)
        {
            throw new LicenseException(typeof(AgilentLicense), null, feature + " is not checked out.");
        }
    }
}
