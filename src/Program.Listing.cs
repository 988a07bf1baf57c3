using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Collections;
using System.Net;
using System.Globalization; //New, use of invariant for date and time conversion
using System.Xml;
using System.Security.Cryptography;
using System.IO;
using System.Text.RegularExpressions;  //New for regular expressions

namespace S3Sync
{
    partial class Program
    {
        /// <summary>
        /// Downloads an object, or a byte range of it, to LocalFile with retries. A failed attempt
        /// is resumed by appending from the current end of the local file. An OffsetStart or
        /// OffsetEnd of -1 means no offset.
        /// </summary>
        static bool DownloadFileFromS3(string AWSAccessKeyId, string AWSSecretAccessKey, string BucketName, string RequestURL, string RequestMethod, Dictionary<String, String> UserInputRequestHeaders, string LocalFile, Int64 OffsetStart, Int64 OffsetEnd, bool AppendToFile, int RetryTimes, Int32 ThreadIndex, ref Int32 ErrorNumber, ref string ErrorDescription, ref string LogData, ref Dictionary<String, String> RequestHeaders, ref Int32 ResponseStatusCode, ref string ResponseStatusDescription, ref Dictionary<String, String> ResponseHeaders, ref string ResponseStringFormatted)
        {
            bool RetVal = true;
            string AuthorizationValue;
            string Signature = "";
            Dictionary<String, String> RequestHeadersUpdated;
            bool MyAppendToFile = AppendToFile;
            string StringToSign = "";

            LogData = "";

            //Convert string to Uri object.
            Uri RequestUri = new Uri(RequestURL);

            //Download Time Estimator
            SprightlySoftAWS.S3.DownloadEstimate MyDownloadLocal = new SprightlySoftAWS.S3.DownloadEstimate();
            // The handlers are kept in locals so the same delegate instances can be removed with
            // -= after the loop.
            SprightlySoftAWS.S3.DownloadEstimate.ProgressUpdateEventEventHandler DownloadEstimateProgressUpdateEvent = null;
            SprightlySoftAWS.S3.Download.StateChangedEventEventHandler DownloadStateChangedEvent = null;

            //Create Request Signature
            SprightlySoftAWS.REST MyREST = new SprightlySoftAWS.REST();
            SprightlySoftAWS.S3.CalculateHash MyCalculateHash = new SprightlySoftAWS.S3.CalculateHash();
            string xAmzContentSha256;

            //Proxy
            System.Net.IWebProxy Proxy = System.Net.WebRequest.DefaultWebProxy;
            Proxy.Credentials = CredentialCache.DefaultCredentials;
            MyDownloadLocal.Proxy = Proxy;

            MyDownloadLocal.IgnoreSSLCertificateErrors = IgnoreSSLCertificateErrors;

            //The progress update in milliseconds.  This is the only way I know to update the UI for the transfer speed.
            MyDownloadLocal.ProgressUpdateMilliseconds = 500;

            //We should abort the download and start over if the transfer stops making progress.
            MyDownloadLocal.AbortIfNoProgressChangedSeconds = 300;

            //Limit Speed
            if (ThreadDownloadSpeedLimitKBps > 0)
            {
                // A limit is applied only when it is positive; 0 or less leaves the estimator's
                // own setting.
                MyDownloadLocal.LimitKBpsSpeed = ThreadDownloadSpeedLimitKBps;
            }

            if (ShowTransferProgress == true)
            {
                //Setup the progress update event on the download estimator.  This event is how I am getting the progress in from the component.
                DownloadEstimateProgressUpdateEvent = delegate()
                {
                    MyDownloadLocal_ProgressUpdateEvent(ref MyDownloadLocal, ThreadIndex);
                };

                //Setup the state change event on the download estimator.  This event is how I can get important download progress messages.
                DownloadStateChangedEvent = delegate()
                {
                    MyDownloadLocal_StateChangedEvent(ref MyDownloadLocal, ThreadIndex);
                };

                //Notice how I use a +=
                MyDownloadLocal.ProgressUpdateEvent += DownloadEstimateProgressUpdateEvent;
                MyDownloadLocal.StateChangedEvent += DownloadStateChangedEvent;
            }

            //Make multiple attempts 
            for (int i = 0; i <= RetryTimes; i++)
            {
                //Update the transfer message
                DownloadTransferThreadsArray[ThreadIndex].Message = "Downloading.";

                //New Improvement
                RequestHeadersUpdated = new Dictionary<string, string>();
                // Headers are rebuilt on each attempt so that the date, signature and Range follow
                // the resumed offset. Add throws if a caller header repeats a default header name,
                // Range, x-amz-date or Authorization.
                if (UserInputRequestHeaders != null)
                {
                    foreach (KeyValuePair<string, string> RequestHeader in UserInputRequestHeaders)
                    {
                        RequestHeadersUpdated.Add(RequestHeader.Key, RequestHeader.Value);
                    }
                }
                foreach (KeyValuePair<string, string> RequestHeader in RequestHeadersDictionary)
                {
                    RequestHeadersUpdated.Add(RequestHeader.Key, RequestHeader.Value);
                }

                //If we should calulate the range header then do it.
                if (OffsetStart > -1 && OffsetEnd > -1)
                {
                    // The range is inclusive at both ends, so OffsetStart 0 and OffsetEnd 1023
                    // fetch 1024 bytes.
                    RequestHeadersUpdated.Add("Range", "bytes=" + OffsetStart.ToString() + "-" + OffsetEnd.ToString());
                }
                else if (OffsetStart > -1)
                {
                    // With no end offset the range runs to the end of the object, as in
                    // "bytes=1024-".
                    RequestHeadersUpdated.Add("Range", "bytes=" + OffsetStart.ToString() + "-");
                }

                //Calculate the AWS Authorization header, which is built differently for version 2 and 4.
                if (SignatureVersion == "2")
                {
                    // Version 2 uses an RFC 1123 date, and version 4 uses the compact ISO 8601
                    // form in the invariant culture. Each date is added before signing because it
                    // is signed.
                    RequestHeadersUpdated.Add("x-amz-date", DateTime.UtcNow.ToString("r"));
                    AuthorizationValue = MyDownloadLocal.GetS3AuthorizationValueByParts(BucketName, RequestUri.AbsolutePath, RequestUri.Query, RequestMethod, RequestHeadersUpdated, AWSAccessKeyId, AWSSecretAccessKey);
                    RequestHeadersUpdated.Add("Authorization", AuthorizationValue);
                }
                else
                {
                    RequestHeadersUpdated.Add("x-amz-date", DateTime.UtcNow.ToString("yyyyMMddTHHmmssZ", CultureInfo.InvariantCulture));  //CanonicalTime

                    //We need a x-amz-content-sha256 for version 4, it is a SHA256 hash of the string or the file.  We don't support any type of posts yet so for now we can just use the hash of a 0 length string.
                    xAmzContentSha256 = MyCalculateHash.CalculateSHA256FromString("");
                    RequestHeadersUpdated.Add("x-amz-content-sha256", xAmzContentSha256);
                    AuthorizationValue = MyREST.GetAWSSignatureVersion4Value(RequestHeadersUpdated, RequestURL, "s3", Region, RequestMethod, xAmzContentSha256, AWSAccessKeyId, AWSSecretAccessKey, ref Signature, ref StringToSign);
                    RequestHeadersUpdated.Add("Authorization", AuthorizationValue);
                }
                
                LogData = LogData + Environment.NewLine + "-Download Started " + DateTime.Now.ToString() + Environment.NewLine;
                LogData = LogData + "-RequestURL=" + RequestURL + Environment.NewLine;
                LogData = LogData + "-RequestMethod=" + RequestMethod + Environment.NewLine;
                //RequestHeaders includes the Authorization after we add it above.
                foreach (KeyValuePair<String, String> RequestHeader in RequestHeadersUpdated)
                {
                    LogData = LogData + "-RequestHeader=" + RequestHeader.Key + ":" + RequestHeader.Value + Environment.NewLine;
                }
                LogData = LogData + "-DownloadLocalFile=" + LocalFile + Environment.NewLine;
                LogData = LogData + "-DownloadOffsetStart=" + OffsetStart + Environment.NewLine;
                LogData = LogData + "-DownloadOffsetEnd=" + OffsetEnd + Environment.NewLine;
                LogData = LogData + "-DownloadAppendToFile=" + AppendToFile.ToString() + Environment.NewLine;
                LogData = LogData + "-DownloadThreadIndex=" + ThreadIndex + Environment.NewLine;

                //Perform the REST Request with the estimate timer and saving to file.
                RetVal = MyDownloadLocal.DownloadFile(RequestURL, RequestMethod, RequestHeadersUpdated, LocalFile, MyAppendToFile);

                LogData = LogData + "-Download Complete " + DateTime.Now.ToString() + Environment.NewLine;

                LogData = LogData + "-ResponseErrorNumber=" + MyDownloadLocal.ErrorNumber + Environment.NewLine;
                LogData = LogData + "-ResponseErrorDescription=" + MyDownloadLocal.ErrorDescription + Environment.NewLine;

                LogData = LogData + "-ResponseStatusCode=" + MyDownloadLocal.ResponseStatusCode + Environment.NewLine;
                LogData = LogData + "-ResponseStatusDescription=" + MyDownloadLocal.ResponseStatusDescription + Environment.NewLine;
                if (MyDownloadLocal.ResponseHeaders != null)
                {
                    foreach (KeyValuePair<String, String> ResponseHeader in MyDownloadLocal.ResponseHeaders)
                    {
                        LogData = LogData + "-ResponseHeader=" + ResponseHeader.Key + ":" + ResponseHeader.Value + Environment.NewLine;
                    }
                }
                LogData = LogData + "-ResponseString=" + MyDownloadLocal.ResponseString + Environment.NewLine;

                //Setup the return values from the download request.
                ErrorNumber = MyDownloadLocal.ErrorNumber;
                ErrorDescription = MyDownloadLocal.ErrorDescription;

                //New Improvement
                RequestHeaders = MyDownloadLocal.RequestHeaders;
                // These outputs reflect the last attempt only; LogData keeps every attempt.
                ResponseStatusCode = MyDownloadLocal.ResponseStatusCode;
                ResponseStatusDescription = MyDownloadLocal.ResponseStatusDescription;
                ResponseHeaders = MyDownloadLocal.ResponseHeaders;
                ResponseStringFormatted = MyDownloadLocal.ResponseStringFormatted;
                
                //If the request is successful, then we are done.
                if (RetVal == true)
                {
                    break;
                }

                //Since we aren't done, we update the transfer message.
                DownloadTransferThreadsArray[ThreadIndex].Message = "Download failed.";
                
                //Is the error a 500 or 503
                if (MyDownloadLocal.ResponseStatusCode == 500 || MyDownloadLocal.ResponseStatusCode == 503)
                {
                    // Waits run 0, 1, 4, 9 up to 49 seconds, then 60 from the eighth retry on.
                    if (i*i < 60) Thread.Sleep(1000*i*i); else Thread.Sleep(60000);  //Max wait is 60 seconds between tries
                }
                //Is the error a MissingLength.
                else if (MyDownloadLocal.ErrorNumber == 1113)
                {
                    if (i*i < 60) Thread.Sleep(1000*i*i); else Thread.Sleep(60000);  //Max wait is 60 seconds between tries
                }
                //Sometimes there the socket gets hung up, abort socket and wait for retry.
                else if (i > 0 && MyDownloadLocal.ErrorNumber == 1003)  //Need to make sure we not retry the first one.  So the user can click on once to cancel the transfer.
                {
                    if (i * i < 60) Thread.Sleep(1000 * i * i); else Thread.Sleep(60000);  //Max wait is 60 seconds between tries
                }
                else
                {
                    //No recoverable error occured so we will just call it an error and stop trying
                    break;
                }

                //If we are here then we are going to try the download again, resuming from the end of the existing file.
                MyAppendToFile = true;
                // The local file length becomes the next start byte. This assumes the file holds
                // the object from byte 0, so a file of 5000 bytes resumes with "bytes=5000-". If
                // the file is missing, the earlier OffsetStart is kept but appending stays on.
                if (MyFileSystemCaller.FileExists(LocalFile) == true)
                {
                    OffsetStart = MyFileSystemCaller.FileInfoLength(LocalFile);
                }
            }

            if (ShowTransferProgress == true)
            {
                // Unsubscribing stops progress callbacks for this ThreadIndex once the download
                // has returned.
                MyDownloadLocal.ProgressUpdateEvent -= DownloadEstimateProgressUpdateEvent;
                MyDownloadLocal.StateChangedEvent -= DownloadStateChangedEvent;
            }

            MyDownloadLocal = null;
            return RetVal;
        }

