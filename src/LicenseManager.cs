/*
 * Reports the feature names of the licences in shareFeatures and keeps the checked-out list
 * matching them; licence events forward to release, add, remove or refresh calls.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Keysight.Ccl.Licensing.Api.Full;

internal partial class LicenseManager
{
   /// <summary>
   /// The feature names of the valid licences.
   /// </summary>
   public List<string> GetTypeNames()
   {
      List<string> names = new List<string>();
      // A null shareFeatures gives an empty list rather than an error.
      if (null != shareFeatures)
      {
         foreach (AgilentLicense license in shareFeatures)
         {
            names.Add(license.Feature);
         }
      }
      return names;
   }

   private List<string> GetShareFeatureNames()
   {
      return GetTypeNames();
   }

   private bool IsFileEvaluate()
   {
      // True as soon as at least one valid licence is present.
      return GetShareFeatureNames().Count > 0;
   }

   /// <summary>
   /// Re-reads the valid licences and checks in the features that are no longer among them.
   /// </summary>
   private void RefreshCheckouts()
   {
      shareFeatures = Module1.GetValidLicenses();
      List<string> features = GetShareFeatureNames();
      // The loop runs backwards so that RemoveAt does not shift entries not yet visited.
      for (int i = checkedOutShareList.Count - 1; i >= 0; i--)
      {
         if (!features.Contains(checkedOutShareList[i]))
         {
            // A LicenseException from the check-in is ignored, so the entry is still removed.
            try
            {
               AgilentLicenseProvider.CheckIn(checkedOutShareList[i]);
            }
            catch (LicenseException)
            {
            }
            checkedOutShareList.RemoveAt(i);
         }
      }
   }

   private void OnLicenseExpired(AgilentLicense license)
   {
      ReleaseLicense(license);
   }

   private void OnLicenseInstalled(AgilentLicense license)
   {
      AddLicense(license);
   }

   private void OnLicenseRemoved(AgilentLicense license)
   {
      RemoveLicense(license);
   }

   private void OnTimeRollBack()
   {
      Refresh();
   }
}
