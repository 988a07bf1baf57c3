/*
 * Holds the progress counters, transfer state and request and response details of one multipart
 * upload part as public fields, with no methods and no locking; TransferState uses the
 * UploadOperation.StateEnum type from SprightlySoftAWS.S3.
 */
using System.Collections.Generic;
using SprightlySoftAWS.S3;

namespace S3Sync
{
    // The state of one part of a multipart upload, kept by the thread that sends it.
    class MultipartThreadObject
    {
        #region Fields
        public int MultipartIndex;
        public bool MultipartThreadInProgress;
        /// <summary>
        /// Starts as an empty string rather than null, like LogData, so reading either before any
        /// assignment gives "" while the other reference fields give null.
        /// </summary>
        public string Message = "";
        public long BytesTransfered;
        public long BytesTotal;
        public double CurrentKBpsSpeed;
        public UploadOperation.StateEnum TransferState;

        public string RequestURL;
        public string RequestMethod;
        public Dictionary<string, string> RequestHeaders;
        public bool RetBool;
        public int ErrorNumber;
        public string ErrorDescription;
        public string LogData = "";
        public int ResponseStatusCode;
        public string ResponseStatusDescription;
        public Dictionary<string, string> ResponseHeaders;
        public string ResponseString;
        #endregion
    }
}
