/*
 * Plain data holder pairing a long Size with a string ETag.
 */
using System.Security.Cryptography;
using SprightlySoftAWS.S3;



namespace S3Sync
{
        class BucketItemObject
        {
        #region Fields
            public long Size;
            public string ETag;
        #endregion

        }
}
