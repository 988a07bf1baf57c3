/*
 * Uploads file ranges to S3 with signed requests and retries, copies each transfer's progress and
 * state into shared per-thread slot arrays, and redraws those slots as a block of console lines
 * that log output blanks before printing. WriteToLog and WriteToLogForConsole work under
 * LogLockObject. Each appends a line to the log file and to two email queues: a head queue of the
 * first lines and a bounded tail queue of the latest ones. SendEmailLog later drains both queues
 * into an email body and builds the subject from tags. Settings come from
 * GetValueFromConfigOrArgument, where a command-line switch overrides the app config value.
 * InitializeLogFile tests the log file and clears LogFilePath if the file cannot be opened, which
 * turns off file output for every later log call.
 */
using System;
using System.Net;
using System.Net.Mail;
using System.Collections;
using System.Collections.Generic;
using System.Configuration;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Text;
using System.IO;
using System.Threading;
using System.Xml;
using System.Text.RegularExpressions;
using System.Reflection;
using System.Diagnostics;
using SprightlySoftAWS.S3;
using SprightlySoftAWS;

namespace S3Sync
{
    partial class Program
    {
        /// <summary>
        /// Uploads the range of LocalFile given by OffsetStart and OffsetEnd to RequestURL, making
        /// up to RetryTimes + 1 attempts, and returns whether the last attempt succeeded.
        /// MultipartIndex -1 selects the single-part slot UploadTransferThreadsArray[ThreadIndex];
        /// any other value selects that slot's MultipartThreadObjectArray entry. The ref parameters
        /// receive the error, request and response details of the final attempt, and LogData holds
        /// a text record of every attempt in order.
        /// </summary>
        static bool UploadFileToS3(string AWSAccessKeyId, string AWSSecretAccessKey, string BucketName, string RequestURL, string RequestMethod, Dictionary<string, string> UserInputRequestHeaders, string LocalFile, long OffsetStart, long OffsetEnd, int RetryTimes, int ThreadIndex, int MultipartIndex, ref int ErrorNumber, ref string ErrorDescription, ref string LogData, ref Dictionary<string, string> RequestHeaders, ref int ResponseStatusCode, ref string ResponseStatusDescription, ref Dictionary<string, string> ResponseHeaders, ref string ResponseStringFormatted)
        {
            bool Result = true;
            // LogData is reset here and only appended to afterward, so after two attempts it holds
            // both request/response blocks, the first one first.
            LogData = "";

            // The URL is parsed once, outside the loop; its AbsolutePath and Query feed the
            // version 2 signature on every attempt.
            Uri RequestUri = new Uri(RequestURL);
            Dictionary<string, string> requestHeaders;
            string AuthorizationValue;

            REST MyREST = new REST();
            string Signature = "";
            string StringToSign = "";

            UploadEstimate MyUploadLocal = new UploadEstimate();

            // Uses the system default proxy, authenticated with the current user's default
            // credentials.
            IWebProxy MyProxy = WebRequest.DefaultWebProxy;
            MyProxy.Credentials = CredentialCache.DefaultCredentials;
            MyUploadLocal.Proxy = MyProxy;

            MyUploadLocal.IgnoreSSLCertificateErrors = IgnoreSSLCertificateErrors;
            MyUploadLocal.ProgressUpdateMilliseconds = 500;
            MyUploadLocal.AbortIfNoProgressChangedSeconds = 300;

            // A limit of zero or less leaves the component's own speed setting untouched.
            if (ThreadUploadSpeedLimitKBps > 0)
            {
                MyUploadLocal.LimitKBpsSpeed = ThreadUploadSpeedLimitKBps;
            }

            // The handlers are kept in locals so the same delegate instances can be unsubscribed
            // after the loop. The anonymous methods capture MyUploadLocal and both indexes, so
            // each event reports into this call's own progress slot.
            UploadEstimate.ProgressUpdateEventEventHandler ProgressUpdateHandler = null;
            Upload.StateChangedEventEventHandler UploadStateChangedHandler = null;
            if (ShowTransferProgress)
            {
                // This event updates the console output.
                ProgressUpdateHandler = new UploadEstimate.ProgressUpdateEventEventHandler(delegate { MyUploadLocal_ProgressUpdateEvent(ref MyUploadLocal, ThreadIndex, MultipartIndex); });

                // This event outputs text when the state changes, for example to Complete or Aborted.
                UploadStateChangedHandler = new Upload.StateChangedEventEventHandler(delegate { MyUploadLocal_StateChangedEvent(ref MyUploadLocal, ThreadIndex, MultipartIndex); });

                MyUploadLocal.ProgressUpdateEvent += ProgressUpdateHandler;
                MyUploadLocal.StateChangedEvent += UploadStateChangedHandler;
            }

            // RetryIndex starts at 0, so RetryTimes 3 allows four attempts; the loop ends early on
            // success or on an error that is not one of the retryable cases below.
            for (int RetryIndex = 0; RetryIndex <= RetryTimes; RetryIndex++)
            {
                if (MultipartIndex == -1)
                {
                    // WriteProgressLines shows this Message for the slot until a state and a byte
                    // total are available.
                    UploadTransferThreadsArray[ThreadIndex].Message = "Uploading.";
                }
                else
                {
                    UploadTransferThreadsArray[ThreadIndex].MultipartThreadObjectArray[MultipartIndex].Message = "Uploading.";
                }

                // The headers are rebuilt from scratch on every attempt, so each retry gets a
                // fresh x-amz-date and a signature computed over it.
                requestHeaders = new Dictionary<string, string>();

                // Copy the extra request headers provided by the user.
                if (UserInputRequestHeaders != null)
                {
                    foreach (var header in UserInputRequestHeaders)
                    {
                        requestHeaders.Add(header.Key, header.Value);
                    }
                }

                // Copy the static request headers like server-side encryption.
                foreach (var header in RequestHeadersDictionary)
                {
                    // Dictionary.Add throws ArgumentException on a duplicate key, so the user
                    // headers and RequestHeadersDictionary must not share a header name.
                    requestHeaders.Add(header.Key, header.Value);
                }

                // Any SignatureVersion other than "2" takes the version 4 path.
                if (SignatureVersion == "2")
                {
                    // The date is added in RFC 1123 form ("r") before signing, so it is part of
                    // the signed header set.
                    requestHeaders.Add("x-amz-date", DateTime.UtcNow.ToString("r"));
                    AuthorizationValue = MyUploadLocal.GetS3AuthorizationValueByParts(BucketName, RequestUri.AbsolutePath, RequestUri.Query, RequestMethod, requestHeaders, AWSAccessKeyId, AWSSecretAccessKey);
                    requestHeaders.Add("Authorization", AuthorizationValue);
                }
                else
                {
                    requestHeaders.Add("x-amz-date", DateTime.UtcNow.ToString("yyyyMMddTHHmmssZ", CultureInfo.InvariantCulture));
                    // Version 4 needs the payload hash already present as x-amz-content-sha256 in
                    // the user or static headers; if neither supplied it, this indexer throws
                    // KeyNotFoundException and the exception leaves the method.
                    string HashedPayload = requestHeaders["x-amz-content-sha256"];
                    // Signature and StringToSign are filled by ref but not used further in this
                    // method.
                    AuthorizationValue = MyREST.GetAWSSignatureVersion4Value(requestHeaders, RequestURL, "s3", Region, RequestMethod, HashedPayload, AWSAccessKeyId, AWSSecretAccessKey, ref Signature, ref StringToSign);
                    // Authorization is added only after its value has been computed from the other
                    // headers, so it is not among the signed headers.
                    requestHeaders.Add("Authorization", AuthorizationValue);
                }

                LogData = LogData + Environment.NewLine;
                LogData = LogData + "-Upload Started " + DateTime.Now.ToString() + Environment.NewLine;
                LogData = LogData + "-RequestURL=" + RequestURL + Environment.NewLine;
                LogData = LogData + "-RequestMethod=" + RequestMethod + Environment.NewLine;
                foreach (var header in requestHeaders)
                {
                    LogData = LogData + "-RequestHeader=" + header.Key + ":" + header.Value + Environment.NewLine;
                }
                LogData = LogData + "-UploadLocalFile=" + LocalFile + Environment.NewLine;
                LogData = LogData + "-UploadOffsetStart=" + OffsetStart + Environment.NewLine;
                LogData = LogData + "-UploadOffsetEnd=" + OffsetEnd + Environment.NewLine;
                LogData = LogData + "-UploadThreadIndex=" + ThreadIndex + Environment.NewLine;
                LogData = LogData + "-UploadMultipartIndex=" + MultipartIndex + Environment.NewLine;

                // Result is the component's success flag for this attempt, and the response
                // properties read below describe the same attempt.
                Result = MyUploadLocal.UploadFile(RequestURL, RequestMethod, requestHeaders, LocalFile, OffsetStart, OffsetEnd);

                LogData = LogData + "-Upload Complete " + DateTime.Now.ToString() + Environment.NewLine;
                LogData = LogData + "-ResponseErrorNumber=" + MyUploadLocal.ErrorNumber + Environment.NewLine;
                LogData = LogData + "-ResponseErrorDescription=" + MyUploadLocal.ErrorDescription + Environment.NewLine;
                LogData = LogData + "-ResponseStatusCode=" + MyUploadLocal.ResponseStatusCode + Environment.NewLine;
                LogData = LogData + "-ResponseStatusDescription=" + MyUploadLocal.ResponseStatusDescription + Environment.NewLine;
                if (MyUploadLocal.ResponseHeaders != null)
                {
                    foreach (var header in MyUploadLocal.ResponseHeaders)
                    {
                        LogData = LogData + "-ResponseHeader=" + header.Key + ":" + header.Value + Environment.NewLine;
                    }
                }
                LogData = LogData + "-ResponseString=" + MyUploadLocal.ResponseString + Environment.NewLine;

                // These ref outputs are overwritten on every attempt, so after the loop they
                // describe only the last one.
                ErrorNumber = MyUploadLocal.ErrorNumber;
                ErrorDescription = MyUploadLocal.ErrorDescription;
                RequestHeaders = MyUploadLocal.RequestHeaders;
                ResponseStatusCode = MyUploadLocal.ResponseStatusCode;
                ResponseStatusDescription = MyUploadLocal.ResponseStatusDescription;
                ResponseHeaders = MyUploadLocal.ResponseHeaders;
                ResponseStringFormatted = MyUploadLocal.ResponseStringFormatted;

                // Was the upload successful?
                if (Result)
                {
                    break;
                }
                else
                {
                    if (MultipartIndex == -1)
                    {
                        // On failure the slot shows "Upload failed." and keeps that message
                        // through the backoff sleep when the error is retried.
                        UploadTransferThreadsArray[ThreadIndex].Message = "Upload failed.";
                    }
                    else
                    {
                        UploadTransferThreadsArray[ThreadIndex].MultipartThreadObjectArray[MultipartIndex].Message = "Upload failed.";
                    }

                    // Each retryable case waits RetryIndex squared seconds, capped at 60: after
                    // attempt index 0 the retry is immediate, after 1 it waits 1 s, after 2 it
                    // waits 4 s, after 7 it waits 49 s, and from 8 on (64 is not below 60) it
                    // waits 60 s.
                    if (MyUploadLocal.ResponseStatusCode == 500 || MyUploadLocal.ResponseStatusCode == 503)
                    {
                        // S3 returned a server error.  To prevent an infinite loop, it's best to use exponential backoff.
                        if (RetryIndex * RetryIndex < 60)
                            Thread.Sleep(1000 * RetryIndex * RetryIndex);
                        else
                            Thread.Sleep(60000);
                    }
                    else if (MyUploadLocal.ResponseStatusCode == 0 && MyUploadLocal.ErrorNumber == 1003)
                    {
                        // StatusCode 0 is a request to AWS that didn't even get a response.
                        // ErrorNumber 1003 is "The remote name could not be resolved".
                        // This is a DNS failure that sometimes happens, so retrying is the best approach. Use exponential backoff.
                        if (RetryIndex * RetryIndex < 60)
                            Thread.Sleep(1000 * RetryIndex * RetryIndex);
                        else
                            Thread.Sleep(60000);
                    }
                    else if (MyUploadLocal.ErrorNumber == 1004)
                    {
                        // ErrorNumber 1004 is "Unable to read data from the underlying transport connection: The connection was closed."
                        // This usually means an SSL/TLS error.  To prevent an infinite loop, it's best to use exponential backoff.
                        if (RetryIndex * RetryIndex < 60)
                            Thread.Sleep(1000 * RetryIndex * RetryIndex);
                        else
                            Thread.Sleep(60000);
                    }
                    else if (MyUploadLocal.ResponseStatusCode == 400 && MyUploadLocal.ResponseStringFormatted.Contains("RequestTimeout"))
                    { 
                        // Sometimes there is an occasional HTTP 400 RequestTimeout.  To prevent an infinite loop, it's best to use exponential backoff.
                        if (RetryIndex * RetryIndex < 60)
                            Thread.Sleep(1000 * RetryIndex * RetryIndex);
                        else
                            Thread.Sleep(60000);
                    }
                    else
                    {
                        // Any failure outside the cases above, such as a 403 or 404 status, stops
                        // the retries with Result still false.
                        break;
                    }
                }
            }

            if (ShowTransferProgress)
            {
                // Cleanup the event handlers
                MyUploadLocal.ProgressUpdateEvent -= ProgressUpdateHandler;
                MyUploadLocal.StateChangedEvent -= UploadStateChangedHandler;
            }

            MyUploadLocal = null;
            return Result;
        }

