/*
 * Holds the state of one whole-file transfer as public fields: the key name, lengths, progress,
 * state and multipart bookkeeping, plus request and response fields that match those of
 * MultipartThreadObject. When the transfer is multipart, each part's state goes in its own element
 * of MultipartThreadObjectArray.
 */
using System.Collections.Generic;
using SprightlySoftAWS.S3;

namespace S3Sync
{
    // The state of one upload or download thread, read by the progress lines and the transfer loop.
    class TransferThreadObject
    {
        #region Fields
        public string KeyName;
        public string Message = "";
        public int TransferIndex;
        public bool TransferThreadInProgress;
        public long FileLength;
        public long BytesTransfered;
        public long BytesTotal;
        public double CurrentKBpsSpeed;
        public UploadOperation.StateEnum TransferState;

        public bool IsMultipartUpload;
        public bool MultipartInitialized;
        public int MultipartCount;
        public int MultipartRemaining;
        /// <summary>
        /// Null until assigned, and nothing in this class ties its length to MultipartCount or
        /// keeps MultipartRemaining in step with its elements.
        /// </summary>
        public MultipartThreadObject[] MultipartThreadObjectArray;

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
