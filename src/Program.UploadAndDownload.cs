/*
 * Moves one item at a time between the local disk and an S3 bucket. UploadItem sends a file or a
 * folder, DownloadItem fetches one, and CreateLocalFolders makes missing local folders and records
 * them in the local current-state dictionary. A file larger than MultipartPartSizeBytes, with
 * UseMultipartUpload on, goes through S3 multipart upload: find or start an upload for the key,
 * list the parts already there, check them by MD5, queue the rest, run them on per-slot
 * BackgroundWorkers, then post the completion XML. The caller passes a ThreadIndex, and each
 * method writes its progress and last request outcome into that entry of
 * UploadTransferThreadsArray or DownloadTransferThreadsArray; part workers report through their
 * MultipartThreadObjectArray slot. Shared state is guarded by UploadThreadsLockObject and
 * LogLockObject, and on success the passed property dictionaries receive ETag, size and time
 * values.
 */
using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;
using System.IO;
using System.Threading;
using System.Xml;
using System.Resources;
using System.Security.Cryptography;
using System.Globalization;
using System.Collections;
using System.ComponentModel;
using SprightlySoftAWS;
using SprightlySoftAWS.S3;
using ServiceStack.Text;
using System.Runtime.Serialization;
using Alphaleonis.Win32.Filesystem;