        /// <summary>
        /// Parses header text of the form "Name:Value|Name:Value" into a dictionary. Entries are
        /// split on '|' and each one at its first colon, so "a:b:c" gives key "a" and value "b:c".
        /// Entries without a colon are skipped, and input with no colon at all returns an empty
        /// dictionary. InputString must not be null, since Contains is called before the try.
        /// </summary>
        static Dictionary<string, string> BuildDictionaryFromString(string InputString)
        {
            Dictionary<string, string> Result = new Dictionary<string, string>();

            if (InputString.Contains(":"))
            {
                try
                {
                    string[] InputStringArray = InputString.Split('|');
                    foreach (string InputStringLine in InputStringArray)
                    {
                        if (InputStringLine.Contains(":"))
                        {
                            Result.Add(InputStringLine.Substring(0, InputStringLine.IndexOf(":")), InputStringLine.Substring(InputStringLine.IndexOf(":") + 1, InputStringLine.Length - InputStringLine.IndexOf(":") - 1));
                        }
                    }
                }
                catch (Exception ex)
                {
                    WriteToLog("Error parsing the UploadHeaders.  ex.Message=" + ex.Message);
                }
            }
            
            return Result;
        }

        /// <summary>
        /// Returns the AppSettings value for ArgumentName, replaced by the token that follows a
        /// matching switch on the command line, or an empty string when neither source supplies
        /// one.
        /// </summary>
        static string GetValueFromConfigOrArgument(string[] args, string ArgumentName)
        {
            string Result = ConfigurationManager.AppSettings[ArgumentName];

            // Override the config file with command line arguments if they exist.
            ArgumentName = ArgumentName.ToLower();
            for (int i=0; i < args.Length; i++)
            {
                string Arg = args[i].ToLower();
                if (Arg == "-" + ArgumentName | Arg == "/" + ArgumentName | Arg == "–" + ArgumentName)  // – is a slash that PowerShell uses.
                {
                    try
                    {
                        // The value is the next raw argument with its original case. If the switch
                        // is the last argument, this index is out of range: the error is logged
                        // and the config value is kept.
                        Result = args[i + 1];
                    }
                    catch (Exception ex)
                    {
                        WriteToLog("Error reading command line value.  ArgumentName=" + ArgumentName + "   ex.Message=" + ex.Message);
                    }
                    // Only the first matching switch counts; later repeats of the same switch are
                    // ignored.
                    break;
                }
            }

            // A key missing from both the config and the command line is null at this point, and
            // callers receive it as "".
            if (Result == null)
            {
                Result = "";
            }

            return Result;
        }