        /// <summary>
        /// Lists every key under S3FolderKeyName into FullRemoteSortedDictionary, one page of up to
        /// 1000 keys per request. On a failed request it logs, sets ExitCode to -1 and stops,
        /// keeping the keys already read.
        /// </summary>
        static void GetFullRemoteSortedDictionary(ref SortedDictionary<String, Object> FullRemoteSortedDictionary)
        {
            SprightlySoftAWS.REST MyREST = new SprightlySoftAWS.REST();
            string RequestURL;
            string RequestMethod;
            bool RetVal;
            int ErrorNumber = 0;
            string ErrorDescription = "";
            string LogData = "";
            Dictionary<String, String> RequestHeaders = new Dictionary<String, String>();
            Int32 ResponseStatusCode = 0;
            string ResponseStatusDescription = "";
            Dictionary<String, String> ResponseHeaders = new Dictionary<String, String>();
            string ResponseString = "";
            int MaxKeys = 1000;
            string PageResults;
            string Delimiter = "";

            //The marker for the next page of results.
            string NextMarker = "";

            string KeyName;
            string LastModified;
            string ETag;
            string StorageClass;
            Int64 Size;

            bool IsTruncated = true;
            Dictionary<String, Object> FileHeader;

            // Paging continues until S3 reports that the listing is no longer truncated.
            while (IsTruncated == true)
            {
                //Bucket List REST Requests
                PageResults = "?delimiter=" + Uri.EscapeDataString(Delimiter) + "&prefix=" + Uri.EscapeDataString(S3FolderKeyName) + "&marker=" + Uri.EscapeDataString(NextMarker) + "&max-keys=" + MaxKeys;  //New for directory support
                // Each query value is escaped so that a prefix or marker containing spaces,
                // slashes or ampersands stays a single parameter.
                RequestURL = MyREST.BuildS3RequestURL(UseSSL, RequestEndpoint, BucketName, "", PageResults);
                RequestMethod = "GET";
                RetVal = MakeS3Request(AWSAccessKeyId, AWSSecretAccessKey, BucketName, RequestURL, RequestMethod, null, "", S3ErrorRetries, ref ErrorNumber, ref ErrorDescription, ref LogData, ref RequestHeaders, ref ResponseStatusCode, ref ResponseStatusDescription, ref ResponseHeaders, ref ResponseString);
                WriteToLog(LogData, 3);

                if (RetVal == true)
                {
                    //Create XMLNode objects for parsing.
                    XmlDocument xmlDoc = new System.Xml.XmlDocument();
                    // With no resolver, the parser does not fetch external resources named in the
                    // response.
                    xmlDoc.XmlResolver = null;
                    xmlDoc.LoadXml(ResponseString);
                    XmlNamespaceManager xmlns = new XmlNamespaceManager(xmlDoc.NameTable);
                    // The list response uses this namespace, so every XPath below needs the amz
                    // prefix or it matches nothing.
                    xmlns.AddNamespace("amz", "http://s3.amazonaws.com/doc/2006-03-01/");  //New for namespace support
                    XmlNode xmlnode;

                    //Handle NextMarker and IsTruncated, then read the Contents nodes
                    xmlnode = xmlDoc.SelectSingleNode("/amz:ListBucketResult/amz:NextMarker", xmlns);  //New for namespace support
                    // S3 returns NextMarker only when a delimiter is sent. Otherwise the last key
                    // of the page becomes the marker below.
                    if (xmlnode != null)
                    {
                        NextMarker = xmlnode.InnerText;
                    }

                    xmlnode = xmlDoc.SelectSingleNode("/amz:ListBucketResult/amz:IsTruncated", xmlns);  //New for namespace support
                    IsTruncated = Convert.ToBoolean(xmlnode.InnerText);  //Convert to bool from string

                    XmlNodeList ContentsXMLNodes = xmlDoc.SelectNodes("/amz:ListBucketResult/amz:Contents", xmlns);  //New for namespace support
                    foreach (XmlNode currentXMLNode in ContentsXMLNodes)
                    {
                        FileHeader = new Dictionary<string, object>();

                        //Notice the use of the namespace manager here
                        xmlnode = currentXMLNode.SelectSingleNode("amz:Key", xmlns);  //New for namespace support
                        KeyName = xmlnode.InnerText;

                        xmlnode = currentXMLNode.SelectSingleNode("amz:LastModified", xmlns);  //New for namespace support
                        LastModified = xmlnode.InnerText;

                        xmlnode = currentXMLNode.SelectSingleNode("amz:ETag", xmlns);  //New for namespace support
                        ETag = xmlnode.InnerText;
                        // S3 wraps ETags in double quotes; they are removed so the value can be
                        // compared with a locally computed hash.
                        ETag = ETag.Replace("\"", "");

                        xmlnode = currentXMLNode.SelectSingleNode("amz:StorageClass", xmlns);  //New for namespace support
                        StorageClass = xmlnode.InnerText;

                        xmlnode = currentXMLNode.SelectSingleNode("amz:Size", xmlns);  //New for namespace support
                        // Size is kept as Int64 so objects over 2 GB fit.
                        Size = Convert.ToInt64(xmlnode.InnerText);  //  Convert to Int64 from string

                        // When the prefix itself exists as a key, it is not listed as an item.
                        if (KeyName != S3FolderKeyName)  //New for directory support, should probably not include these folders
                        {
                            FileHeader.Add("LastModified", LastModified);
                            FileHeader.Add("ETag", ETag);
                            FileHeader.Add("StorageClass", StorageClass);
                            FileHeader.Add("Size", Size);
                            try
                            {
                                // A duplicate key makes Add throw, and the error is rethrown with
                                // the key name, which ends the listing.
                                FullRemoteSortedDictionary.Add(KeyName, FileHeader);  //We are setting this in a new data structure
                            }
                            catch (Exception error)
                            {
                                throw new Exception("Error adding item to remote list.   KeyName=" + KeyName + "   ErrorMessage=" + error.Message);
                            }
                        }

                        //Without a delimiter the last key is used as the next marker
                        if (Delimiter == "")  //New for directory support
                        {
                            NextMarker = KeyName;
                        }
                    }

                    //If we are using a delimiter then we also read the common prefixes
                    if (Delimiter != "")   //New for directory support
                    {
                        ContentsXMLNodes = xmlDoc.SelectNodes("/amz:ListBucketResult/amz:CommonPrefixes", xmlns);
                        foreach (XmlNode currentXMLNode in ContentsXMLNodes)
                        {
                            //Notice the use of the namespace manager here
                            xmlnode = currentXMLNode.SelectSingleNode("amz:Prefix", xmlns);  //New for namespace support
                            KeyName = xmlnode.InnerText;
                        }
                    }
                }
                else
                {
                    WriteToLog("***Error enumerating files on S3.", 1);
                    string ListError = FormatErrorData(RequestURL, RequestMethod, RequestHeaders, ResponseStatusCode, ResponseStatusDescription, ResponseHeaders, ResponseString, ErrorNumber, ErrorDescription);
                    WriteToLog(ListError, 1);
                    WriteToLog("Canceling sync.", 1);

                    //Set the return code for the entire program
                    ExitCode = -1;  //Could not get remote file list error

                    break;
                }
            }
        }

