/*
 * Holds a Mutex for the length of a using block: the constructor waits for it and Dispose releases
 * it, which must happen on the thread that acquired it.
 */
using System;
using System.Threading;

internal class MutexLock : IDisposable
{
   private Mutex mutex;

   public MutexLock(Mutex mutex)
   {
      this.mutex = mutex;
      this.mutex.WaitOne();
   }

   private void Release()
   {
      mutex.ReleaseMutex();
   }

   protected virtual void ReleaseResources(bool disposing)
   {
      if (disposing)
      {
         this.Release();
      }
   }

   public void Dispose()
   {
      this.ReleaseResources(true);
      GC.SuppressFinalize(this);
   }
}