        /// <summary>
        /// Copies the component's byte counts and speed into the shared slot that
        /// WriteProgressLines reads; the slot is chosen the same way as in UploadFileToS3.
        /// </summary>
        static void MyUploadLocal_ProgressUpdateEvent(ref UploadEstimate MyUploadLocal, int ThreadIndex, int MultipartIndex)
        {
            if (ShowTransferProgress)
            {
                if (MultipartIndex == -1)
                {
                    // Single part
                    UploadTransferThreadsArray[ThreadIndex].BytesTransfered = MyUploadLocal.BytesTransfered;
                    UploadTransferThreadsArray[ThreadIndex].BytesTotal = MyUploadLocal.BytesTotal;
                    UploadTransferThreadsArray[ThreadIndex].CurrentKBpsSpeed = MyUploadLocal.CurrentKBpsSpeed;
                }
                else
                {
                    // Multipart
                    UploadTransferThreadsArray[ThreadIndex].MultipartThreadObjectArray[MultipartIndex].BytesTransfered = MyUploadLocal.BytesTransfered;
                    UploadTransferThreadsArray[ThreadIndex].MultipartThreadObjectArray[MultipartIndex].BytesTotal = MyUploadLocal.BytesTotal;
                    UploadTransferThreadsArray[ThreadIndex].MultipartThreadObjectArray[MultipartIndex].CurrentKBpsSpeed = MyUploadLocal.CurrentKBpsSpeed;
                }
            }
        }

