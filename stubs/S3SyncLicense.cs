// Stand-in for S3 Sync's license key validator, which is the vendor's own and cannot be had here.
// It is compiled into S3Sync.exe and refuses every key: it never answers 1 (valid), so Main logs
// "***Error, the LicenseKey is not valid." and the sync does not start. No key, setting or date
// gets past it.
using System;

namespace S3Sync
{
    internal static class S3SyncLicense
    {
        // The vendor's answer codes that Main knows: 1 valid, 4402 expired, 4403 wrong version.
        internal const int LicenseKeyNotValid = 4401;

        internal static int ValidateLicenseKey(string LicenseKey, ref string UserName, ref DateTime ExpirationDateTime)
        {
            UserName = "";
            ExpirationDateTime = DateTime.MinValue;
            return LicenseKeyNotValid;
        }
    }
}