namespace S3Sync
{
    internal partial class Program
    {
        /// <summary>
        /// Uploads one local file or folder to KeyName and returns true on success, or false with
        /// ResponseErrorMessage set; a part missing at completion throws instead. Log text from
        /// each request is appended to MultipartUploadLogData. A folder becomes an empty PUT. A
        /// file up to MultipartPartSizeBytes, or any file when UseMultipartUpload is off, goes in
        /// one PUT. Larger files use multipart upload and can resume an unfinished upload for the
        /// same key. NewRemotePropertiesDictionary gets LastModified, ETag and Size only on the
        /// folder and single-PUT paths.
        /// </summary>
        private static bool UploadItem(string KeyName, string LocalFile, int ThreadIndex, Dictionary<string, object> LocalPropertiesDictionary, ref Dictionary<string, object> NewRemotePropertiesDictionary, ref string MultipartUploadLogData, ref string ResponseErrorMessage, ref int ErrorNumber)
        {
            bool BoolRet = true;

            REST MyREST = new REST();
            Helper MyS3Helper = new Helper();
            CalculateHash MyCalculateHash = new CalculateHash();

            string MD5Base64, SHA256Base64;
            string ETag = "";

            // Built with AllowLongPaths; the local file and folder metadata in this method is read
            // through it.
            FileSystemCaller MyFileSystemCaller = new FileSystemCaller(AllowLongPaths);

            string RequestURL;
            string RequestMethod;
            bool RetBool;

            string ErrorDescription = "";
            Dictionary<string, string> RequestHeaders = new Dictionary<string, string>();
            int ResponseStatusCode = 0;
            string ResponseStatusDescription = "";
            Dictionary<string, string> ResponseHeaders = new Dictionary<string, string>();
            string ResponseString = "";
            string LogData = "";

            string UploadId = "";
            string PartNumberMarker;
            Dictionary<string, string> Headers;

            string PostXML;

            // Cleared first so the caller receives only this item's log, built up request by
            // request.
            MultipartUploadLogData = "";
            DateTime ContentLastModified;
            XmlDocument XmlDoc;
            XmlNamespaceManager NamespaceManager;
            XmlNode XmlNodeTemp;
            XmlNodeList XmlNodeListPartList;

            // Becomes the 1-based part number while parts are queued; after that loop it equals
            // the number of parts.
            int PartCounter = 0;

            // Every call replaces this thread's part slots with MultipartThreads fresh objects,
            // even for folders and single PUTs, so the slot scans below only see results from this
            // item.
            UploadTransferThreadsArray[ThreadIndex].MultipartThreadObjectArray = new MultipartThreadObject[MultipartThreads];
            for (int Counter = 0; Counter < MultipartThreads; Counter++)
            {
                UploadTransferThreadsArray[ThreadIndex].MultipartThreadObjectArray[Counter] = new MultipartThreadObject();
            }

            // The PUT has no body, so S3 stores an empty object under KeyName, and the method
            // returns inside this branch without reaching the file logic below.
            if (LocalFile.EndsWith(LocalFolderDelimiter)) //this is a folder, so create a virtual folder in S3.
            {
                UploadTransferThreadsArray[ThreadIndex].Message = "Creating S3 folder.";
                Headers = new Dictionary<string, string>();

                // Times are stored as decimal FILETIME ticks in UTC, the form DownloadItem parses
                // with DateTime.FromFileTime when it restores file times.
                if (SaveTimestampsInMetadata)
                {
                    Headers.Add("x-amz-meta-local-date-modified", MyFileSystemCaller.DirectoryInfoLastWriteTime(LocalFile).ToFileTimeUtc().ToString());
                    Headers.Add("x-amz-meta-local-date-created", MyFileSystemCaller.DirectoryInfoCreationTime(LocalFile).ToFileTimeUtc().ToString());
                }

                // User headers are added after the timestamps; a key repeated from above makes
                // Dictionary.Add throw ArgumentException.
                foreach (KeyValuePair<string, string> MyKVP in UploadHeadersDictionary)
                {
                    Headers.Add(MyKVP.Key, MyKVP.Value);
                }

                RequestURL = MyREST.BuildS3RequestURL(UseSSL, RequestEndpoint, BucketName, KeyName, "");
                RequestMethod = "PUT";
                // The ref parameters carry the results back. RequestHeaders is filled by the call
                // and is read below for the timestamp header.
                RetBool = MakeS3Request(AWSAccessKeyId, AWSSecretAccessKey, BucketName, RequestURL, RequestMethod, Headers, "", S3ErrorRetries, ref ErrorNumber, ref ErrorDescription, ref LogData, ref RequestHeaders, ref ResponseStatusCode, ref ResponseStatusDescription, ref ResponseHeaders, ref ResponseString);
                MultipartUploadLogData += LogData;
                if (RetBool == true)
                {
                    // HTTP Date headers use English day and month names, so they are parsed with
                    // an en-US format instead of the current culture. The parsed time is converted
                    // to UTC and stored in ISO 8601 form as the remote LastModified, taken from
                    // this response.
                    DateTimeFormatInfo FormatProvider = new System.Globalization.CultureInfo("en-US", false).DateTimeFormat;
                    ContentLastModified = Convert.ToDateTime(ResponseHeaders["Date"], FormatProvider);
                    NewRemotePropertiesDictionary["LastModified"] = FormatDateISO8601(ContentLastModified.ToUniversalTime());
                    // S3 returns the ETag wrapped in double quotes; they are removed before the
                    // value is stored.
                    NewRemotePropertiesDictionary["ETag"] = ResponseHeaders["ETag"].Replace("\"", "");
                    NewRemotePropertiesDictionary["Size"] = 0;

                    // The header is present only when SaveTimestampsInMetadata added it, and its
                    // string is parsed back to the FILETIME number.
                    if (RequestHeaders.ContainsKey("x-amz-meta-local-date-modified"))
                    {
                        NewRemotePropertiesDictionary.Add("LocalDateModified", Convert.ToInt64(RequestHeaders["x-amz-meta-local-date-modified"]));
                    }
                }
                else
                {
                    ResponseErrorMessage = FormatErrorData(RequestURL, RequestMethod, RequestHeaders, ResponseStatusCode, ResponseStatusDescription, ResponseHeaders, ResponseString, ErrorNumber, ErrorDescription);
                    BoolRet = false;
                }
                return BoolRet;
            }

            // From here on LocalFile is a file. Its length decides between a single PUT and
            // multipart and is also published on the thread entry.
            Int64 FileLength = MyFileSystemCaller.FileInfoLength(LocalFile);
            UploadTransferThreadsArray[ThreadIndex].FileLength = FileLength;

            Headers = new Dictionary<string, string>();
            // Content-Type comes from the lower-cased extension. A user mapping wins over the
            // built-in table, and with no match in either the header is left out.
            string UploadFileExtension = MyFileSystemCaller.GetExtension(LocalFile).ToLower();
            if (UserContentTypes.ContainsKey(UploadFileExtension))
            {
                Headers.Add("Content-Type", UserContentTypes[UploadFileExtension]);
            }
            else if (ContentTypesDictionary.ContainsKey(UploadFileExtension))
            {
                Headers.Add("Content-Type", ContentTypesDictionary[UploadFileExtension]);
            }

            if (SaveTimestampsInMetadata)
            {
                // Same FILETIME UTC encoding as for folders. The modified value uses the same
                // write time that the cached ETag check below compares against.
                Headers.Add("x-amz-meta-local-date-modified", MyFileSystemCaller.FileInfoLastWriteTime(LocalFile).ToFileTimeUtc().ToString());
                Headers.Add("x-amz-meta-local-date-created", MyFileSystemCaller.FileInfoCreationTime(LocalFile).ToFileTimeUtc().ToString());
            }

            foreach (KeyValuePair<string, string> KVP in UploadHeadersDictionary)
            {
                Headers.Add(KVP.Key, KVP.Value);
            }

            // A cached whole-file ETag from the local properties is reused only if the stored
            // Modified value equals the file's current write time in FILETIME UTC, the form
            // DownloadItem stores. Otherwise ETag stays empty and is computed later only where a
            // path needs it.
            if (LocalPropertiesDictionary.ContainsKey("ETag"))
            {
                if (Convert.ToInt64(LocalPropertiesDictionary["Modified"]) == MyFileSystemCaller.FileInfoLastWriteTime(LocalFile).ToFileTimeUtc())
                {
                    ETag = (string)LocalPropertiesDictionary["ETag"];
                }
            }

            // The file must be strictly larger than one part. A file of exactly
            // MultipartPartSizeBytes goes in a single PUT, so a multipart upload always has at
            // least two parts.
            if ((FileLength > MultipartPartSizeBytes) && (UseMultipartUpload == true))
            {
                UploadTransferThreadsArray[ThreadIndex].IsMultipartUpload = true;
                // The part count is the ceiling of FileLength / MultipartPartSizeBytes. For
                // example, 12,000,000 bytes with 5,242,880-byte parts gives ceil(2.29) = 3.
                UploadTransferThreadsArray[ThreadIndex].MultipartCount = (int)Math.Ceiling(Convert.ToDouble(FileLength) / Convert.ToDouble(MultipartPartSizeBytes));

                // S3 accepts at most 10,000 parts per upload, so the item fails here, with a
                // message giving both sizes, before any request is made.
                if (UploadTransferThreadsArray[ThreadIndex].MultipartCount > 10000)
                {
                    ResponseErrorMessage = "The number of parts will exceed 10,000.  Increase the MultipartPartSizeBytes to decrease the number of parts.  File size=" + FileLength + "  MultipartPartSizeBytes=" + MultipartPartSizeBytes;
                    BoolRet = false;
                }

                if (BoolRet == true)
                {
                    UploadTransferThreadsArray[ThreadIndex].Message = "Checking if mulipart upload exists.";
                    // An empty key with ?uploads lists the multipart uploads in progress in the
                    // bucket. The first entry whose Key equals KeyName supplies the UploadId to
                    // resume.
                    RequestURL = MyREST.BuildS3RequestURL(UseSSL, RequestEndpoint, BucketName, "", "?uploads");
                    RequestMethod = "GET";
                    RetBool = MakeS3Request(AWSAccessKeyId, AWSSecretAccessKey, BucketName, RequestURL, RequestMethod, null, "", S3ErrorRetries, ref ErrorNumber, ref ErrorDescription, ref LogData, ref RequestHeaders, ref ResponseStatusCode, ref ResponseStatusDescription, ref ResponseHeaders, ref ResponseString);
                    MultipartUploadLogData += LogData;

                    // After each step the last request's details are copied into this thread's
                    // entry, so code reading that entry sees the most recent request while later
                    // steps run.
                    UploadTransferThreadsArray[ThreadIndex].RequestURL = RequestURL;
                    UploadTransferThreadsArray[ThreadIndex].RequestMethod = RequestMethod;
                    UploadTransferThreadsArray[ThreadIndex].RequestHeaders = RequestHeaders;
                    UploadTransferThreadsArray[ThreadIndex].RetBool = RetBool;
                    UploadTransferThreadsArray[ThreadIndex].ErrorNumber = ErrorNumber;
                    UploadTransferThreadsArray[ThreadIndex].ErrorDescription = ErrorDescription;
                    UploadTransferThreadsArray[ThreadIndex].LogData = LogData;
                    UploadTransferThreadsArray[ThreadIndex].ResponseStatusCode = ResponseStatusCode;
                    UploadTransferThreadsArray[ThreadIndex].ResponseStatusDescription = ResponseStatusDescription;
                    UploadTransferThreadsArray[ThreadIndex].ResponseHeaders = ResponseHeaders;
                    UploadTransferThreadsArray[ThreadIndex].ResponseString = ResponseString;
                    if (RetBool == true)
                    {
                        XmlDoc = new XmlDocument();
                        XmlDoc.LoadXml(ResponseString);

                        NamespaceManager = new XmlNamespaceManager(XmlDoc.NameTable);
                        // S3 responses are in this namespace, so every XPath here maps the amz
                        // prefix to it; names without the prefix would match nothing.
                        NamespaceManager.AddNamespace("amz", "http://s3.amazonaws.com/doc/2006-03-01/");

                        XmlNodeListPartList = XmlDoc.SelectNodes("amz:ListMultipartUploadsResult/amz:Upload", NamespaceManager);
                        foreach (XmlNode Node in XmlNodeListPartList)
                        {
                            XmlNodeTemp = Node.SelectSingleNode("amz:Key", NamespaceManager);
                            // Only an exact key match counts, and the loop stops at the first one.
                            if (XmlNodeTemp.InnerText == KeyName)
                            {
                                XmlNodeTemp = Node.SelectSingleNode("amz:UploadId", NamespaceManager);
                                UploadId = XmlNodeTemp.InnerText;
                                break;
                            }
                        }

                    }
                    else
                    {
                        ResponseErrorMessage = FormatErrorData(RequestURL, RequestMethod, RequestHeaders, ResponseStatusCode, ResponseStatusDescription, ResponseHeaders, ResponseString, ErrorNumber, ErrorDescription);
                        BoolRet = false;
                    }
                }

                if (BoolRet == true)
                {
                    // An empty UploadId means no upload was found to resume, so a new one is
                    // started with the full header set (Content-Type, timestamps, user headers). A
                    // resumed upload keeps the headers it was started with.
                    if (UploadId == "")
                    {
                        UploadTransferThreadsArray[ThreadIndex].Message = "Initiating multipart upload.";
                        // S3's ETag for a multipart object is not a plain digest of the file, so
                        // the locally computed ETag is kept in x-amz-meta-multipart-etag. A
                        // still-valid cached ETag from above avoids reading the whole file again.
                        if (SaveETagInMetadataForMultipart)
                        {
                            if (ETag == "")
                            {
                                ETag = MyCalculateHash.CalculateETagFromFile(LocalFile);
                            }
                            Headers.Add("x-amz-meta-multipart-etag", ETag);
                        }

                        RequestURL = MyREST.BuildS3RequestURL(UseSSL, RequestEndpoint, BucketName, KeyName, "?uploads");
                        RequestMethod = "POST";
                        RetBool = MakeS3Request(AWSAccessKeyId, AWSSecretAccessKey, BucketName, RequestURL, RequestMethod, Headers, "", S3ErrorRetries, ref ErrorNumber, ref ErrorDescription, ref LogData, ref RequestHeaders, ref ResponseStatusCode, ref ResponseStatusDescription, ref ResponseHeaders, ref ResponseString);
                        MultipartUploadLogData += LogData;

                        UploadTransferThreadsArray[ThreadIndex].RequestURL = RequestURL;
                        UploadTransferThreadsArray[ThreadIndex].RequestMethod = RequestMethod;
                        UploadTransferThreadsArray[ThreadIndex].RequestHeaders = RequestHeaders;
                        UploadTransferThreadsArray[ThreadIndex].RetBool = RetBool;
                        UploadTransferThreadsArray[ThreadIndex].ErrorNumber = ErrorNumber;
                        UploadTransferThreadsArray[ThreadIndex].ErrorDescription = ErrorDescription;
                        UploadTransferThreadsArray[ThreadIndex].LogData = LogData;
                        UploadTransferThreadsArray[ThreadIndex].ResponseStatusCode = ResponseStatusCode;
                        UploadTransferThreadsArray[ThreadIndex].ResponseStatusDescription = ResponseStatusDescription;
                        UploadTransferThreadsArray[ThreadIndex].ResponseHeaders = ResponseHeaders;
                        UploadTransferThreadsArray[ThreadIndex].ResponseString = ResponseString;
                        if (RetBool == true)
                        {
                            XmlDoc = new XmlDocument();
                            XmlDoc.LoadXml(ResponseString);

                            NamespaceManager = new XmlNamespaceManager(XmlDoc.NameTable);
                            NamespaceManager.AddNamespace("amz", "http://s3.amazonaws.com/doc/2006-03-01/");

                            // The new upload's id comes from the initiate response. Part uploads,
                            // listing, abort and completion all address the upload by this id.
                            XmlNodeTemp = XmlDoc.SelectSingleNode("amz:InitiateMultipartUploadResult/amz:UploadId", NamespaceManager);
                            UploadId = XmlNodeTemp.InnerText;
                        }
                        else
                        {
                            ResponseErrorMessage = FormatErrorData(RequestURL, RequestMethod, RequestHeaders, ResponseStatusCode, ResponseStatusDescription, ResponseHeaders, ResponseString, ErrorNumber, ErrorDescription);
                            BoolRet = false;
                        }
                    }
                }

                if (BoolRet == true)
                {
                    UploadTransferThreadsArray[ThreadIndex].Message = "Listing parts.";
                    // Maps each part number to its unquoted ETag for every part known to be on S3:
                    // first those listed now, then those the workers upload. Keys stay sorted,
                    // which the completion XML needs.
                    SortedDictionary<int, string> PartsSortedDictionary = new SortedDictionary<int, string>();
                    PartNumberMarker = "";

                    bool IsTruncated = false;

                    // Parts are listed in pages of up to 1000. While IsTruncated is "true", the
                    // next request starts after NextPartNumberMarker, and a response without
                    // IsTruncated ends the loop. For a newly started upload the list is empty.
                    do
                    {
                        PostXML = "?uploadId=" + Uri.EscapeDataString(UploadId) + "&max-parts=1000";
                        if (PartNumberMarker != "")
                        {
                            PostXML += "&part-number-marker=" + PartNumberMarker;
                        }

                        RequestURL = MyREST.BuildS3RequestURL(UseSSL, RequestEndpoint, BucketName, KeyName, PostXML);
                        RequestMethod = "GET";
                        RetBool = MakeS3Request(AWSAccessKeyId, AWSSecretAccessKey, BucketName, RequestURL, RequestMethod, null, "", S3ErrorRetries, ref ErrorNumber, ref ErrorDescription, ref LogData, ref RequestHeaders, ref ResponseStatusCode, ref ResponseStatusDescription, ref ResponseHeaders, ref ResponseString);
                        MultipartUploadLogData += LogData;

                        UploadTransferThreadsArray[ThreadIndex].RequestURL = RequestURL;
                        UploadTransferThreadsArray[ThreadIndex].RequestMethod = RequestMethod;
                        UploadTransferThreadsArray[ThreadIndex].RequestHeaders = RequestHeaders;
                        UploadTransferThreadsArray[ThreadIndex].RetBool = RetBool;
                        UploadTransferThreadsArray[ThreadIndex].ErrorNumber = ErrorNumber;
                        UploadTransferThreadsArray[ThreadIndex].ErrorDescription = ErrorDescription;
                        UploadTransferThreadsArray[ThreadIndex].LogData = LogData;
                        UploadTransferThreadsArray[ThreadIndex].ResponseStatusCode = ResponseStatusCode;
                        UploadTransferThreadsArray[ThreadIndex].ResponseStatusDescription = ResponseStatusDescription;
                        UploadTransferThreadsArray[ThreadIndex].ResponseHeaders = ResponseHeaders;
                        UploadTransferThreadsArray[ThreadIndex].ResponseString = ResponseString;
                        if (RetBool == true)
                        {
                            XmlDoc = new XmlDocument();
                            XmlDoc.LoadXml(ResponseString);

                            NamespaceManager = new XmlNamespaceManager(XmlDoc.NameTable);
                            NamespaceManager.AddNamespace("amz", "http://s3.amazonaws.com/doc/2006-03-01/");

                            XmlNodeListPartList = XmlDoc.SelectNodes("amz:ListPartsResult/amz:Part", NamespaceManager);
                            foreach (XmlNode Node in XmlNodeListPartList)
                            {
                                XmlNodeTemp = Node.SelectSingleNode("amz:PartNumber", NamespaceManager);
                                Int32 PartNumber = Convert.ToInt32(XmlNodeTemp.InnerText);
                                XmlNodeTemp = Node.SelectSingleNode("amz:ETag", NamespaceManager);
                                string PartETag = XmlNodeTemp.InnerText;
                                PartETag = PartETag.Replace("\"", "");
                                // Add throws on a repeated part number, so pages are expected not
                                // to overlap.
                                PartsSortedDictionary.Add(PartNumber, PartETag);
                            }

                            XmlNodeTemp = XmlDoc.SelectSingleNode("amz:ListPartsResult/amz:IsTruncated", NamespaceManager);
                            if (XmlNodeTemp == null)
                            {
                                IsTruncated = false;
                            }
                            else
                            {
                                if (XmlNodeTemp.InnerText == "true")
                                {
                                    IsTruncated = true;
                                    XmlNodeTemp = XmlDoc.SelectSingleNode("amz:ListPartsResult/amz:NextPartNumberMarker", NamespaceManager);
                                    PartNumberMarker = XmlNodeTemp.InnerText;
                                }
                                else
                                {
                                    IsTruncated = false;
                                }
                            }
                        }
                        else
                        {
                            ResponseErrorMessage = FormatErrorData(RequestURL, RequestMethod, RequestHeaders, ResponseStatusCode, ResponseStatusDescription, ResponseHeaders, ResponseString, ErrorNumber, ErrorDescription);
                            BoolRet = false;
                            // A failed listing fails the whole item; break leaves the do loop
                            // without looking at IsTruncated.
                            break;
                        }
                    } while (IsTruncated == true);

                    if (BoolRet == true)
                    {
                        UploadTransferThreadsArray[ThreadIndex].Message = "Queueing parts to upload.";
                        long OffsetStart = 0;
                        long OffsetEnd = 0;

                        Queue MyQueue = new Queue();
                        // Part n covers bytes MultipartPartSizeBytes*(n-1) to
                        // MultipartPartSizeBytes*n-1, with the last part cut at FileLength-1. With
                        // 5,242,880-byte parts and a 12,000,000-byte file: part 1 is 0-5,242,879,
                        // part 2 is 5,242,880-10,485,759 and part 3 is 10,485,760-11,999,999.
                        // After part 3, OffsetEnd equals FileLength-1 and the loop ends.
                        while (OffsetEnd < FileLength - 1)
                        {
                            PartCounter++;

                            OffsetStart = MultipartPartSizeBytes * PartCounter - (MultipartPartSizeBytes);
                            OffsetEnd = (MultipartPartSizeBytes * PartCounter) - 1;
                            if (OffsetEnd >= FileLength) OffsetEnd = FileLength - 1;

                            // A part already on S3 from a resumed upload is checked instead of
                            // sent again: the MD5 of the local byte range is compared with the
                            // remote ETag converted by the helper to the same base64 form.
                            if (PartsSortedDictionary.ContainsKey(PartCounter))
                            {
                                MD5Base64 = MyCalculateHash.CalculateMD5FromFile(LocalFile, OffsetStart, OffsetEnd);

                                string RemoteETag = PartsSortedDictionary[PartCounter].ToString();
                                string RemoteMD5 = MyS3Helper.ConvertETagToMD5(RemoteETag);
                                // A mismatch means the local bytes no longer match what was
                                // uploaded. The whole upload is aborted with DELETE and the item
                                // fails, so the next run finds no upload to resume and starts
                                // over.
                                if (MD5Base64 != RemoteMD5)
                                {
                                    PostXML = "?uploadId=" + Uri.EscapeDataString(UploadId);
                                    RequestURL = MyREST.BuildS3RequestURL(UseSSL, RequestEndpoint, BucketName, KeyName, PostXML);
                                    RequestMethod = "DELETE";
                                    RetBool = MakeS3Request(AWSAccessKeyId, AWSSecretAccessKey, BucketName, RequestURL, RequestMethod, null, "", S3ErrorRetries, ref ErrorNumber, ref ErrorDescription, ref LogData, ref RequestHeaders, ref ResponseStatusCode, ref ResponseStatusDescription, ref ResponseHeaders, ref ResponseString);
                                    MultipartUploadLogData += LogData;

                                    UploadTransferThreadsArray[ThreadIndex].RequestURL = RequestURL;
                                    UploadTransferThreadsArray[ThreadIndex].RequestMethod = RequestMethod;
                                    UploadTransferThreadsArray[ThreadIndex].RequestHeaders = RequestHeaders;
                                    UploadTransferThreadsArray[ThreadIndex].RetBool = RetBool;
                                    UploadTransferThreadsArray[ThreadIndex].ErrorNumber = ErrorNumber;
                                    UploadTransferThreadsArray[ThreadIndex].ErrorDescription = ErrorDescription;
                                    UploadTransferThreadsArray[ThreadIndex].LogData = LogData;
                                    UploadTransferThreadsArray[ThreadIndex].ResponseStatusCode = ResponseStatusCode;
                                    UploadTransferThreadsArray[ThreadIndex].ResponseStatusDescription = ResponseStatusDescription;
                                    UploadTransferThreadsArray[ThreadIndex].ResponseHeaders = ResponseHeaders;
                                    UploadTransferThreadsArray[ThreadIndex].ResponseString = ResponseString;
                                    // Both messages name the mismatched part. The second also
                                    // carries the failed abort's details, because the stale upload
                                    // is still on S3 and the ?uploads lookup would find it again.
                                    if (RetBool == true)
                                    {
                                        ResponseErrorMessage = "Error, the MD5 of a local part did not match it's corresponding part on S3.  The existing multipart upload has been aborted.  Run S3 Sync again to re-upload the file.  FileName=" + LocalFile + "   PartNumber=" + PartCounter + "  LocalMD5=" + MD5Base64 + "  RemoteMD5=" + RemoteMD5;
                                    }
                                    else
                                    {
                                        ResponseErrorMessage = "Error, the MD5 of a local part did not match it's corresponding part on S3.  FileName=" + LocalFile + "   PartNumber=" + PartCounter + "  LocalMD5=" + MD5Base64 + "  RemoteMD5=" + RemoteMD5;
                                        ResponseErrorMessage += Environment.NewLine + "Error aborting an existing multipart upload.";
                                        ResponseErrorMessage += Environment.NewLine + FormatErrorData(RequestURL, RequestMethod, RequestHeaders, ResponseStatusCode, ResponseStatusDescription, ResponseHeaders, ResponseString, ErrorNumber, ErrorDescription);
                                    }

                                    BoolRet = false;
                                    // break leaves the queueing loop. The worker setup below still
                                    // runs, but the dispatch loop exits on its first check because
                                    // BoolRet is false.
                                    break;
                                }
                            }
                            else
                            {
                                // Missing parts are queued as Hashtables with an int PartCounter
                                // and long offsets. The unboxing casts in the worker depend on
                                // exactly these types; an int offset, for example, would throw
                                // InvalidCastException.
                                Hashtable MyHashtable = new Hashtable();
                                MyHashtable.Add("PartCounter", PartCounter);
                                MyHashtable.Add("OffsetStart", OffsetStart);
                                MyHashtable.Add("OffsetEnd", OffsetEnd);
                                MyQueue.Enqueue(MyHashtable);
                            }
                        }

                        // One BackgroundWorker per slot, matched by index to
                        // MultipartThreadObjectArray. Each DoWork closure captures UploadId,
                        // LocalFile, KeyName, ThreadIndex and PartsSortedDictionary from this
                        // call. The slot index arrives as the MultipartThreadIndex entry, which is
                        // added to the Hashtable at dispatch.
                        BackgroundWorker[] MyBackgroundWorkerArray = new BackgroundWorker[MultipartThreads];
                        for (int Counter = 0; Counter < MultipartThreads; Counter++)
                        {
                            MyBackgroundWorkerArray[Counter] = new BackgroundWorker();
                            MyBackgroundWorkerArray[Counter].DoWork += (sender, e) =>
                            {
                                Hashtable MyHashtable = (Hashtable)e.Argument;
                                int OBJ_PartCounter = (int)MyHashtable["PartCounter"];
                                long OBJ_OffsetStart = (long)MyHashtable["OffsetStart"];
                                long OBJ_OffsetEnd = (long)MyHashtable["OffsetEnd"];
                                int OBJ_MultipartThreadCounter = (int)MyHashtable["MultipartThreadIndex"];
                                // The slot object was replaced just before dispatch, so these
                                // writes go to the new object for this part.
                                UploadTransferThreadsArray[ThreadIndex].MultipartThreadObjectArray[OBJ_MultipartThreadCounter].MultipartIndex = OBJ_PartCounter;
                                UploadTransferThreadsArray[ThreadIndex].MultipartThreadObjectArray[OBJ_MultipartThreadCounter].Message = "Initiating upload.";

                                string OBJ_QueryString;
                                string OBJ_RequestURL;
                                string OBJ_RequestMethod;
                                bool OBJ_RetBool;
                                string OBJ_MD5Base64, OBJ_SHA256Base64;

                                Dictionary<string, string> OBJ_UploadRequestHeaders = new Dictionary<string, string>();
                                int OBJ_ErrorNumber = 0;
                                string OBJ_ErrorDescription = "";
                                string OBJ_LogData = "";
                                Dictionary<string, string> OBJ_RequestHeaders = new Dictionary<string, string>();
                                int OBJ_ResponseStatusCode = 0;
                                string OBJ_ResponseStatusDescription = "";
                                Dictionary<string, string> OBJ_ResponseHeaders = new Dictionary<string, string>();
                                string OBJ_ResponseString = "";

                                CalculateHash MyCalculateHashOBJ = new CalculateHash();
                                REST MyRESTOBJ = new REST();

                                // partNumber is the 1-based PartCounter from queueing, and it is
                                // the number that later appears in the completion XML.
                                OBJ_QueryString = "?uploadId=" + Uri.EscapeDataString(UploadId) + "&partNumber=" + OBJ_PartCounter;
                                OBJ_RequestURL = MyRESTOBJ.BuildS3RequestURL(UseSSL, RequestEndpoint, BucketName, KeyName, OBJ_QueryString);
                                OBJ_RequestMethod = "PUT";

                                // Both hashes read only this part's byte range, including
                                // OffsetEnd. Content-MD5 lets S3 reject a part whose received
                                // bytes differ. x-amz-content-sha256 carries the payload hash that
                                // S3 signature version 4 expects.
                                OBJ_MD5Base64 = MyCalculateHashOBJ.CalculateMD5FromFile(LocalFile, OBJ_OffsetStart, OBJ_OffsetEnd);
                                OBJ_UploadRequestHeaders.Add("Content-MD5", OBJ_MD5Base64);

                                OBJ_SHA256Base64 = MyCalculateHashOBJ.CalculateSHA256FromFile(LocalFile, OBJ_OffsetStart, OBJ_OffsetEnd);

                                OBJ_UploadRequestHeaders.Add("x-amz-content-sha256", OBJ_SHA256Base64);
                                
                                // Only SSE-C customer-key headers are copied. S3 requires them on
                                // each part upload of an SSE-C object, while Content-Type,
                                // metadata and other headers were given when the upload was
                                // started.
                                foreach (KeyValuePair<string, string> KVP in UploadHeadersDictionary)
                                {
                                    if (KVP.Key.StartsWith("x-amz-server-side-encryption-customer"))
                                    {
                                        OBJ_UploadRequestHeaders.Add(KVP.Key, KVP.Value);
                                    }
                                }

                                OBJ_RetBool = UploadFileToS3(AWSAccessKeyId, AWSSecretAccessKey, BucketName, OBJ_RequestURL, OBJ_RequestMethod, OBJ_UploadRequestHeaders, LocalFile, OBJ_OffsetStart, OBJ_OffsetEnd, S3ErrorRetries, ThreadIndex, OBJ_MultipartThreadCounter, ref OBJ_ErrorNumber, ref OBJ_ErrorDescription, ref OBJ_LogData, ref OBJ_RequestHeaders, ref OBJ_ResponseStatusCode, ref OBJ_ResponseStatusDescription, ref OBJ_ResponseHeaders, ref OBJ_ResponseString);

                                // Results are written into the slot before
                                // MultipartThreadInProgress is cleared at the end. When the
                                // dispatch loop sees a finished slot, its RetBool, LogData and
                                // error fields are already set.
                                UploadTransferThreadsArray[ThreadIndex].MultipartThreadObjectArray[OBJ_MultipartThreadCounter].RequestURL = OBJ_RequestURL;
                                UploadTransferThreadsArray[ThreadIndex].MultipartThreadObjectArray[OBJ_MultipartThreadCounter].RequestMethod = OBJ_RequestMethod;
                                UploadTransferThreadsArray[ThreadIndex].MultipartThreadObjectArray[OBJ_MultipartThreadCounter].RequestHeaders = OBJ_RequestHeaders;
                                UploadTransferThreadsArray[ThreadIndex].MultipartThreadObjectArray[OBJ_MultipartThreadCounter].RetBool = OBJ_RetBool;
                                UploadTransferThreadsArray[ThreadIndex].MultipartThreadObjectArray[OBJ_MultipartThreadCounter].ErrorNumber = OBJ_ErrorNumber;
                                UploadTransferThreadsArray[ThreadIndex].MultipartThreadObjectArray[OBJ_MultipartThreadCounter].ErrorDescription = OBJ_ErrorDescription;
                                UploadTransferThreadsArray[ThreadIndex].MultipartThreadObjectArray[OBJ_MultipartThreadCounter].LogData = OBJ_LogData;
                                UploadTransferThreadsArray[ThreadIndex].MultipartThreadObjectArray[OBJ_MultipartThreadCounter].ResponseStatusCode = OBJ_ResponseStatusCode;
                                UploadTransferThreadsArray[ThreadIndex].MultipartThreadObjectArray[OBJ_MultipartThreadCounter].ResponseStatusDescription = OBJ_ResponseStatusDescription;
                                UploadTransferThreadsArray[ThreadIndex].MultipartThreadObjectArray[OBJ_MultipartThreadCounter].ResponseHeaders = OBJ_ResponseHeaders;
                                UploadTransferThreadsArray[ThreadIndex].MultipartThreadObjectArray[OBJ_MultipartThreadCounter].ResponseString = OBJ_ResponseString;
                                UploadTransferThreadsArray[ThreadIndex].MultipartThreadObjectArray[OBJ_MultipartThreadCounter].Message = "";

                                if (OBJ_RetBool == true)
                                {
                                    string OBJ_ETag;
                                    // Quotes are stripped from the returned ETag. Without an ETag
                                    // header, one is derived from the part's MD5, so completion
                                    // still has a value for this part.
                                    if (OBJ_ResponseHeaders.ContainsKey("ETag"))
                                    {
                                        OBJ_ETag = OBJ_ResponseHeaders["ETag"].Replace("\"", "");
                                    }
                                    else
                                    {
                                        OBJ_ETag = MyS3Helper.ConvertMD5ToETag(OBJ_MD5Base64);
                                    }

                                    // Workers add to PartsSortedDictionary at the same time, and
                                    // SortedDictionary is not thread-safe. The add therefore takes
                                    // UploadThreadsLockObject, the lock the dispatch loop also
                                    // holds.
                                    lock (UploadThreadsLockObject)
                                    {
                                        PartsSortedDictionary.Add(OBJ_PartCounter, OBJ_ETag);
                                    }
                                }
                                else
                                {
                                    // A failed part's details are also copied to the parent thread
                                    // entry.
                                    UploadTransferThreadsArray[ThreadIndex].RequestURL = OBJ_RequestURL;
                                    UploadTransferThreadsArray[ThreadIndex].RequestMethod = OBJ_RequestMethod;
                                    UploadTransferThreadsArray[ThreadIndex].RequestHeaders = OBJ_RequestHeaders;
                                    UploadTransferThreadsArray[ThreadIndex].RetBool = OBJ_RetBool;
                                    UploadTransferThreadsArray[ThreadIndex].ErrorNumber = OBJ_ErrorNumber;
                                    UploadTransferThreadsArray[ThreadIndex].ErrorDescription = OBJ_ErrorDescription;
                                    UploadTransferThreadsArray[ThreadIndex].LogData = OBJ_LogData;
                                    UploadTransferThreadsArray[ThreadIndex].ResponseStatusCode = OBJ_ResponseStatusCode;
                                    UploadTransferThreadsArray[ThreadIndex].ResponseStatusDescription = OBJ_ResponseStatusDescription;
                                    UploadTransferThreadsArray[ThreadIndex].ResponseHeaders = OBJ_ResponseHeaders;
                                    UploadTransferThreadsArray[ThreadIndex].ResponseString = OBJ_ResponseString;
                                }

                                // Cleared last, because the dispatch and wait loops poll this flag
                                // to learn that the slot's results are complete.
                                UploadTransferThreadsArray[ThreadIndex].MultipartThreadObjectArray[OBJ_MultipartThreadCounter].MultipartThreadInProgress = false;
                            };
                        }

                        UploadTransferThreadsArray[ThreadIndex].Message = "Uploading parts.";
                        // A polling loop on the calling thread. Each pass collects finished slots,
                        // then under the lock starts at most one new part if capacity allows, then
                        // sleeps 200 ms. It ends when the queue is empty or a part has failed.
                        while (MyQueue.Count > 0)
                        {
                            if (BoolRet == false)
                            {
                                break;
                            }
                            for (int Counter = 0; Counter < MultipartThreads; Counter++)
                            {
                                // A slot with LogData and no work in progress holds a result not
                                // yet read. Its log is moved to MultipartUploadLogData and
                                // cleared, which also lets the slot be reused. A failed part sets
                                // ResponseErrorMessage from the slot's data and stops dispatch.
                                if (UploadTransferThreadsArray[ThreadIndex].MultipartThreadObjectArray[Counter].LogData != "" && UploadTransferThreadsArray[ThreadIndex].MultipartThreadObjectArray[Counter].MultipartThreadInProgress == false)
                                {
                                    MultipartUploadLogData += UploadTransferThreadsArray[ThreadIndex].MultipartThreadObjectArray[Counter].LogData;
                                    UploadTransferThreadsArray[ThreadIndex].MultipartThreadObjectArray[Counter].LogData = "";

                                    if (UploadTransferThreadsArray[ThreadIndex].MultipartThreadObjectArray[Counter].RetBool == false)
                                    {
                                        ResponseErrorMessage = FormatErrorData(UploadTransferThreadsArray[ThreadIndex].MultipartThreadObjectArray[Counter].RequestURL, UploadTransferThreadsArray[ThreadIndex].MultipartThreadObjectArray[Counter].RequestMethod, UploadTransferThreadsArray[ThreadIndex].MultipartThreadObjectArray[Counter].RequestHeaders, UploadTransferThreadsArray[ThreadIndex].MultipartThreadObjectArray[Counter].ResponseStatusCode, UploadTransferThreadsArray[ThreadIndex].MultipartThreadObjectArray[Counter].ResponseStatusDescription, UploadTransferThreadsArray[ThreadIndex].MultipartThreadObjectArray[Counter].ResponseHeaders, UploadTransferThreadsArray[ThreadIndex].MultipartThreadObjectArray[Counter].ResponseString, UploadTransferThreadsArray[ThreadIndex].MultipartThreadObjectArray[Counter].ErrorNumber, UploadTransferThreadsArray[ThreadIndex].MultipartThreadObjectArray[Counter].ErrorDescription);
                                        ErrorNumber = UploadTransferThreadsArray[ThreadIndex].ErrorNumber;
                                        BoolRet = false;
                                        break;
                                    }
                                }
                            }

                            // Capacity is shared by all upload threads. Each thread whose entry is
                            // in progress or whose worker is busy counts its running part slots if
                            // it is multipart, or 1 otherwise. A part starts only while that total
                            // is below UploadThreads. Example with UploadThreads = 4: this item
                            // runs 2 parts and another thread runs a single PUT, total 3, so one
                            // part starts; on the next pass the total is 4 and none starts.
                            lock (UploadThreadsLockObject)
                            {
                                int TotalMultipartUploads = 0;
                                int TotalMultipartUploadThreads = 0;
                                int TotalTransferUploads = 0;
                                for (int Counter = 0; Counter < UploadThreads; Counter++)
                                {
                                    if (UploadTransferThreadsArray[Counter].TransferThreadInProgress | UploadBackgroundWorkers[Counter].IsBusy)
                                    {
                                        if (UploadTransferThreadsArray[Counter].IsMultipartUpload == true && UploadTransferThreadsArray[Counter].MultipartThreadObjectArray != null)
                                        {
                                            for (int CounterInner = 0; CounterInner < MultipartThreads; CounterInner++)
                                            {
                                                if (UploadTransferThreadsArray[Counter].MultipartThreadObjectArray[CounterInner].MultipartThreadInProgress == true)
                                                {
                                                    TotalMultipartUploads++;
                                                    TotalMultipartUploadThreads++;
                                                }
                                            }
                                        }
                                        else
                                        {
                                            TotalMultipartUploads++;
                                            TotalTransferUploads++;
                                        }
                                    }
                                }

                                if ((TotalTransferUploads + TotalMultipartUploadThreads) < UploadThreads)
                                {
                                    for (int Counter = 0; Counter < MultipartThreads; Counter++)
                                    {
                                        // A slot is free only when it has no work in progress, its
                                        // result has been collected (LogData empty) and its
                                        // BackgroundWorker has returned; RunWorkerAsync on a busy
                                        // worker throws InvalidOperationException. The break
                                        // limits dispatch to one part per pass.
                                        if (UploadTransferThreadsArray[ThreadIndex].MultipartThreadObjectArray[Counter].MultipartThreadInProgress == false && UploadTransferThreadsArray[ThreadIndex].MultipartThreadObjectArray[Counter].LogData == "" && MyBackgroundWorkerArray[Counter].IsBusy == false && MyQueue.Count > 0)
                                        {
                                            Hashtable MyHashtable = (Hashtable)MyQueue.Dequeue();
                                            MyHashtable.Add("MultipartThreadIndex", Counter);

                                            // A new slot object keeps the previous part's results
                                            // from being read as this part's.
                                            UploadTransferThreadsArray[ThreadIndex].MultipartThreadObjectArray[Counter] = new MultipartThreadObject();
                                            UploadTransferThreadsArray[ThreadIndex].MultipartThreadObjectArray[Counter].MultipartThreadInProgress = true;
                                            UploadTransferThreadsArray[ThreadIndex].MultipartInitialized = true;
                                            // MultipartRemaining is the number of parts still
                                            // queued after this dequeue.
                                            UploadTransferThreadsArray[ThreadIndex].MultipartRemaining = MyQueue.Count;
                                            MyBackgroundWorkerArray[Counter].RunWorkerAsync(MyHashtable);
                                            break;
                                        }
                                    }
                                }
                            }

                            Thread.Sleep(200);
                        }

                        //Wait for the remaining parts to complete.
                        for (int Counter = 0; Counter < MultipartThreads; Counter++)
                        {
                            // Waits in 200 ms steps on each slot's flag, which each worker clears
                            // as its last step.
                            while (UploadTransferThreadsArray[ThreadIndex].MultipartThreadObjectArray[Counter].MultipartThreadInProgress)
                            {
                                Thread.Sleep(200);
                            }
                        }

                        // Collects results the dispatch loop did not pick up. Only the first
                        // failure found sets ResponseErrorMessage, since later ones see BoolRet
                        // already false.
                        for (int Counter = 0; Counter < MultipartThreads; Counter++)
                        {
                            if (UploadTransferThreadsArray[ThreadIndex].MultipartThreadObjectArray[Counter].LogData != "")
                            {
                                MultipartUploadLogData += UploadTransferThreadsArray[ThreadIndex].MultipartThreadObjectArray[Counter].LogData;
                                UploadTransferThreadsArray[ThreadIndex].MultipartThreadObjectArray[Counter].LogData = "";

                                if (BoolRet == true && UploadTransferThreadsArray[ThreadIndex].MultipartThreadObjectArray[Counter].RetBool == false)
                                {
                                    ResponseErrorMessage = FormatErrorData(UploadTransferThreadsArray[ThreadIndex].MultipartThreadObjectArray[Counter].RequestURL, UploadTransferThreadsArray[ThreadIndex].MultipartThreadObjectArray[Counter].RequestMethod, UploadTransferThreadsArray[ThreadIndex].MultipartThreadObjectArray[Counter].RequestHeaders, UploadTransferThreadsArray[ThreadIndex].MultipartThreadObjectArray[Counter].ResponseStatusCode, UploadTransferThreadsArray[ThreadIndex].MultipartThreadObjectArray[Counter].ResponseStatusDescription, UploadTransferThreadsArray[ThreadIndex].MultipartThreadObjectArray[Counter].ResponseHeaders, UploadTransferThreadsArray[ThreadIndex].MultipartThreadObjectArray[Counter].ResponseString, UploadTransferThreadsArray[ThreadIndex].MultipartThreadObjectArray[Counter].ErrorNumber, UploadTransferThreadsArray[ThreadIndex].MultipartThreadObjectArray[Counter].ErrorDescription);
                                    ErrorNumber = UploadTransferThreadsArray[ThreadIndex].ErrorNumber;
                                    BoolRet = false;
                                }
                            }
                        }

                        if (BoolRet == true)
                        {
                            //Check if any parts are missing
                            int MultipartCounter = 0;
                            // A SortedDictionary enumerates keys in ascending order, so this scan
                            // looks for a key smaller than the one before it. If the scan runs
                            // through, MultipartCounter ends as the highest part number.
                            bool MultipartInNumericalOrder = true;
                            foreach (KeyValuePair<int, string> KVP in PartsSortedDictionary)
                            {
                                if (MultipartCounter > KVP.Key)
                                {
                                    MultipartInNumericalOrder = false;
                                    break;
                                }

                                MultipartCounter = KVP.Key;
                            }

                            // The completion body lists each part number with its unquoted ETag in
                            // ascending order, as S3's CompleteMultipartUpload expects.
                            PostXML = "";
                            PostXML += "<CompleteMultipartUpload>" + Environment.NewLine;

                            if (MultipartInNumericalOrder)
                            {
                                foreach (KeyValuePair<int, string> KVP in PartsSortedDictionary)
                                {
                                    PostXML += "  <Part>" + Environment.NewLine;
                                    PostXML += "    <PartNumber>" + KVP.Key + "</PartNumber>" + Environment.NewLine;
                                    PostXML += "    <ETag>" + KVP.Value + "</ETag>" + Environment.NewLine;
                                    PostXML += "  </Part>" + Environment.NewLine;
                                    MultipartCounter = KVP.Key;
                                }

                                // Part numbers must be exactly 1..N: with distinct positive
                                // numbers, the count equals the highest number only when none is
                                // missing. For parts {1, 2, 4} the count is 3 and the highest is
                                // 4, so this throws, with the XML built so far in the message,
                                // instead of returning false.
                                if (PartsSortedDictionary.Count != MultipartCounter)
                                {
                                    throw new Exception("Part missing.   PostXML=" + PostXML);
                                }
                            }
                            else
                            {
                                // The key order here comes from sorting an ArrayList of the part
                                // numbers, and each number is written with its ETag in the same
                                // Part form as above.
                                ArrayList MyPartsArrayList = new ArrayList();
                                foreach (KeyValuePair<int, string> KVP in PartsSortedDictionary)
                                {
                                    MyPartsArrayList.Add(KVP.Key);
                                }

                                MyPartsArrayList.Sort();

                                foreach (int Item in MyPartsArrayList)
                                {
                                    PostXML += "  <Part>" + Environment.NewLine;
                                    PostXML += "    <PartNumber>" + Item + "</PartNumber>" + Environment.NewLine;
                                    PostXML += "    <ETag>" + PartsSortedDictionary[Item] + "</ETag>" + Environment.NewLine;
                                    PostXML += "  </Part>" + Environment.NewLine;
                                }
                            }
                            
                            PostXML += "</CompleteMultipartUpload>" + Environment.NewLine;

                            string QueryString = "?uploadId=" + Uri.EscapeDataString(UploadId);
                            RequestURL = MyREST.BuildS3RequestURL(UseSSL, RequestEndpoint, BucketName, KeyName, QueryString);
                            RequestMethod = "POST";
                            // The XML is sent as the request body, with no extra headers.
                            RetBool = MakeS3Request(AWSAccessKeyId, AWSSecretAccessKey, BucketName, RequestURL, RequestMethod, null, PostXML, S3ErrorRetries, ref ErrorNumber, ref ErrorDescription, ref LogData, ref RequestHeaders, ref ResponseStatusCode, ref ResponseStatusDescription, ref ResponseHeaders, ref ResponseString);
                            MultipartUploadLogData += LogData;

                            UploadTransferThreadsArray[ThreadIndex].RequestURL = RequestURL;
                            UploadTransferThreadsArray[ThreadIndex].RequestMethod = RequestMethod;
                            UploadTransferThreadsArray[ThreadIndex].RequestHeaders = RequestHeaders;
                            UploadTransferThreadsArray[ThreadIndex].RetBool = RetBool;
                            UploadTransferThreadsArray[ThreadIndex].ErrorNumber = ErrorNumber;
                            UploadTransferThreadsArray[ThreadIndex].ErrorDescription = ErrorDescription;
                            UploadTransferThreadsArray[ThreadIndex].LogData = LogData;
                            UploadTransferThreadsArray[ThreadIndex].ResponseStatusCode = ResponseStatusCode;
                            UploadTransferThreadsArray[ThreadIndex].ResponseStatusDescription = ResponseStatusDescription;
                            UploadTransferThreadsArray[ThreadIndex].ResponseHeaders = ResponseHeaders;
                            UploadTransferThreadsArray[ThreadIndex].ResponseString = ResponseString;
                            if (RetBool == true)
                            {
                                XmlDoc = new XmlDocument();
                                XmlDoc.LoadXml(ResponseString);

                                // S3 can answer a completion request with a success status and
                                // still report a failure in the body, so an Error root element in
                                // the response also counts as failure.
                                if (XmlDoc.SelectSingleNode("Error") != null)
                                {
                                    ResponseErrorMessage = FormatErrorData(RequestURL, RequestMethod, RequestHeaders, ResponseStatusCode, ResponseStatusDescription, ResponseHeaders, ResponseString, ErrorNumber, ErrorDescription);
                                    BoolRet = false;
                                }
                            }
                            else
                            {
                                ResponseErrorMessage = FormatErrorData(RequestURL, RequestMethod, RequestHeaders, ResponseStatusCode, ResponseStatusDescription, ResponseHeaders, ResponseString, ErrorNumber, ErrorDescription);
                                BoolRet = false;
                            }
                        }
                    }
                }
            }
            else
            {
                // Single-PUT path: Headers (Content-Type, timestamps, user headers) is copied into
                // a new dictionary, and the SHA-256 of the whole file is added to the copy.
                UploadTransferThreadsArray[ThreadIndex].IsMultipartUpload = false;
                UploadTransferThreadsArray[ThreadIndex].Message = "Uploading file.";
                RequestURL = MyREST.BuildS3RequestURL(UseSSL, RequestEndpoint, BucketName, KeyName, "");
                RequestMethod = "PUT";

                Dictionary<string, string> UploadRequestHeaders = new Dictionary<string, string>();
                foreach (KeyValuePair<string, string> KVP in Headers)
                {
                    UploadRequestHeaders.Add(KVP.Key, KVP.Value);
                }

                if (ETag == "")
                {
                    MD5Base64 = MyCalculateHash.CalculateMD5FromFile(LocalFile);
                }
                else
                {
                    MD5Base64 = MyS3Helper.ConvertETagToMD5(ETag);
                }
                
                SHA256Base64 = MyCalculateHash.CalculateSHA256FromFile(LocalFile);
                UploadRequestHeaders.Add("x-amz-content-sha256", SHA256Base64);
                // The whole file is sent, with -1 in place of the byte range and the slot index
                // used for parts.
                RetBool = UploadFileToS3(AWSAccessKeyId, AWSSecretAccessKey, BucketName, RequestURL, RequestMethod, UploadRequestHeaders, LocalFile, -1, -1, S3ErrorRetries, ThreadIndex, -1, ref ErrorNumber, ref ErrorDescription, ref LogData, ref RequestHeaders, ref ResponseStatusCode, ref ResponseStatusDescription, ref ResponseHeaders, ref ResponseString);
                MultipartUploadLogData += LogData;

                UploadTransferThreadsArray[ThreadIndex].RequestURL = RequestURL;
                UploadTransferThreadsArray[ThreadIndex].RequestMethod = RequestMethod;
                UploadTransferThreadsArray[ThreadIndex].RequestHeaders = RequestHeaders;
                UploadTransferThreadsArray[ThreadIndex].RetBool = RetBool;
                UploadTransferThreadsArray[ThreadIndex].ErrorNumber = ErrorNumber;
                UploadTransferThreadsArray[ThreadIndex].ErrorDescription = ErrorDescription;
                UploadTransferThreadsArray[ThreadIndex].LogData = LogData;
                UploadTransferThreadsArray[ThreadIndex].ResponseStatusCode = ResponseStatusCode;
                UploadTransferThreadsArray[ThreadIndex].ResponseStatusDescription = ResponseStatusDescription;
                UploadTransferThreadsArray[ThreadIndex].ResponseHeaders = ResponseHeaders;
                UploadTransferThreadsArray[ThreadIndex].ResponseString = ResponseString;
                if (RetBool == true)
                {
                    DateTimeFormatInfo FormatProvider = new System.Globalization.CultureInfo("en-US", false).DateTimeFormat;
                    ContentLastModified = Convert.ToDateTime(ResponseHeaders["Date"], FormatProvider);
                    NewRemotePropertiesDictionary["LastModified"] = FormatDateISO8601(ContentLastModified.ToUniversalTime());
                    NewRemotePropertiesDictionary["ETag"] = ResponseHeaders["ETag"].Replace("\"", "");
                    // Size is the length read before the upload started.
                    NewRemotePropertiesDictionary["Size"] = FileLength;

                    if (RequestHeaders.ContainsKey("x-amz-meta-local-date-modified"))
                    {
                        NewRemotePropertiesDictionary.Add("LocalDateModified", Convert.ToInt64(RequestHeaders["x-amz-meta-local-date-modified"]));
                    }
                }
                else
                {
                    ResponseErrorMessage = FormatErrorData(RequestURL, RequestMethod, RequestHeaders, ResponseStatusCode, ResponseStatusDescription, ResponseHeaders, ResponseString, ErrorNumber, ErrorDescription);
                    BoolRet = false;
                }
            }

            return BoolRet;
        }