        /// <summary>
        /// Unlike the progress handler, this does not check ShowTransferProgress; UploadFileToS3
        /// subscribes it only when that flag is set.
        /// </summary>
        static void MyUploadLocal_StateChangedEvent(ref UploadEstimate MyUploadLocal, int ThreadIndex, int MultipartIndex)
        {
            if (MultipartIndex == -1)
            {
                UploadTransferThreadsArray[ThreadIndex].TransferState = MyUploadLocal.State;
            }
            else
            {
                UploadTransferThreadsArray[ThreadIndex].MultipartThreadObjectArray[MultipartIndex].TransferState = MyUploadLocal.State;
            }

            ProgressUpdateShown = DateTime.MinValue;  // Reset the timer to force writing to the console.
        }

        /// <summary>
        /// Redraws the progress block. It blanks the previous block, writes one empty line, then
        /// one line per upload thread and one per download thread, and finally moves the cursor
        /// back to the top of the block so later console output overwrites it. ProgressLineCount
        /// counts every line written, the empty one included, and ClearProgressLines relies on that
        /// count.
        /// </summary>
        static void WriteProgressLines()
        {
            if (ShowTransferProgress)
            {
                // Lines are kept one column short of the window width so that a full line does not
                // wrap onto the next row.
                int MaxLineWidth = Console.WindowWidth - 1;
                string ProgressLine;
                double ProgressPercentage;

                // Blanking uses the old ProgressLineCount, so it has to run before the count is
                // reset on the next line.
                ClearProgressLines();
                ProgressLineCount = 1;  // Don't write to the first line of output. It's needed by Visual Studio Debugger.
                Console.WriteLine();

                // SyncDirection "upload" draws only upload lines, "download" only download lines,
                // and "bidirectional" draws both, upload lines first.
                if (SyncDirection == "upload" || SyncDirection == "bidirectional")
                {
                    // Build an array list of progress lines.
                    ArrayList UploadProgressList = new ArrayList();
                    for (int ThreadIndex = 0; ThreadIndex < UploadThreads; ThreadIndex++)
                    {
                        ProgressLine = "";
                        // A thread that is not in progress adds no entry, so the lines of later
                        // threads move up in the list.
                        if (UploadTransferThreadsArray[ThreadIndex].TransferThreadInProgress)
                        {
                            // A multipart upload adds one entry for each part thread in progress,
                            // so a single upload thread can add several entries; until
                            // MultipartInitialized is set, the single-part branch is used.
                            if (UploadTransferThreadsArray[ThreadIndex].IsMultipartUpload && UploadTransferThreadsArray[ThreadIndex].MultipartInitialized)
                            {
                                // Multipart threads
                                for (int MultipartIndex = 0; MultipartIndex < MultipartThreads; MultipartIndex++)
                                {
                                    if (UploadTransferThreadsArray[ThreadIndex].MultipartThreadObjectArray[MultipartIndex].MultipartThreadInProgress)
                                    {
                                        // With no state yet or a zero total, a percentage would
                                        // divide by zero, so only the slot message is shown; an
                                        // empty message gives a blank line.
                                        if (UploadTransferThreadsArray[ThreadIndex].MultipartThreadObjectArray[MultipartIndex].TransferState == UploadOperation.StateEnum.None || UploadTransferThreadsArray[ThreadIndex].MultipartThreadObjectArray[MultipartIndex].BytesTotal == 0)
                                        {
                                            if (UploadTransferThreadsArray[ThreadIndex].MultipartThreadObjectArray[MultipartIndex].Message == "")
                                            {
                                                ProgressLine = "";
                                            }
                                            else
                                            {
                                                ProgressLine = "Upload " + UploadTransferThreadsArray[ThreadIndex].TransferIndex.ToString("N0") +
                                                    "   " + UploadTransferThreadsArray[ThreadIndex].MultipartThreadObjectArray[MultipartIndex].Message +
                                                    "   " + UploadTransferThreadsArray[ThreadIndex].KeyName;
                                            }
                                        }
                                        else
                                        {
                                            // Example: 5,242,880 of 20,971,520 bytes gives 25.00%,
                                            // displayed as "5.00 MB/20.00 MB".
                                            ProgressPercentage = (double)UploadTransferThreadsArray[ThreadIndex].MultipartThreadObjectArray[MultipartIndex].BytesTransfered / (double)UploadTransferThreadsArray[ThreadIndex].MultipartThreadObjectArray[MultipartIndex].BytesTotal * 100;
                                            // The part label is the slot's stored MultipartIndex
                                            // over MultipartCount, for example "part 3/10".
                                            ProgressLine = "Upload " + UploadTransferThreadsArray[ThreadIndex].TransferIndex.ToString("N0") +
                                                "   part " + UploadTransferThreadsArray[ThreadIndex].MultipartThreadObjectArray[MultipartIndex].MultipartIndex.ToString("N0") + "/" + UploadTransferThreadsArray[ThreadIndex].MultipartCount.ToString("N0") +
                                                "   " + ProgressPercentage.ToString("0.00") + "%" +
                                                "   " + FormatByteSize(UploadTransferThreadsArray[ThreadIndex].MultipartThreadObjectArray[MultipartIndex].BytesTransfered) + "/" + FormatByteSize(UploadTransferThreadsArray[ThreadIndex].MultipartThreadObjectArray[MultipartIndex].BytesTotal) +
                                                "   " + UploadTransferThreadsArray[ThreadIndex].MultipartThreadObjectArray[MultipartIndex].CurrentKBpsSpeed.ToString("#,##0.00") + " KB/s" +
                                                "   " + UploadTransferThreadsArray[ThreadIndex].KeyName;
                                        }

                                        UploadProgressList.Add(ProgressLine);
                                    }
                                }
                            }
                            else
                            {
                                // Single part thread
                                if (UploadTransferThreadsArray[ThreadIndex].TransferState == UploadOperation.StateEnum.None || UploadTransferThreadsArray[ThreadIndex].BytesTotal == 0)
                                {
                                    if (UploadTransferThreadsArray[ThreadIndex].Message == "")
                                    {
                                        ProgressLine = "";
                                    }
                                    else
                                    {
                                        ProgressLine = "Upload " + UploadTransferThreadsArray[ThreadIndex].TransferIndex.ToString("N0") +
                                            "   " + UploadTransferThreadsArray[ThreadIndex].Message + "   " + UploadTransferThreadsArray[ThreadIndex].KeyName;
                                    }
                                }
                                else
                                {
                                    // Converting to double makes this a floating-point division;
                                    // integer division would give 0 for every partial transfer.
                                    ProgressPercentage = (Convert.ToDouble(UploadTransferThreadsArray[ThreadIndex].BytesTransfered) / Convert.ToDouble(UploadTransferThreadsArray[ThreadIndex].BytesTotal)) * 100;
                                    ProgressLine = "Upload " + UploadTransferThreadsArray[ThreadIndex].TransferIndex.ToString("N0") + 
                                        "   " + ProgressPercentage.ToString("0.00") + "% complete" + 
                                        "   " + FormatByteSize(UploadTransferThreadsArray[ThreadIndex].BytesTransfered) + "/" + FormatByteSize(UploadTransferThreadsArray[ThreadIndex].BytesTotal) +
                                        "   " + UploadTransferThreadsArray[ThreadIndex].CurrentKBpsSpeed.ToString("#,##0.00") + " KB/s" + 
                                        "   " + UploadTransferThreadsArray[ThreadIndex].KeyName;
                                }

                                UploadProgressList.Add(ProgressLine);
                            }
                        }
                    }

                    // Build the display.
                    for (int ThreadIndex = 0; ThreadIndex < UploadThreads; ThreadIndex++)
                    {
                        if (UploadProgressList.Count > ThreadIndex)
                        {
                            ProgressLine = (string)UploadProgressList[ThreadIndex];
                        }
                        else
                        {
                            ProgressLine = "";
                        }

                        // Cutting each line to MaxLineWidth keeps every entry on one console row,
                        // which keeps the cursor arithmetic at the end correct.
                        if (ProgressLine.Length > MaxLineWidth)
                        {
                            ProgressLine = ProgressLine.Substring(0, MaxLineWidth);
                        }

                        ProgressLineCount += 1;
                        Console.WriteLine(ProgressLine);
                    }
                }

                if (SyncDirection == "download" || SyncDirection == "bidirectional")
                {
                    // Build an array list of progress lines.
                    ArrayList DownloadProgressList = new ArrayList();
                    // Unlike the upload list, every download slot adds an entry, blank when idle,
                    // so each slot keeps its own row.
                    for (int ThreadIndex = 0; ThreadIndex < DownloadThreads; ThreadIndex++)
                    {
                        if (DownloadTransferThreadsArray[ThreadIndex].TransferState == DownloadOperation.StateEnum.None || DownloadTransferThreadsArray[ThreadIndex].BytesTotal == 0)
                        {
                            if (DownloadTransferThreadsArray[ThreadIndex].Message == "")
                            {
                                ProgressLine = "";
                            }
                            else
                            {
                                ProgressLine = "Download " + DownloadTransferThreadsArray[ThreadIndex].TransferIndex.ToString("N0") +
                                    "   " + DownloadTransferThreadsArray[ThreadIndex].Message + "   " + DownloadTransferThreadsArray[ThreadIndex].KeyName;
                            }
                        }
                        else
                        {
                            ProgressPercentage = (Convert.ToDouble(DownloadTransferThreadsArray[ThreadIndex].BytesTransfered) / Convert.ToDouble(DownloadTransferThreadsArray[ThreadIndex].BytesTotal)) * 100;
                            ProgressLine = "Download " + DownloadTransferThreadsArray[ThreadIndex].TransferIndex.ToString("N0") + 
                                "   " + ProgressPercentage.ToString("0.00") + "% complete" + 
                                "   " + FormatByteSize(DownloadTransferThreadsArray[ThreadIndex].BytesTransfered) + "/" + FormatByteSize(DownloadTransferThreadsArray[ThreadIndex].BytesTotal) +
                                "   " + DownloadTransferThreadsArray[ThreadIndex].CurrentKBpsSpeed.ToString("#,##0.00") + " KB/s" +
                                "   " + DownloadTransferThreadsArray[ThreadIndex].KeyName;
                        }

                        if (ProgressLine.Length > MaxLineWidth)
                        {
                            ProgressLine = ProgressLine.Substring(0, MaxLineWidth);
                        }

                        DownloadProgressList.Add(ProgressLine);
                    }

                    // Build the display.
                    for (int ThreadIndex = 0; ThreadIndex < DownloadThreads; ThreadIndex++)
                    {
                        if (DownloadProgressList.Count > ThreadIndex)
                        {
                            ProgressLine = (string)DownloadProgressList[ThreadIndex];
                        }
                        else
                        {
                            ProgressLine = "";
                        }

                        if (ProgressLine.Length > MaxLineWidth)
                        {
                            ProgressLine = ProgressLine.Substring(0, MaxLineWidth);
                        }

                        ProgressLineCount += 1;
                        Console.WriteLine(ProgressLine);
                    }
                }

                //return to the requested cursor position
                Console.SetCursorPosition(0, Console.CursorTop - ProgressLineCount);
                // Records when the block was last drawn; the state-change handlers and
                // WriteConsoleLineClear set this back to MinValue to force the next redraw.
                ProgressUpdateShown = DateTime.Now;
            }
        }

