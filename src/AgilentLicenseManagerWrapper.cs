/*
 * Wraps the Keysight licensing provider in a process-wide singleton that tracks which shared
 * features this process has checked out. Initialize stores the mode flags and builds the instance
 * through GetInstance. The constructor may initialize the provider, then subscribes to provider
 * events and loads the valid license list. Shutdown disposes the instance, which checks every
 * tracked feature back in. Every public operation serializes on the static SyncMutex, which the
 * owning thread may reacquire, so Initialize can call GetInstance and IsAvailable while already
 * holding it. Server connection events check features in and mark the manager inactive, then
 * refresh checkouts when the connection returns.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Security;
using System.Threading;
using Keysight.Ccl.Licensing.Api.Full;

internal partial class LicenseManager : IDisposable
{
   /// <summary>
   /// Shared by every lock in the class; a Mutex is recursive for its owning thread, which lets
   /// locked methods call other locked methods without deadlocking.
   /// </summary>
   public static Mutex SyncMutex = new Mutex();
   private static bool _gKeepAlive = false;

   private static LicenseManager instance = null; // use for singleton

   private static bool _gPermitHandle = false;  //  set True if ServerMode is True
   /// <summary>
   /// Passed as the constructor's second argument when the instance is built, and read again in
   /// Finish, where true shuts the provider down rather than only unsubscribing.
   /// </summary>
   private static bool _gPermitFinish = false;

   private IEnumerable<AgilentLicense> shareFeatures;
   /// <summary>
   /// Names of features this instance checked out; it is set to null when the constructor fails on
   /// one of the specific license, argument, connection or security exceptions.
   /// </summary>
   private List<String> checkedOutShareList;
   private bool activeOk;
   /// <summary>
   /// In server mode set from IsFileEvaluate, cleared on connection loss; IsServerConnected reports
   /// it.
   /// </summary>
   private bool canShareFeature = false;
   /// <summary>
   /// Set by CloseLicensing so that Finish runs through Dispose at most once.
   /// </summary>
   private bool finalizeFlag;

   static public LicenseManager GetInstance()
   {
      using (new MutexLock(SyncMutex))
      {
         if (null == instance)
         {
            // Uses the flags stored by Initialize, so calling GetInstance before Initialize builds
            // an instance with both flags false.
            instance = new LicenseManager(_gPermitHandle, _gPermitFinish);
         }
         return instance;
      }
   }

   public void ReleaseLicense(AgilentLicense license)
   {
      using (new MutexLock(SyncMutex))
      {
         // ReleaseLicense, RemoveLicense and AddLicense behave like Refresh: each refreshes the
         // checkout state while holding the lock.
         RefreshCheckouts();
      }
   }

   public void RemoveLicense(AgilentLicense license)
   {
      using (new MutexLock(SyncMutex))
      {
         RefreshCheckouts();
      }
   }

   public void AddLicense(AgilentLicense license)
   {
      using (new MutexLock(SyncMutex))
      {
         RefreshCheckouts();
      }
   }

   public void Refresh()
   {
      using (new MutexLock(SyncMutex))
      {
         RefreshCheckouts();
      }
   }

   public string GetHostId()
   {
      string res;
      // Reads activeOk without taking the lock; an inactive manager returns an empty string
      // instead of querying the provider.
      if (activeOk)
      {
         res = AgilentLicenseProvider.HostId;
      }
      else
      {
         res = "";
      }
      return res;
   }

   public List<string> GetCheckedOut()
   {
      using (new MutexLock(SyncMutex))
      {
         // Returns the live list object the manager mutates, so callers see later checkouts and
         // the Clear done by CheckinShareAll.
         return checkedOutShareList;
      }
   }

   /// <summary>
   /// Checks out the feature if it is not checked out yet and is one of the share features.
   /// </summary>
   /// <param name="subKey"> The target license name. </param>
   /// <param name="checkedOutVol"> Number of licenses to check out. </param>
   /// <returns> true if the feature is checked out. </returns>
   public bool TryCheckOut(string subKey, int checkedOutVol)
   {
      bool res = false;
      using (new MutexLock(SyncMutex))
      {
         // A feature already recorded counts as success without contacting the provider, so
         // repeated calls never check the same feature out twice.
         if (null != checkedOutShareList && checkedOutShareList.Contains(subKey))
         {
            return true;
         }
         try
         {
            List<string> features = GetShareFeatureNames();
            if (features.Contains(subKey))
            {
               // The name is added only after CheckOut returns, so a throwing checkout leaves the
               // list unchanged and the method returns false through the catch blocks.
               AgilentLicenseProvider.CheckOut(subKey, "0.0", checkedOutVol, (CheckoutsSharedBy)0x4000);
               res = true;
               checkedOutShareList.Add(subKey);
            }
            else
               res = false;
         }
         catch (LicenseException)
         {
         }
         catch (Exception)
         {
         }
      }
      return res;
   }

   public bool IsAvailable()
   {
      using (new MutexLock(SyncMutex))
      {
         return this.activeOk;
      }
   }

   // this static bool is set true once the instance has been requested through Initialize
   private static bool InstSucceed = false;

   public static bool Initialize(bool serverMode, bool permitFinish, bool useKeepalive)
   {
      using (new MutexLock(SyncMutex))
      {
         // A second Initialize before Shutdown returns false and leaves the existing instance and
         // flags untouched.
         if (InstSucceed)
            return false;
         // The flags must be stored before GetInstance, because the constructor only sees them at
         // that moment.
         _gPermitHandle = serverMode;
         _gPermitFinish = permitFinish;
         LicenseManager agilnLicense = LicenseManager.GetInstance();
         _gKeepAlive = useKeepalive;
         // Marked initialized even when the instance reports unavailable, so Shutdown can still
         // dispose it.
         InstSucceed = true;
         if (agilnLicense == null || !agilnLicense.IsAvailable())
            return false;
         return true;
      }
   }

   public static bool Shutdown(bool permitFinish)
   {
      using (new MutexLock(SyncMutex))
      {
         // Without a prior Initialize there is nothing to release, so false is returned.
         if (false == InstSucceed)
            return false;
         // Set before Dispose because Finish reads it to choose between calling provider Finish
         // and only unsubscribing events.
         _gPermitFinish = permitFinish;
         IDisposable disposable = instance;
         if (null != disposable)
         {
            disposable.Dispose();
         }
         instance = null;
         InstSucceed = false;  // must at last its mean it has been released already 
      }
      return true;
   }

   public bool IsServerConnected()
   {
      using (new MutexLock(SyncMutex))
      {
         return this.canShareFeature;
      }
   }

   /// <summary>
   /// Constructor
   /// </summary>
   /// <param name="serverMode"> if it's true the license server connection is handled </param>
   /// <param name="keepAlive"> if it's true the license provider is initialized </param>
   private LicenseManager(bool serverMode, bool keepAlive)
   {
      try
      {
         canShareFeature = false;
         // Init runs only when the second argument is true; GetInstance supplies _gPermitFinish in
         // that position.
         if (keepAlive)
         {
            AgilentLicenseProvider.Init();
         }
         AgilentLicenseProvider.LicenseExpiredEvent += new AgilentLicenseProvider.LicenseExpiredCallback(OnLicenseExpired);
         AgilentLicenseProvider.LicenseInstalledEvent += new AgilentLicenseProvider.LicenseInstalledCallback(OnLicenseInstalled);
         AgilentLicenseProvider.LicenseRemovedEvent += new AgilentLicenseProvider.LicenseRemovedCallback(OnLicenseExpired);
         AgilentLicenseProvider.TimeRollbackEvent += new AgilentLicenseProvider.TimeRollbackDetectedCallback(OnTimeRollBack);
         shareFeatures = Module1.GetValidLicenses();
         this.checkedOutShareList = new List<string>();
         // Connection events are subscribed only in server mode, matching the _gPermitHandle check
         // in Finish that removes them.
         if (serverMode)
         {
            AgilentLicenseProvider.ServerConnectionLost += new EventHandler<LicenseServerConnectionEventArgs>(OnServerConnectionLost);
            AgilentLicenseProvider.ServerConnectionRestored += new EventHandler<LicenseServerConnectionEventArgs>(OnServerConnectionRestored);
            canShareFeature = IsFileEvaluate();
         }
         finalizeFlag = false;
         // Reached only when every step succeeded; each catch below clears state, logs to the
         // console and rethrows, so GetInstance does not store an instance whose constructor
         // failed.
         activeOk = true;
      }
      catch (LicenseException le)
      {
         this.checkedOutShareList = null;
         this.shareFeatures = null;
         activeOk = false;
         System.Console.Write("LicenseException occur, message is ");
         System.Console.WriteLine(le.Message);
         throw le;
      }
      catch (ArgumentException ae)
      {
         this.checkedOutShareList = null;
         this.shareFeatures = null;
         activeOk = false;
         System.Console.Write("ArgumentException occur, message is ");
         System.Console.WriteLine(ae.Message);
         throw ae;
      }
      catch (LicenseServerConnectionFailureException lsce)
      {
         this.checkedOutShareList = null;
         this.shareFeatures = null;
         activeOk = false;
         System.Console.Write("LicenseServerConnectionFailureException occur, message is ");
         System.Console.WriteLine(lsce.Message);
         throw lsce;
      }
      catch (SecurityException se)
      {
         this.checkedOutShareList = null;
         this.shareFeatures = null;
         activeOk = false;
         System.Console.Write("SecurityException occur, message is ");
         System.Console.WriteLine(se.Message);
         throw se;
      }
      catch (Exception e)
      {
         activeOk = false;
         System.Console.Write("Exception occur, message is ");
         System.Console.WriteLine(e.Message);
         throw e;
      }
   }

   private void CloseLicensing()
   {
      // The flag makes later Dispose calls skip Finish.
      if (false == finalizeFlag)
      {
         Finish();
         finalizeFlag = true;
      }
   }

   private void Finish()
   {
      Exception exc = null;
      try
      {
         // Shared features are checked in before any provider shutdown or event unsubscribing.
         this.CheckinShareAll();
         if (true == _gPermitHandle)
         {
            AgilentLicenseProvider.ServerConnectionLost -= new EventHandler<LicenseServerConnectionEventArgs>(OnServerConnectionLost);
            AgilentLicenseProvider.ServerConnectionRestored -= new EventHandler<LicenseServerConnectionEventArgs>(OnServerConnectionRestored);
         }
         if (true == _gPermitFinish)
         {
            AgilentLicenseProvider.Finish();
         }
         else
         {
            AgilentLicenseProvider.LicenseExpiredEvent -= new AgilentLicenseProvider.LicenseExpiredCallback(OnLicenseExpired);
            AgilentLicenseProvider.LicenseInstalledEvent -= new AgilentLicenseProvider.LicenseInstalledCallback(OnLicenseInstalled);
            AgilentLicenseProvider.LicenseRemovedEvent -= new AgilentLicenseProvider.LicenseRemovedCallback(OnLicenseRemoved);
            AgilentLicenseProvider.TimeRollbackEvent -= new AgilentLicenseProvider.TimeRollbackDetectedCallback(OnTimeRollBack);
         }
      }
      catch (Exception ex)
      {
         // Errors are captured and not rethrown, so disposal finishes without an exception
         // reaching the caller.
         exc = ex;
      }
   }

   private void OnServerConnectionLost(Object sender, LicenseServerConnectionEventArgs e)
   {
      using (new MutexLock(SyncMutex))
      {
         // Checks in and forgets every shared feature, so once the connection returns, features
         // must be checked out again through TryCheckOut.
         CheckinShareAll();
         activeOk = false;
         canShareFeature = false;
      }
   }
   private void OnServerConnectionRestored(Object sender, LicenseServerConnectionEventArgs e)
   {
      using (new MutexLock(SyncMutex))
      {
         // Refreshes checkouts before marking the manager active again.
         RefreshCheckouts();
         activeOk = true;
      }
   }
   private void CheckinShareAll()
   {
      int i = 0;
      // A LicenseException from one CheckIn is ignored so the remaining names are still attempted;
      // the list is emptied afterwards either way.
      while (i < checkedOutShareList.Count)
      {
         try
         {
            AgilentLicenseProvider.CheckIn(checkedOutShareList[i].ToString());
         }
         catch (LicenseException)
         {
         }
         i++;
      }
      checkedOutShareList.Clear();
      return;
   }

   protected virtual void DisposeResources(bool disposing)
   {
      // Dispose passes true and goes through CloseLicensing and its once-only flag; the false path
      // calls Finish directly.
      if (disposing)
      {
         CloseLicensing();
      }
      else
      {
         this.Finish();
      }
   }
   #region IDisposable メンバ
   public void Dispose()
   {
      this.DisposeResources(true);
      GC.SuppressFinalize(this);
   }

   #endregion
}