        /// <summary>
        /// Downloads KeyName to LocalFile and returns true on success. A key ending with
        /// S3FolderDelimiter only creates the local folder. A file is first written to a temporary
        /// name and moved over LocalFile only after the transfer succeeds. On failure the temporary
        /// file is removed, the error is logged and ExitCode is set to -1. On success
        /// LocalPropertiesDictionary gets the new file's size and write time, and its ETag when
        /// comparing by ETag.
        /// </summary>
        private static bool DownloadItem(string KeyName, string LocalFile, int ThreadIndex, ref Dictionary<string, object> LocalPropertiesDictionary)
        {
            REST MyREST = new REST();
            CalculateHash MyCalculateHash = new CalculateHash();
            FileSystemCaller MyFileSystemCaller = new FileSystemCaller(AllowLongPaths);

            string RequestURL;
            string RequestMethod;
            bool RetBool;

            int ErrorNumber = 0;
            string ErrorDescription = "";
            Dictionary<string, string> RequestHeaders = new Dictionary<string, string>();
            int ResponseStatusCode = 0;
            string ResponseStatusDescription = "";
            Dictionary<string, string> ResponseHeaders = new Dictionary<string, string>();
            string ResponseString = "";
            string LogData = "";

            // No request is made for folder keys; CreateLocalFolders also adds any new folders to
            // the local current state.
            if (KeyName.EndsWith(S3FolderDelimiter)) //this is a folder, so create the local folder.
            {
                DownloadTransferThreadsArray[ThreadIndex].Message = "Creating local folder.";
                CreateLocalFolders(LocalFile);
                return true;
            }

            // Parent folders are created first. The delimiter is added back after GetDirectoryName
            // because CreateLocalFolders works on folder paths that end with it, the form its
            // state entries use.
            CreateLocalFolders(MyFileSystemCaller.GetDirectoryName(LocalFile) + LocalFolderDelimiter);

            Dictionary<string, string> Headers = new Dictionary<string, string>();
            // Only SSE-C customer-key headers from the upload settings are sent, since S3 needs
            // the same customer key to return an object stored with SSE-C.
            foreach (KeyValuePair<string, string> KVP in UploadHeadersDictionary)
            {
                if (KVP.Key.StartsWith("x-amz-server-side-encryption-customer"))
                {
                    Headers.Add(KVP.Key, KVP.Value);
                }
            }

            //Download to a temporary file so a failed download does not leave a partial file or destroy the existing one.
            string TempFile = LocalFile + ".S3SyncDownload";
            RequestURL = MyREST.BuildS3RequestURL(UseSSL, RequestEndpoint, BucketName, KeyName, "");
            RequestMethod = "GET";
            RetBool = DownloadFileFromS3(AWSAccessKeyId, AWSSecretAccessKey, BucketName, RequestURL, RequestMethod, Headers, TempFile, -1, -1, false, S3ErrorRetries, ThreadIndex, ref ErrorNumber, ref ErrorDescription, ref LogData, ref RequestHeaders, ref ResponseStatusCode, ref ResponseStatusDescription, ref ResponseHeaders, ref ResponseString);
            // The request log is written whether or not the transfer succeeded.
            WriteToLogForConsole(LogData, 3);

            if (RetBool == true)
            {
                // The old file is deleted before the move so that the move does not meet an
                // existing target. Between the two calls, no file is at LocalFile.
                if (MyFileSystemCaller.FileExists(LocalFile))
                {
                    MyFileSystemCaller.FileDelete(LocalFile);
                }
                MyFileSystemCaller.FileMove(TempFile, LocalFile);

                // Metadata holds FILETIME UTC ticks, and DateTime.FromFileTime turns them into
                // local time for the setters. The times are set after the data is in place at
                // LocalFile.
                if (RestoreTimestampsFromMetadata)
                {
                    if (ResponseHeaders.ContainsKey("x-amz-meta-local-date-modified"))
                    {
                        MyFileSystemCaller.FileInfoSetLastWriteTime(LocalFile, DateTime.FromFileTime(Convert.ToInt64(ResponseHeaders["x-amz-meta-local-date-modified"])));
                    }
                    if (ResponseHeaders.ContainsKey("x-amz-meta-local-date-created"))
                    {
                        MyFileSystemCaller.FileInfoSetCreationTime(LocalFile, DateTime.FromFileTime(Convert.ToInt64(ResponseHeaders["x-amz-meta-local-date-created"])));
                    }
                }

                // Size and Modified are read back from disk after the timestamps are restored, so
                // Modified is the restored write time in FILETIME UTC. UploadItem compares this
                // value before it trusts a cached ETag. The ETag is computed from the whole file
                // only in etag comparison mode.
                LocalPropertiesDictionary["Size"] = MyFileSystemCaller.FileInfoLength(LocalFile);
                LocalPropertiesDictionary["Modified"] = MyFileSystemCaller.FileInfoLastWriteTime(LocalFile).ToFileTimeUtc();
                if (CompareFilesBy == "etag")
                {
                    LocalPropertiesDictionary["ETag"] = MyCalculateHash.CalculateETagFromFile(LocalFile);
                }
            }
            else
            {
                // A partial download is removed, and LocalFile keeps its previous content because
                // the move never happened.
                if (MyFileSystemCaller.FileExists(TempFile))
                {
                    MyFileSystemCaller.FileDelete(TempFile);
                }
                WriteToLogForConsole("***Error, downloading item failed.   KeyName=" + KeyName, 1);
                WriteToLogForConsole(FormatErrorData(RequestURL, RequestMethod, RequestHeaders, ResponseStatusCode, ResponseStatusDescription, ResponseHeaders, ResponseString, ErrorNumber, ErrorDescription), 1);
                WriteToLogForConsole("Canceling sync.", 1);
                // Besides the false return, the process exit code is set to -1.
                ExitCode = -1;
            }

            return RetBool;
        }