        /// <summary>
        /// Overwrites the last drawn block with ProgressLineCount blank lines, then moves the
        /// cursor back up by the same count so the next output starts where the block began. It
        /// does nothing when ShowTransferProgress is off or nothing has been drawn yet.
        /// </summary>
        static void ClearProgressLines()
        {
            if (ShowTransferProgress && ProgressLineCount > 0)
            {
                int MaxLineWidth = Console.WindowWidth - 1;

                //clear the progress lines by overwriting them with whitespace
                for (int ThreadIndex = 0; ThreadIndex < ProgressLineCount; ThreadIndex++)
                {
                    Console.WriteLine("".PadRight(MaxLineWidth));
                }

                //return to the requested cursor position
                Console.SetCursorPosition(0, Console.CursorTop - ProgressLineCount);
            }
        }

        /// <summary>
        /// Prints a line in place of the progress block. The block is blanked first so the text
        /// does not mix with an old progress line, and the timer reset lets the block reappear
        /// below the text promptly.
        /// </summary>
        static void WriteConsoleLineClear(string InputLine)
        {
            ClearProgressLines();
            Console.WriteLine(InputLine);
            ProgressUpdateShown = DateTime.MinValue;  // Reset the timer to force writing to the console.
        }

        /// <summary>
        /// Download counterpart of the upload progress handler; downloads have no multipart case,
        /// so the slot is indexed by ThreadIndex alone.
        /// </summary>
        static void MyDownloadLocal_ProgressUpdateEvent(ref DownloadEstimate MyDownloadLocal, int ThreadIndex)
        {
            if (ShowTransferProgress)
            {
                DownloadTransferThreadsArray[ThreadIndex].BytesTransfered = MyDownloadLocal.BytesTransfered;
                DownloadTransferThreadsArray[ThreadIndex].BytesTotal = MyDownloadLocal.BytesTotal;
                DownloadTransferThreadsArray[ThreadIndex].CurrentKBpsSpeed = MyDownloadLocal.CurrentKBpsSpeed;
            }
        }