        /// <summary>
        /// Sorts each remote entry into the included or excluded dictionary. The value objects are
        /// shared, so ExcludedBy also shows up in FullRemoteSortedDictionary. An entry that already
        /// has ExcludedBy makes Add throw, so each value can pass through only once.
        /// </summary>
        static void ApplyRemoteExcludeRules(ref SortedDictionary<String, Object> FullRemoteSortedDictionary, ref SortedDictionary<String, Object> IncludedRemoteSortedDictionary, ref SortedDictionary<String, Object> ExcludedRemoteSortedDictionary)
        {
            string KeyName;
            Dictionary<String, Object> KeyNameValue;
            string FolderName;

            //Apply the rules and store the results in the include or exclude hashtables, order counts
            //Notice how I can enumerate the SortedDictionary and then access it without a problem
            foreach (KeyValuePair<String, Object> kvp in FullRemoteSortedDictionary)
            {
                // Keys ending with S3FolderDelimiter are folders and are tested only against the
                // folder rules. An exclude match wins over an include-only rule, an empty pattern
                // turns its rule off, and matching ignores case.
                KeyName = kvp.Key;
                KeyNameValue = (Dictionary<String, Object>)kvp.Value;

                //New for directory support
                if (KeyName.EndsWith(S3FolderDelimiter) == true)  //This is how you can know if a key is a folder name
                {
                    //Folder names as files
                    if (ExcludeS3FoldersRegularExpression != "" && Regex.IsMatch(KeyName, ExcludeS3FoldersRegularExpression, RegexOptions.IgnoreCase) == true)
                    {
                        KeyNameValue.Add("ExcludedBy", "ExcludeS3FoldersRegularExpression");
                        ExcludedRemoteSortedDictionary.Add(KeyName, KeyNameValue);
                    }
                    else if (IncludeOnlyS3FoldersRegularExpression != "" && Regex.IsMatch(KeyName, IncludeOnlyS3FoldersRegularExpression, RegexOptions.IgnoreCase) == false)
                    {
                        KeyNameValue.Add("ExcludedBy", "IncludeOnlyS3FoldersRegularExpression");
                        ExcludedRemoteSortedDictionary.Add(KeyName, KeyNameValue);
                    }
                    else
                    {
                        IncludedRemoteSortedDictionary.Add(KeyName, KeyNameValue);
                    }
                }
                else
                {
                    //We need to extract the folder names from partial path objects
                    if (KeyName.Contains(S3FolderDelimiter))
                    {
                        // The folder part keeps its trailing delimiter, so "photos/2020/a.jpg"
                        // gives "photos/2020/".
                        FolderName = KeyName.Substring(0, KeyName.LastIndexOf(S3FolderDelimiter) + 1);
                    }
                    else
                    {
                        // A top-level key gets "" as its folder. An include-only folder pattern
                        // that cannot match the empty string therefore excludes every top-level
                        // file.
                        FolderName = "";
                    }

                    //Folder exclusions
                    if (ExcludeS3FoldersRegularExpression != "" && Regex.IsMatch(FolderName, ExcludeS3FoldersRegularExpression, RegexOptions.IgnoreCase) == true)
                    {
                        // Folder rules are checked before file rules, so a file in an excluded
                        // folder is reported as excluded by the folder rule.
                        KeyNameValue.Add("ExcludedBy", "ExcludeS3FoldersRegularExpression");
                        ExcludedRemoteSortedDictionary.Add(KeyName, KeyNameValue);
                    }
                    else if (IncludeOnlyS3FoldersRegularExpression != "" && Regex.IsMatch(FolderName, IncludeOnlyS3FoldersRegularExpression, RegexOptions.IgnoreCase) == false)
                    {
                        KeyNameValue.Add("ExcludedBy", "IncludeOnlyS3FoldersRegularExpression");
                        ExcludedRemoteSortedDictionary.Add(KeyName, KeyNameValue);
                    }
                    //File exclusions
                    else if (ExcludeS3FilesRegularExpression != "" && Regex.IsMatch(KeyName, ExcludeS3FilesRegularExpression, RegexOptions.IgnoreCase) == true)
                    {
                        KeyNameValue.Add("ExcludedBy", "ExcludeS3FilesRegularExpression");
                        ExcludedRemoteSortedDictionary.Add(KeyName, KeyNameValue);
                    }
                    else if (IncludeOnlyS3FilesRegularExpression != "" && Regex.IsMatch(KeyName, IncludeOnlyS3FilesRegularExpression, RegexOptions.IgnoreCase) == false)
                    {
                        KeyNameValue.Add("ExcludedBy", "IncludeOnlyS3FilesRegularExpression");
                        ExcludedRemoteSortedDictionary.Add(KeyName, KeyNameValue);
                    }
                    else
                    {
                        IncludedRemoteSortedDictionary.Add(KeyName, KeyNameValue);
                    }
                }
            }
        }

