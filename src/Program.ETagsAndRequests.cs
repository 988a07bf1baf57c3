/*
 * Fills in ETag data for remote S3 objects and local files, and sends signed S3 requests with
 * retries. PopulateRemoteETagProperty runs up to eight parallel HEAD requests through
 * MakeS3Request, only for entries whose ETag contains a hyphen, and copies the multipart-ETag and
 * local-date-modified metadata headers into each entry's property dictionary.
 * PopulateLocalETagProperty hashes local files on up to four workers and adds an "ETag" entry to
 * each property dictionary. Both methods report failure by setting ExitCode to -1 and breaking
 * their loop. MakeS3Request builds the headers, signs with version 2 or 4 according to
 * SignatureVersion, logs the exchange and retries some failures with growing waits.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Threading;
using System.Threading.Tasks;


namespace S3Sync
{
    partial class Program
    {
        /// <summary>
        /// Changes the property dictionaries held as values of the included entries in place, so
        /// the caller sees the added keys. Each parallel iteration writes only to its own entry's
        /// dictionary.
        /// </summary>
        static void PopulateRemoteETagProperty(ref SortedDictionary<string,object> IncludedRemoteSortedDictionary,ref SortedDictionary<string, object> FullRemoteSortedDictionary)
        {
            CancellationTokenSource cancelTokenSource = new CancellationTokenSource();
            ParallelOptions parallelOptions = new ParallelOptions();
            parallelOptions.CancellationToken = cancelTokenSource.Token;
            parallelOptions.MaxDegreeOfParallelism = 8;

            Parallel.ForEach(IncludedRemoteSortedDictionary, parallelOptions, (MyKeyValuePair, MyParallelLoopState) =>
            {
                // Each iteration creates its own REST object and request and response variables,
                // so the parallel workers share no per-request state.
                SprightlySoftAWS.REST REST = new SprightlySoftAWS.REST();
                String RequestURL;
                String RequestMethod;
                Dictionary<String, String> RequestHeaders;
                int ResponseStatusCode;
                String ResponseStatusDescription = "";
                Dictionary<String, String> ResponseHeaders;
                int ErrorNumber = 0;
                String ErrorDescription = "";
                String LogData = "";
                RequestHeaders = new Dictionary<string, string>();
                ResponseStatusCode = 0;
                String ResponseStringFormatted = "";
                ResponseHeaders = new Dictionary<string, string>();
           

                Dictionary<string, object> PropertiesDictionary = (Dictionary<string, object>)MyKeyValuePair.Value;
                // Only entries whose ETag contains a hyphen, the form S3 gives multipart uploads,
                // get a HEAD request. All other entries are left unchanged. The dictionary must
                // already hold an "ETag" key, or the indexer throws.
                if (PropertiesDictionary["ETag"].ToString().Contains("-"))
                {
                    WriteToLog("   Getting ETag for S3 file.   KeyName=" + MyKeyValuePair.Key, 2);
                    RequestURL = REST.BuildS3RequestURL(UseSSL, RequestEndpoint, BucketName, MyKeyValuePair.Key,"");
                    RequestMethod = "HEAD";

                    // Only the customer-key encryption headers are copied from the upload headers,
                    // because S3 needs the same key headers to answer a HEAD on an object stored
                    // with a customer-provided key.
                    foreach (KeyValuePair<string,string> obj in UploadHeadersDictionary)
                    {
                        if (obj.Key.StartsWith("x-amz-server-side-encryption-customer"))
                        {
                            RequestHeaders.Add(obj.Key, obj.Value);
                        }
                    }

                    // RequestHeaders is both the input and a ref output. After the call it holds
                    // REST's RequestHeaders, which FormatErrorData logs on failure.
                    bool Success = MakeS3Request(AWSAccessKeyId, AWSSecretAccessKey, BucketName, RequestURL, RequestMethod, RequestHeaders, "",S3ErrorRetries, ref ErrorNumber, ref ErrorDescription, ref LogData, ref RequestHeaders, ref ResponseStatusCode, ref ResponseStatusDescription, ref ResponseHeaders, ref ResponseStringFormatted);
                    WriteToLog(LogData, 3);

                    if (Success)
                    {
                        if (ResponseHeaders.ContainsKey("x-amz-meta-multipart-etag"))
                        {
                            // Overwrites any MultipartETag already stored for this entry.
                            PropertiesDictionary["MultipartETag"] = ResponseHeaders["x-amz-meta-multipart-etag"];    //Keep track of ETag in meta-data field also
                        }
                        if (ResponseHeaders.ContainsKey("x-amz-meta-local-date-modified"))
                        {
                            // A LocalDateModified value that is already present is kept.
                            // Convert.ToInt64 throws if the header is not a number, and
                            // Parallel.ForEach then rethrows it wrapped in an AggregateException.
                            if (!PropertiesDictionary.ContainsKey("LocalDateModified"))
                            {
                                PropertiesDictionary.Add("LocalDateModified", Convert.ToInt64(ResponseHeaders["x-amz-meta-local-date-modified"]));
                            }
                        }                        
                    }
                    else
                    {
                        WriteToLog("***Error, getting ETag for S3 file failed.   KeyName=" + MyKeyValuePair.Key, 1);
                        String FormattedErrorData = FormatErrorData(RequestURL, RequestMethod, RequestHeaders, ResponseStatusCode, ResponseStatusDescription, ResponseHeaders, ResponseStringFormatted, ErrorNumber, ErrorDescription);
                        WriteToLog(FormattedErrorData, 1);
                        WriteToLog("Canceling sync.", 1);
                        ExitCode = -1;
                        // Break stops new iterations with higher indexes from starting, but
                        // iterations already running still finish.
                        MyParallelLoopState.Break();
                    }
                }
            }
            ); //Parallel for each

        }//PopulateRemoteETagProperty


        /// <summary>
        /// Keys are local paths, and each value must be a Dictionary&lt;String, Object&gt; without
        /// an "ETag" key, because Add below throws on a duplicate. Running the method twice over
        /// the same dictionaries therefore fails.
        /// </summary>
        static void PopulateLocalETagProperty(ref SortedDictionary<String, object> IncludedLocalSortedDictionary)
        {            
            // Reset before the loop so the counter reflects only this pass.
            ETagsCalculated = 0;
            CancellationTokenSource cancelTokenSource = new CancellationTokenSource();
            ParallelOptions parallelOptions = new ParallelOptions();
            parallelOptions.CancellationToken = cancelTokenSource.Token;
            // At most four files are hashed at once.
            parallelOptions.MaxDegreeOfParallelism = 4;

            Parallel.ForEach(IncludedLocalSortedDictionary, parallelOptions, (MyKeyValuePair, MyParallelLoopState) =>
            {
                SprightlySoftAWS.S3.CalculateHash CalcHash = new SprightlySoftAWS.S3.CalculateHash();
                String ETag = "";

                try
                {
                    WriteToLog("   Calculating ETag for local file.   FileName=" + MyKeyValuePair.Key, 3);
                    // Keys ending with the folder delimiter keep the empty ETag.
                    if (!MyKeyValuePair.Key.EndsWith(LocalFolderDelimiter))  //Folders have no ETag
                        ETag = CalcHash.CalculateETagFromFile(MyKeyValuePair.Key);

                }
                catch (Exception ex)
                {
                    // After a failure ETag stays empty. The lock block below still runs, so the
                    // entry gets an empty "ETag" value.
                    WriteToLog("***Error, calculating ETag for local file failed.   FileName=" + MyKeyValuePair.Key, 1);
                    WriteToLog("ex.Message=" + ex.Message, 1);
                    WriteToLog("LogData=" + CalcHash.LogData, 1);
                    WriteToLog("Canceling sync.", 1);
                    ExitCode = -1;
                    MyParallelLoopState.Break();
                }

                // LogLockObject serializes the shared counter increment together with the
                // dictionary Add.
                lock (LogLockObject)
                {
                    ETagsCalculated++;

                    Dictionary<String, Object> PropertiesDictionary = (Dictionary<String, Object>)MyKeyValuePair.Value;
                    PropertiesDictionary.Add("ETag", ETag);
                }

            }
            ); //Parallel for each
                
        
        }//PopulateLocalETagProperty




        /// <summary>
        /// Returns the result of the last REST.MakeRequest attempt. The ref outputs also describe
        /// that last attempt. A RetryTimes of n allows up to n+1 attempts, for example 3 gives four
        /// tries.
        /// </summary>
        static bool MakeS3Request(String AWSAccessKeyId, String AWSSecretAccessKey, String BucketName, String RequestURL, String RequestMethod, Dictionary<String, String> UserInputRequestHeaders,
            String SendData, int RetryTimes, ref int ErrorNumber, ref String ErrorDescription, ref String LogData, ref Dictionary<String, String> RequestHeaders,
            ref int ResponseStatusCode, ref String ResponseStatusDescription, ref Dictionary<String, String> ResponseHeaders, ref String ResponseStringFormatted)
        {
            bool Success = false;
              
            SprightlySoftAWS.REST REST = new SprightlySoftAWS.REST();
            // Requests go through the system default proxy, which is given the current user's
            // default credentials.
            IWebProxy proxy = System.Net.WebRequest.DefaultWebProxy;
            proxy.Credentials = System.Net.CredentialCache.DefaultCredentials;
            REST.Proxy = proxy;
            REST.IgnoreSSLCertificateErrors = IgnoreSSLCertificateErrors;

            // When RetryTimes is negative the loop never runs, and the method returns true with an
            // empty LogData.
            Success = true;
            LogData = "";

            Uri MyUri = new Uri(RequestURL);
            Dictionary<String, String> RequestHeadersCombined;
            String AuthorizationValue;
            SprightlySoftAWS.S3.CalculateHash CalcHash = new SprightlySoftAWS.S3.CalculateHash();
            String HashOfSendData;
            String StringThatWasSigned = "";
            String Signature = "";


            // Headers are rebuilt on every attempt, so each retry carries a fresh date and
            // signature. Add throws if a user header repeats a default header or uses the
            // x-amz-date or Authorization name.
            for (int Retries = 0; Retries <= RetryTimes; Retries++)
            {
                RequestHeadersCombined = new Dictionary<string, string>();

                if (UserInputRequestHeaders != null)
                {
                    foreach (KeyValuePair<string, string> MyKeyValuePair in UserInputRequestHeaders)
                    {
                        RequestHeadersCombined.Add(MyKeyValuePair.Key, MyKeyValuePair.Value);
                    }
                }

                foreach (KeyValuePair<string, string> DefaultRequestHeader in RequestHeadersDictionary)
                {
                    RequestHeadersCombined.Add(DefaultRequestHeader.Key, DefaultRequestHeader.Value);
                }


                // Only the exact string "2" selects version 2 signing with an RFC 1123 date. Any
                // other value uses version 4.
                if (SignatureVersion == "2")
                {
                    RequestHeadersCombined.Add("x-amz-date", DateTime.UtcNow.ToString("r"));
                    AuthorizationValue = REST.GetS3AuthorizationValueByParts(BucketName, MyUri.AbsolutePath, MyUri.Query, RequestMethod, RequestHeadersCombined, AWSAccessKeyId, AWSSecretAccessKey, ref StringThatWasSigned);
                    RequestHeadersCombined.Add("Authorization", AuthorizationValue);
                }
                else
                {
                    RequestHeadersCombined.Add("x-amz-date", DateTime.UtcNow.ToString("yyyyMMddTHHmmssZ", CultureInfo.InvariantCulture));
                    // Version 4 signs the SHA-256 of the body and sends the same hash in
                    // x-amz-content-sha256. For an empty body, such as a HEAD request, this is the
                    // hash of an empty string.
                    HashOfSendData = CalcHash.CalculateSHA256FromString(SendData);
                    RequestHeadersCombined.Add("x-amz-content-sha256", HashOfSendData);
                    AuthorizationValue = REST.GetAWSSignatureVersion4Value(RequestHeadersCombined, RequestURL, "s3", Region, RequestMethod, HashOfSendData, AWSAccessKeyId, AWSSecretAccessKey, ref Signature, ref StringThatWasSigned);

                    RequestHeadersCombined.Add("Authorization", AuthorizationValue);
                }                

                LogData += System.Environment.NewLine;
                LogData += "-Request Started " + DateTime.Now.ToString() + System.Environment.NewLine;
                LogData += "-RequestURL=" + RequestURL + System.Environment.NewLine;
                LogData += "-RequestMethod=" + RequestMethod + System.Environment.NewLine;
                foreach (KeyValuePair<string, string> RequestHeader in RequestHeadersCombined)
                {
                    String LoggedHeaderValue = RequestHeader.Value;
                    // The customer encryption key is masked in the log. The match ignores case.
                    if (String.Equals(RequestHeader.Key, "x-amz-server-side-encryption-customer-key", StringComparison.OrdinalIgnoreCase))
                    {
                        LoggedHeaderValue = "***";
                    }
                    LogData += "-RequestHeader=" + RequestHeader.Key + ":" + LoggedHeaderValue + System.Environment.NewLine;
                }
                LogData += "-RequestPostData=" + SendData + System.Environment.NewLine;

                Success = REST.MakeRequest(RequestURL, RequestMethod, RequestHeadersCombined, SendData);

                LogData += "-Request Complete " + DateTime.Now.ToString() + System.Environment.NewLine;
                LogData += "-ResponseErrorNumber=" + REST.ErrorNumber + System.Environment.NewLine;
                LogData += "-ResponseErrorDescription=" + REST.ErrorDescription + System.Environment.NewLine;
                LogData += "-ResponseStatusCode=" + REST.ResponseStatusCode + System.Environment.NewLine;
                LogData += "-ResponseStatusDescription=" + REST.ResponseStatusDescription + System.Environment.NewLine;

                if (REST.ResponseHeaders != null)
                {
                    foreach (KeyValuePair<string, string> ResponseHeader in REST.ResponseHeaders)
                    {
                        LogData += "-ResponseHeader=" + ResponseHeader.Key + ":" + ResponseHeader.Value + System.Environment.NewLine;
                    }
                }

                LogData += "-ResponseString=" + REST.ResponseString + System.Environment.NewLine;
                ErrorNumber = REST.ErrorNumber;
                ErrorDescription = REST.ErrorDescription;
                // These outputs are overwritten on each attempt, so after the loop they hold the
                // last response.
                RequestHeaders = REST.RequestHeaders;
                ResponseStatusCode = REST.ResponseStatusCode;
                ResponseStatusDescription = REST.ResponseStatusDescription;
                ResponseHeaders = REST.ResponseHeaders;
                ResponseStringFormatted = REST.ResponseStringFormatted;

                if (Success == true)
                {
                    break;
                }
                else
                {
                    // On a 403 SignatureDoesNotMatch reply, the string that was signed is logged
                    // so it can be compared with S3's error response.
                    if (REST.ResponseStatusCode == 403 && REST.ResponseString.Contains("SignatureDoesNotMatch"))
                    {
                        LogData += "-StringThatWasSigned=" + StringThatWasSigned + System.Environment.NewLine;
                    }

                    if (REST.ResponseStatusCode == 500 || REST.ResponseStatusCode == 503)
                    {
                        // The wait is Retries squared seconds, capped at 60. Retries 0 gives no
                        // wait, 1 gives 1 s, 3 gives 9 s, 7 gives 49 s, and 8 gives 64, which is
                        // 60 or more, so the wait is 60 s.
                        if ((Retries * Retries) < 60)
                            System.Threading.Thread.Sleep(1000 * Retries * Retries);
                        else
                            System.Threading.Thread.Sleep(60000);
                    }
                    else if (REST.ResponseStatusCode == 0 && REST.ErrorNumber == 1003)  //Timeout errors
                    {
                        // A status code of 0 with error 1003 is treated as a timeout and uses the
                        // same squared-seconds schedule.
                        if ((Retries * Retries) < 60)
                            System.Threading.Thread.Sleep(1000 * Retries * Retries);
                        else
                            System.Threading.Thread.Sleep(60000);
                    }
                    else if (REST.ErrorNumber == 1004)  //HTTP/0.9 error
                    {
                        // Error 1004 is retried on the same schedule whatever the status code.
                        if ((Retries * Retries) < 60)
                            System.Threading.Thread.Sleep(1000 * Retries * Retries);
                        else
                            System.Threading.Thread.Sleep(60000);
                    }
                    else
                    {
                        // Any other failure, such as a 403 or 404, is returned at once without
                        // retrying.
                        break;
                    }
                }

            }

            // If every attempt failed, this is false and the outputs describe the final failure.
            return Success;
        }//MakeS3Request
        



    }//Program
}