        /// <summary>
        /// Records the state without checking ShowTransferProgress, then forces the next redraw.
        /// </summary>
        static void MyDownloadLocal_StateChangedEvent(ref DownloadEstimate MyDownloadLocal, int ThreadIndex)
        {
            DownloadTransferThreadsArray[ThreadIndex].TransferState = MyDownloadLocal.State;
            ProgressUpdateShown = DateTime.MinValue;  // Reset the timer to force writing to the console.
        }

        /// <summary>
        /// Creates FolderName only when it does not exist yet, through a FileSystemCaller built
        /// with the AllowLongPaths setting.
        /// </summary>
        static void CreateDirectoryRecursive(string FolderName)
        {
            FileSystemCaller MyFileSystemCaller = new FileSystemCaller(AllowLongPaths);

            if (!MyFileSystemCaller.DirectoryExists(FolderName))
            {
                MyFileSystemCaller.CreateDirectory(FolderName);
            }
        }

        /// <summary>
        /// Sends the collected log by email. EmailLogCondition 1 sends only when ExitCode is
        /// non-zero, 2 always sends, and any other value sends nothing. Building the body empties
        /// both log queues, so a later call would mail only the lines logged after this one.
        /// </summary>
        static void SendEmailLog()
        {
            if ((EmailLogCondition == 1 && ExitCode != 0) || EmailLogCondition == 2)
            {
                string SubjectFormatted;
                // ExitCode 0 puts "Success" in place of <ExecuteResult>, -1 puts "Failed", and any
                // other value, such as 1, puts "Warning".
                if (ExitCode == 0)
                {
                    SubjectFormatted = EmailSubject.Replace("<ExecuteResult>", "Success");
                }
                else if (ExitCode == -1)
                {
                    SubjectFormatted = EmailSubject.Replace("<ExecuteResult>", "Failed");
                }
                else
                {
                    SubjectFormatted = EmailSubject.Replace("<ExecuteResult>", "Warning");
                }

                // Replace hard coded tags
                SubjectFormatted = SubjectFormatted.Replace("<MachineName>", Environment.MachineName);

                // Now replace all <<format>> with the current DateTime
                if (SubjectFormatted.Contains("<<") && SubjectFormatted.Contains(">>"))
                {
                    // The lookbehind and lookahead keep the brackets out of the match, so each
                    // match holds only the text between them.
                    Regex RegexObj = new Regex("(?<=<<)(.*?)(?=>>)");

                    MatchCollection MatchObj = RegexObj.Matches(SubjectFormatted);
                    foreach (Match MatchLine in MatchObj)
                    {
                        SubjectFormatted = Regex.Replace(SubjectFormatted, "<<" + MatchLine.ToString() + ">>", DateTime.Now.ToString(MatchLine.ToString()));
                    }
                }

                // Now replace all <format> with the specific values
                Regex RegexObj2 = new Regex("(?<=<)(.*?)(?=>)");

                MatchCollection MatchObj2 = RegexObj2.Matches(SubjectFormatted);
                foreach (Match MatchLine2 in MatchObj2)
                {
                    string MatchValue = GetValueFromConfigOrArgument(GlobalArgs, MatchLine2.ToString());
                    SubjectFormatted = Regex.Replace(SubjectFormatted, "<" + MatchLine2.ToString() + ">", MatchValue);
                }

                // These lines are logged before the queues are drained, so they appear at the end
                // of the mailed body.
                WriteToLog("");
                WriteToLog("Sending the log email.");

                string Body = "";
                // Holding the lock keeps other threads from adding log lines while the queues are
                // drained.
                lock (LogLockObject)
                {
                    while (LogQueueHead.Count > 0)
                    {
                        Body = Body + LogQueueHead.Dequeue() + Environment.NewLine;
                    }

                    // Append the tail of the log file if it exists.
                    if (LogQueueTail.Count > 0)
                    {
                        Body = Body + Environment.NewLine;
                        Body = Body + ".... Log file truncated ...." + Environment.NewLine;
                        Body = Body + Environment.NewLine;
                        while (LogQueueTail.Count > 0)
                        {
                            Body = Body + LogQueueTail.Dequeue() + Environment.NewLine;
                        }
                    }
                }

                // Failures inside SendEmail are logged and set ExitCode to -1 instead of being
                // thrown.
                SendEmail(EmailSmtpHost, EmailSmtpPort, EmailSmtpEnableSsl, EmailSmtpUserName, EmailSmtpPassword, EmailFromAddress, EmailRecipients, SubjectFormatted, Body);
            }
        }