        /// <summary>
        /// Removes every parent folder key of KeyName: "a/b/c.txt" removes "a/b/" and then "a/". A
        /// folder key such as "a/b/" removes itself first. Keys that are absent are ignored.
        /// </summary>
        static void RemoveParentFoldersFromS3Hashtable(string KeyName, ref Hashtable S3Hashtable)
        {
            string MyKeyName = KeyName;

            //Remove each parent folder of the key from the hashtable
            while (MyKeyName.Contains(S3FolderDelimiter))
            {
                // The +1 keeps the delimiter in the folder key, which assumes a one-character
                // S3FolderDelimiter. The next Substring drops it so the following pass finds the
                // level above.
                MyKeyName = MyKeyName.Substring(0, MyKeyName.LastIndexOf(S3FolderDelimiter) + 1);
                S3Hashtable.Remove(MyKeyName);
                MyKeyName = MyKeyName.Substring(0, MyKeyName.LastIndexOf(S3FolderDelimiter));
            }
        }

        /// <summary>
        /// Unlike the Hashtable version, this stops at the first folder that is not present. For
        /// "a/b/c.txt" with no "a/b/" entry, "a/" is left in place.
        /// </summary>
        static void RemoveParentFoldersFromSortedDictionary(string KeyName, ref SortedDictionary<String, Object> MySortedDictionary)
        {
            //Remove the parent folders one by one, stop at the first folder that we cannot remove
            string MyKeyName = KeyName;

            while (MyKeyName.Contains(S3FolderDelimiter))
            {
                MyKeyName = MyKeyName.Substring(0, MyKeyName.LastIndexOf(S3FolderDelimiter) + 1);
                if (MySortedDictionary.ContainsKey(MyKeyName) == true)
                {
                    MySortedDictionary.Remove(MyKeyName);
                    MyKeyName = MyKeyName.Substring(0, MyKeyName.LastIndexOf(S3FolderDelimiter));
                }
                else
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Walks CurrentFolder recursively into three dictionaries keyed by full local path. Every
        /// file and subfolder found goes into the full list and into either the included or the
        /// excluded one. Excluded folders are not entered, so nothing under them appears in any
        /// list.
        /// </summary>
        static void GetFullLocalSortedDictionary(string BaseFolder, string CurrentFolder, ref SortedDictionary<String, Object> FullLocalSortedDictionary, ref SortedDictionary<String, Object> IncludedLocalSortedDictionary, ref SortedDictionary<String, Object> ExcludedLocalSortedDictionary)
        {
            string[] Files = { };
            bool FolderListIsValid = false;
            Int64 FileLength = 0;
            DateTime FileLastWriteTime = DateTime.MinValue;
            Dictionary<String, Object> FileHeader;
            
            //New Improvement
            try
            {
                Files = MyFileSystemCaller.GetFiles(CurrentFolder);
                FolderListIsValid = true;
            }
            catch (Exception error)
            {
                WriteToLog("***Warning, listing local folder failed.   FolderName=" + CurrentFolder + "   Error=" + error.Message, 1);
                
                //Set the return code for the entire program
                if (ExitCode == 0)
                {
                    // -2 is set only while ExitCode is still 0, so an earlier -1 is never
                    // overwritten.
                    ExitCode = -2;  //File listing had errors
                }
            }

            if (FolderListIsValid == true)
            {
                //Construct our KeyName to be stored in the .NET data structure, and also add any excludes.
                string[] SubFolders;
                foreach (string File in Files)
                {
                    //Get the attributes about the files here.
                    bool FileAttributesHasBeenFound = false;

                    try
                    {
                        FileLength = MyFileSystemCaller.FileInfoLength(File);
                        FileLastWriteTime = MyFileSystemCaller.FileInfoLastWriteTime(File);
                        FileAttributesHasBeenFound = true;
                    }
                    catch (Exception error)
                    {
                        WriteToLog("***Warning listing local file failed.   FileName=" + File + "   Error=" + error.Message, 1);
                        //Set the return code for the entire program
                        if (ExitCode == 0)
                        {
                            ExitCode = -2;  //File listing had errors
                        }
                    }

                    // A file whose size or time could not be read is left out of all lists, and
                    // the walk goes on.
                    if (FileAttributesHasBeenFound == true)
                    {
                        FileHeader = new Dictionary<string, object>();
                        FileHeader.Add("Size", FileLength);
                        // Modified is a UTC file time, in 100-nanosecond ticks since 1601.
                        FileHeader.Add("Modified", FileLastWriteTime.ToFileTimeUtc());

                        //Add to main list
                        try
                        {
                            // Files enter the full list before filtering, so excluded files are
                            // still known.
                            FullLocalSortedDictionary.Add(File, FileHeader);
                        }
                        catch (Exception error)
                        {
                            throw new Exception("Error adding item to local list.   FileName=" + File + "   ErrorMessage=" + error.Message);
                        }

                        //Add exclude filters
                        if (ExcludeLocalFilesRegularExpression != "" && Regex.IsMatch(File, ExcludeLocalFilesRegularExpression, RegexOptions.IgnoreCase) == true)
                        {
                            FileHeader.Add("ExcludedBy", "ExcludeLocalFilesRegularExpression");
                            ExcludedLocalSortedDictionary.Add(File, FileHeader);
                        }
                        else if (IncludeOnlyLocalFilesRegularExpression != "" && Regex.IsMatch(File, IncludeOnlyLocalFilesRegularExpression, RegexOptions.IgnoreCase) == false)
                        {
                            FileHeader.Add("ExcludedBy", "IncludeOnlyLocalFilesRegularExpression");
                            ExcludedLocalSortedDictionary.Add(File, FileHeader);
                        }
                        else
                        {
                            IncludedLocalSortedDictionary.Add(File, FileHeader);
                        }
                    }
                }

                //Sub Folders - NOTE: IncludeLocalSubfolders is false, that means only the first directory level should be enumerated for files.
                SubFolders = new string[] { };
                try
                {
                    SubFolders = MyFileSystemCaller.GetDirectories(CurrentFolder);
                }
                catch (Exception error)
                {
                    // Unlike a failed file listing, a failed subfolder listing ends the whole
                    // walk.
                    throw new Exception("Error listing local folders.   CurrentFolder=" + CurrentFolder + "   ErrorMessage=" + error.Message);
                }

                string FolderNameFull;
                foreach (string SubFolder in SubFolders)
                {
                    FileHeader = new Dictionary<string, object>();
                    FolderNameFull = SubFolder;
                    // Folder keys always end with LocalFolderDelimiter, which is how later code
                    // tells them apart from files. A folder has an empty header with no Size or
                    // Modified.
                    if (SubFolder.EndsWith(LocalFolderDelimiter) == false)
                    {
                        FolderNameFull += LocalFolderDelimiter;
                    }

                    //Add to main list
                    try
                    {
                        FullLocalSortedDictionary.Add(FolderNameFull, FileHeader);
                    }
                    catch (Exception error)
                    {
                        throw new Exception("Error adding item to local list.   FolderNameFull=" + FolderNameFull + "   ErrorMessage=" + error.Message);
                    }

                    //Add exclude filters
                    //Windows folder names are case insensitive
                    if (IncludeLocalSubFolders == false)
                    {
                        // With subfolders turned off, each subfolder is still listed, as excluded,
                        // but is not walked.
                        FileHeader.Add("ExcludedBy", "IncludeLocalSubFolders");
                        ExcludedLocalSortedDictionary.Add(FolderNameFull, FileHeader);
                    }
                    else if (ExcludeLocalFoldersArrayList.Count > 0 && ExcludeLocalFoldersArrayList.Contains(FolderNameFull.ToLower()))
                    {
                        // The list is compared with the lowercased full path ending in the
                        // delimiter, so its entries must be in that form.
                        FileHeader.Add("ExcludedBy", "ExcludeLocalFolders");
                        ExcludedLocalSortedDictionary.Add(FolderNameFull, FileHeader);
                    }
                    else if (ExcludeLocalFoldersRegularExpression != "" && Regex.IsMatch(FolderNameFull, ExcludeLocalFoldersRegularExpression, RegexOptions.IgnoreCase) == true)
                    {
                        FileHeader.Add("ExcludedBy", "ExcludeLocalFoldersRegularExpression");
                        ExcludedLocalSortedDictionary.Add(FolderNameFull, FileHeader);
                    }
                    else if (IncludeOnlyLocalFoldersRegularExpression != "" && Regex.IsMatch(FolderNameFull, IncludeOnlyLocalFoldersRegularExpression, RegexOptions.IgnoreCase) == false)
                    {
                        FileHeader.Add("ExcludedBy", "IncludeOnlyLocalFoldersRegularExpression");
                        ExcludedLocalSortedDictionary.Add(FolderNameFull, FileHeader);
                    }
                    else  //Recursion here into this function again but with a new folder base.
                    {
                        IncludedLocalSortedDictionary.Add(FolderNameFull, FileHeader);
                        // BaseFolder is passed on unchanged; only CurrentFolder moves down.
                        GetFullLocalSortedDictionary(BaseFolder, FolderNameFull, ref FullLocalSortedDictionary, ref IncludedLocalSortedDictionary, ref ExcludedLocalSortedDictionary);  //Since we support subdirectories this is how we enumerate all of the subsequent directories for files.   
                    }
                }
            }
        }

        /// <summary>
        /// Checks that both rule sets agree on every included item. A local item that the S3 rules
        /// exclude would be uploaded on every run, and an S3 item that the local rules exclude
        /// would be downloaded on every run. This method only logs and sets ExitCode to -1, so
        /// callers must check ExitCode.
        /// </summary>
        static void CheckForExcludeRulesConflicts(ref SortedDictionary<String, Object> IncludedLocalSortedDictionary, ref SortedDictionary<String, Object> IncludedRemoteSortedDictionary)
        {
            bool ConflictFound = false;

            //Run the key name of each included local item through the S3 rules
            SortedDictionary<String, Object> LocalAsRemoteSortedDictionary = new SortedDictionary<String, Object>(StringComparer.Ordinal);
            SortedDictionary<String, Object> LocalAsRemoteIncludedSortedDictionary = new SortedDictionary<String, Object>(StringComparer.Ordinal);
            SortedDictionary<String, Object> LocalAsRemoteExcludedSortedDictionary = new SortedDictionary<String, Object>(StringComparer.Ordinal);
            foreach (KeyValuePair<String, Object> kvp in IncludedLocalSortedDictionary)
            {
                // Fresh empty values are used because ApplyRemoteExcludeRules adds ExcludedBy to
                // them, and the real local entries must not change. The indexer lets two local
                // paths that map to one key overwrite each other without throwing.
                LocalAsRemoteSortedDictionary[ConvertLocalPathToKeyName(kvp.Key)] = new Dictionary<String, Object>();
            }
            ApplyRemoteExcludeRules(ref LocalAsRemoteSortedDictionary, ref LocalAsRemoteIncludedSortedDictionary, ref LocalAsRemoteExcludedSortedDictionary);
            foreach (KeyValuePair<String, Object> kvp in LocalAsRemoteExcludedSortedDictionary)
            {
                WriteToLog("***Error, a local item is included but the S3 rules exclude it, so it would be uploaded on every run.  Change the include and exclude rules so both sides agree.   LocalItem=" + ConvertKeyNameToLocalPath(kvp.Key) + "   KeyName=" + kvp.Key + "   ExcludedBy=" + ((Dictionary<String, Object>)kvp.Value)["ExcludedBy"], 1);
                ConflictFound = true;
            }

            //Run the local path of each included S3 item through the local rules
            foreach (KeyValuePair<String, Object> kvp in IncludedRemoteSortedDictionary)
            {
                string LocalPath = ConvertKeyNameToLocalPath(kvp.Key);
                string ExcludedBy = GetLocalExcludedBy(LocalPath);
                if (ExcludedBy != "")
                {
                    WriteToLog("***Error, an S3 item is included but the local rules exclude it, so it would be downloaded on every run.  Change the include and exclude rules so both sides agree.   KeyName=" + kvp.Key + "   LocalItem=" + LocalPath + "   ExcludedBy=" + ExcludedBy, 1);
                    ConflictFound = true;
                }
            }

            if (ConflictFound)
            {
                WriteToLog("Canceling sync.", 1);
                ExitCode = -1;
            }
        }

        //The local rule that GetFullLocalSortedDictionary would exclude a path by, checking each folder on the way, or "" when it is included
        static string GetLocalExcludedBy(string LocalPath)
        {
            // LocalPath must start with LocalFolderPath, which must end with LocalFolderDelimiter.
            // The split uses only the delimiter's first character.
            string FolderNameFull = LocalFolderPath;
            string[] Pieces = LocalPath.Substring(LocalFolderPath.Length).Split(LocalFolderDelimiter[0]);
            // Every piece but the last is a folder, checked from the top down in the same order
            // GetFullLocalSortedDictionary uses, so keep the two in step. For "C:\data\" and
            // "C:\data\a\b\f.txt" this checks "C:\data\a\" and "C:\data\a\b\", then the file rules
            // on the full path.
            for (int i = 0; i < Pieces.Length - 1; i++)
            {
                FolderNameFull = FolderNameFull + Pieces[i] + LocalFolderDelimiter;
                // With subfolders turned off, any nested path fails here. A top-level file has a
                // single piece and skips the loop.
                if (IncludeLocalSubFolders == false)
                {
                    return "IncludeLocalSubFolders";
                }
                else if (ExcludeLocalFoldersArrayList.Count > 0 && ExcludeLocalFoldersArrayList.Contains(FolderNameFull.ToLower()))
                {
                    return "ExcludeLocalFolders";
                }
                else if (ExcludeLocalFoldersRegularExpression != "" && Regex.IsMatch(FolderNameFull, ExcludeLocalFoldersRegularExpression, RegexOptions.IgnoreCase) == true)
                {
                    return "ExcludeLocalFoldersRegularExpression";
                }
                else if (IncludeOnlyLocalFoldersRegularExpression != "" && Regex.IsMatch(FolderNameFull, IncludeOnlyLocalFoldersRegularExpression, RegexOptions.IgnoreCase) == false)
                {
                    return "IncludeOnlyLocalFoldersRegularExpression";
                }
            }
            // A folder path ends with the delimiter, so its last piece is "" and the file rules
            // are skipped.
            if (!LocalPath.EndsWith(LocalFolderDelimiter))
            {
                if (ExcludeLocalFilesRegularExpression != "" && Regex.IsMatch(LocalPath, ExcludeLocalFilesRegularExpression, RegexOptions.IgnoreCase) == true)
                {
                    return "ExcludeLocalFilesRegularExpression";
                }
                else if (IncludeOnlyLocalFilesRegularExpression != "" && Regex.IsMatch(LocalPath, IncludeOnlyLocalFilesRegularExpression, RegexOptions.IgnoreCase) == false)
                {
                    return "IncludeOnlyLocalFilesRegularExpression";
                }
            }
            return "";
        }
    }
}