        //Create a local folder and its missing parents, and add each new one to the CurrentState as the local listing would list it
        private static void CreateLocalFolders(string FolderName)
        {
            // Collects each missing folder from FolderName upward, deepest first.
            List<string> NewFolders = new List<string>();
            // Each step trims the trailing delimiter, takes the parent and adds the delimiter
            // back. The walk stops at the first folder that exists or at a path no longer than
            // LocalFolderPath, so that root is not recorded. Example with LocalFolderPath C:\Sync\
            // and FolderName C:\Sync\a\b\: C:\Sync\a\b\ and C:\Sync\a\ are collected, then
            // C:\Sync\ ends the walk.
            for (string Folder = FolderName; Folder.Length > LocalFolderPath.Length && !MyFileSystemCaller.DirectoryExists(Folder); Folder = MyFileSystemCaller.GetDirectoryName(Folder.TrimEnd(LocalFolderDelimiter[0])) + LocalFolderDelimiter)
            {
                NewFolders.Add(Folder);
            }
            if (NewFolders.Count > 0)
            {
                // Only FolderName is passed to CreateDirectory; the collected parents are recorded
                // in the state but not created one by one.
                MyFileSystemCaller.CreateDirectory(FolderName);
                // The state is changed only when at least one folder was new. Each folder gets an
                // empty property dictionary under LogLockObject, and
                // CurrentStateLocalLastUpdatedDateTime records the time of the change.
                lock (LogLockObject)
                {
                    foreach (string Folder in NewFolders)
                    {
                        CurrentStateLocalDictionary[Folder] = new Dictionary<string, object>();
                    }
                    CurrentStateLocalLastUpdatedDateTime = DateTime.Now;
                }
            }
        }
    }
}