        /// <summary>
        /// Sends one plain-text message over SMTP. Any exception, from a malformed address to a
        /// refused connection, is caught and logged, and it sets ExitCode to -1.
        /// </summary>
        static void SendEmail(string EmailSmtpHost, int EmailSmtpPort, bool EmailSmtpEnableSsl, string EmailSmtpUserName, string EmailSmtpPassword, string EmailFromAddress, string EmailRecipients, string EmailSubject, string EmailBody)
        {
            try
            {
                using SmtpClient Smtp = new SmtpClient();
                Smtp.Host = EmailSmtpHost;
                Smtp.Port = EmailSmtpPort;
                Smtp.EnableSsl = EmailSmtpEnableSsl;

                // An empty user name sends without credentials.
                if (EmailSmtpUserName != "")
                {
                    NetworkCredential SMTPUserInfo = new NetworkCredential();
                    SMTPUserInfo.UserName = EmailSmtpUserName;
                    SMTPUserInfo.Password = EmailSmtpPassword;
                    Smtp.Credentials = SMTPUserInfo;
                }

                using MailMessage MyMessage = new MailMessage();
                MailAddress FromAddress = new MailAddress(EmailFromAddress);
                MyMessage.From = FromAddress;

                // Recipients may be separated by ";" or ",", so "first;second,third" yields three
                // entries; blank entries, for example from a trailing separator, are skipped.
                EmailRecipients = EmailRecipients.Replace(";", ",");
                string[] EmailRecipientArray = EmailRecipients.Split(',');
                foreach (string EmailRecipient in EmailRecipientArray)
                {
                    if (EmailRecipient != "")
                    {
                        MailAddress ToAddress = new MailAddress(EmailRecipient);
                        MyMessage.To.Add(ToAddress);
                    }
                }

                MyMessage.Subject = EmailSubject;
                MyMessage.Body = EmailBody;
                Smtp.Send(MyMessage);
            }
            catch (Exception ex)
            {
                WriteToLog("***Error, sending the log email failed.   ex.Message=" + ex.Message);
                ExitCode = -1;
            }
        }

        /// <summary>
        /// Prepares the log file. With OverwriteExistingLogFile set, an existing file is deleted,
        /// and a failed delete is ignored. The file is then opened for append and closed as a test.
        /// If that fails, the error goes to the console and the head queue, and LogFilePath is set
        /// to "", which turns off file output for every later log call. An empty LogFilePath skips
        /// all of this.
        /// </summary>
        static void InitializeLogFile(bool OverwriteExistingLogFile)
        {
            if (LogFilePath != "")
            {
                string Data = "";

                if (OverwriteExistingLogFile)
                {
                    try
                    {
                        if (MyFileSystemCaller.FileExists(LogFilePath))
                        {
                            Data = "Deleting the existing log file.   LogFilePath=" + LogFilePath;
                            MyFileSystemCaller.FileDelete(LogFilePath);
                        }
                    }
                    catch (Exception)
                    {
                        // Don't do anything.
                    }
                }

                // Test to see if the log file can be opened.
                try
                {
                    StreamWriter MyStreamWriter = new StreamWriter(LogFilePath, true, Encoding.GetEncoding(LogEncodingCodePage));
                    MyStreamWriter.Close();

                    // The deletion notice is logged only after the test open succeeds, so it
                    // becomes the first line of the new file.
                    if (Data != "")
                    {
                        WriteToLog(Data);
                    }
                }
                catch (Exception ex)
                {
                    Data = "Error opening log file.  No data will be written to the log file.   LogFilePath=" + LogFilePath + "   ex.Message=" + ex.Message;
                    Console.WriteLine(Data);
                    // Calling WriteToLog here would open LogFilePath again before it is cleared;
                    // enqueuing directly still puts the error into the emailed log.
                    LogQueueHead.Enqueue(Data);
                    LogFilePath = "";
                }
            }
        }

        /// <summary>
        /// Builds a multi-line error report for a failed request: the component error first, then
        /// the request URL, method and headers, then the response status and headers, then the
        /// response body. RequestHeaders and ResponseHeaders must not be null, because both are
        /// enumerated without a check.
        /// </summary>
        static string FormatErrorData(string RequestURL, string RequestMethod, Dictionary<string, string> RequestHeaders, int ResponseStatusCode, string ResponseStatusDescription, Dictionary<string, string> ResponseHeaders, string ResponseString, int ErrorNumber, string ErrorDescription)
        {
            string Result = "";

            Result = Result + "An error occurred." + Environment.NewLine;
            Result = Result + "Component ErrorDescription: " + ErrorDescription + Environment.NewLine;
            Result = Result + "Component ErrorNumber: " + ErrorNumber + Environment.NewLine;
            Result = Result + Environment.NewLine;

            Result = Result + "Request URL: " + RequestURL + Environment.NewLine;
            Result = Result + "Request Method: " + RequestMethod + Environment.NewLine;
            foreach (var header in RequestHeaders)
            {
                Result = Result + "Request Header: " + header.Key + ":" + header.Value + Environment.NewLine;
            }
            Result = Result + Environment.NewLine;

            Result = Result + "Response Status Code: " + ResponseStatusCode + Environment.NewLine;
            Result = Result + "Response Status Description: " + ResponseStatusDescription + Environment.NewLine;
            foreach (var header in ResponseHeaders)
            {
                Result = Result + "Response Header: " + header.Key + ":" + header.Value + Environment.NewLine;
            }
            // An empty response body leaves this section out. The body is parsed only to choose a
            // label: text that loads as XML is labeled "Response XML" and anything else "Response
            // String", and the original text is appended unchanged in both cases.
            if (ResponseString != "")
            {
                Result = Result + Environment.NewLine;

                try
                {
                    XmlDocument MyXmlDocument = new XmlDocument();
                    MyXmlDocument.LoadXml(ResponseString);
                    Result = Result + "Response XML: " + Environment.NewLine + ResponseString + Environment.NewLine;
                }
                catch (Exception)
                {
                    Result = Result + "Response String: " + Environment.NewLine + ResponseString + Environment.NewLine;
                }
            }

            return Result;
        }

        /// <summary>
        /// Logs a line when MinVerbosity is at most OutputLevel. The line goes to the console first
        /// without a timestamp; then it goes to the log file and the email queues, timestamped when
        /// OutputLevel exceeds 1. Everything runs under LogLockObject, so lines from several
        /// threads keep the same order in all three places.
        /// </summary>
        static void WriteToLog(string LogLine, int MinVerbosity = 1)
        {
            if (MinVerbosity <= OutputLevel)
            {
                lock (LogLockObject)
                {
                    // Almost every log line is received after a WriteProgressLines(), so clear the progress lines first.
                    // If this is a WriteToLog from a progress line output, then ShowTransferProgress will be False.
                    WriteConsoleLineClear(LogLine);

                    // Check to see if the log line should have a date/time stamp in front of it.
                    if (OutputLevel > 1)
                    {
                        LogLine = DateTime.Now + "   " + LogLine;
                    }

                    // Use the DANGEROUS open, write, close every line of output.  If the power gets pulled, we want to see the last log line.
                    if (LogFilePath != "")
                    {
                        // Each call opens the file in append mode with the configured code page
                        // and closes it again.
                        StreamWriter MyStreamWriter = new StreamWriter(LogFilePath, true, Encoding.GetEncoding(LogEncodingCodePage));
                        MyStreamWriter.WriteLine(LogLine);
                        MyStreamWriter.Close();
                    }

                    // Always log to the queue so if there is an error we can send a nice log in the email.
                    // Log lines are kept in a queue with the head being the first lines and the tail being the last lines.
                    if (LogQueueHead.Count < LogQueueHeadMaxLength)
                    {
                        LogQueueHead.Enqueue(LogLine);
                    }
                    else
                    {
                        LogQueueTail.Enqueue(LogLine);
                        if (LogQueueTail.Count > LogQueueTailMaxLength)
                        {
                            LogQueueTail.Dequeue();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Works like WriteToLog, testing LogLineLevel against OutputLevel. The console copy,
        /// without a timestamp, is queued in ConsoleOutputQueue instead of printed, and
        /// ProgressUpdateShown is not reset. The file and the email queues are filled the same way
        /// as in WriteToLog.
        /// </summary>
        static void WriteToLogForConsole(string LogLine, int LogLineLevel = 1)
        {
            if (LogLineLevel <= OutputLevel)
            {
                lock (LogLockObject)
                {
                    // Don't clear the line with blanks, the line is queued for the console output instead.
                    ConsoleOutputQueue.Enqueue(LogLine);

                    // Check to see if the log line should have a date/time stamp in front of it.
                    if (OutputLevel > 1)
                    {
                        LogLine = DateTime.Now + "   " + LogLine;
                    }

                    // Use the DANGEROUS open, write, close every line of output.  If the power gets pulled, we want to see the last log line.
                    if (LogFilePath != "")
                    {
                        StreamWriter MyStreamWriter = new StreamWriter(LogFilePath, true, Encoding.GetEncoding(LogEncodingCodePage));
                        MyStreamWriter.WriteLine(LogLine);
                        MyStreamWriter.Close();
                    }

                    // Always log to the queue so if there is an error we can send a nice log in the email.
                    // Log lines are kept in a queue with the head being the first lines and the tail being the last lines.
                    if (LogQueueHead.Count < LogQueueHeadMaxLength)
                    {
                        LogQueueHead.Enqueue(LogLine);
                    }
                    else
                    {
                        LogQueueTail.Enqueue(LogLine);
                        if (LogQueueTail.Count > LogQueueTailMaxLength)
                        {
                            LogQueueTail.Dequeue();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the executing assembly's version as Major.Minor.Build, leaving out the revision
        /// number.
        /// </summary>
        static string GetVersion()
        {
            Assembly MyAssembly = System.Reflection.Assembly.GetExecutingAssembly();
            AssemblyName MyAssemblyName = MyAssembly.GetName();
            return (MyAssemblyName.Version.Major + "." + MyAssemblyName.Version.Minor + "." + MyAssemblyName.Version.Build);
        }

        /// <summary>
        /// Handles unhandled exceptions in the UnhandledExceptionEventHandler shape. It logs the
        /// message and stack trace and sets both the program's and the process's exit code to -1.
        /// It then calls SendEmailLog, which with ExitCode -1 marks the subject "Failed" and sends
        /// under condition 1 or 2.
        /// </summary>
        static void MyUnhandledException(object sender, UnhandledExceptionEventArgs args)
        {
            Exception e = (Exception)args.ExceptionObject;
            WriteToLog("");
            WriteToLog("***Error in application.");
            WriteToLog("Message=" + e.Message);
            WriteToLog("StackTrace=" + e.StackTrace);
            ExitCode = -1;
            Environment.ExitCode = ExitCode;
            SendEmailLog();
        }

        /// <summary>
        /// Uses 1024-based units with two decimals: 1023 gives "1023 bytes", 1536 gives "1.50 KB",
        /// and 1048576 gives "1.00 MB". There is no unit above GB, so 2 TiB prints as "2048.00 GB".
        /// Negative values fall into the bytes branch, and the decimal separator follows the
        /// current culture.
        /// </summary>
        static string FormatByteSize(long Bytes)
        {
            if (Bytes < 1024)
            {
                return Bytes + " bytes";
            }
            else if (Bytes < 1048576)
            {
                return (Bytes / 1024.0).ToString("0.00") + " KB";
            }
            else if (Bytes < 1073741824)
            {
                return (Bytes / 1048576.0).ToString("0.00") + " MB";
            }
            return (Bytes / 1073741824.0).ToString("0.00") + " GB";
        }

        /// <summary>
        /// Formats with millisecond precision and a literal trailing Z, in the invariant culture so
        /// that the separators are fixed. No conversion happens here, so the Z holds only when
        /// DateTimeValue is already in UTC.
        /// </summary>
        static string FormatDateISO8601(DateTime DateTimeValue)
        {
            return DateTimeValue.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);
        }
    }
}
