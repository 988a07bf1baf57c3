/*
 * Carries out the planned changes between a local folder tree and an S3 bucket: transfers, backup
 * renames of conflicting items, renames and deletions. Uploads and downloads run on two pools of
 * BackgroundWorkers, each worker paired by index with a TransferThreadObject slot. One polling
 * loop on the calling thread starts at most one upload and one download per pass. Downloads of
 * GLACIER-class objects first go through S3 restore requests and are polled until they can be
 * read. Completed operations are written into CurrentStateLocalDictionary or
 * CurrentStateRemoteDictionary under LogLockObject; ExitCode -1 cancels the remaining work, while
 * -2 marks a warning and lets the run continue.
 */
using System;
using System.Web;
using System.Xml.XPath;
using System.Threading;
using System.Web.Script.Serialization;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Xml.Linq;
using SprightlySoftAWS;
using System.ComponentModel;
using Microsoft.VisualBasic.FileIO;
using SearchOption = System.IO.SearchOption;
using Alphaleonis.Win32.Filesystem;

namespace S3Sync
{
    partial class Program
    {
        /// <summary>
        /// Runs all transfers and returns once every queued item has been started and every worker
        /// is idle, or as soon as ExitCode becomes -1. UploadSortedDictionary is consumed in place:
        /// each entry is removed when its upload starts, and local backup copies made before a
        /// download are added to it. DownloadSortedDictionary is only read; its entries are split
        /// into items ready to download and items waiting for a GLACIER restore. The two
        /// RenameForBackup dictionaries supply the properties of items that must be renamed aside
        /// before they are overwritten.
        /// </summary>
        private static void ProcessUploadsAndDownloads(ref SortedDictionary<string, object> UploadSortedDictionary, ref SortedDictionary<string, object> DownloadSortedDictionary, ref SortedDictionary<string, object> RenameForBackupLocalSortedDictionary, ref SortedDictionary<string, object> RenameForBackupRemoteSortedDictionary)
        {
            //Create background threads for uploads
            UploadTransferThreadsArray = new TransferThreadObject[UploadThreads];
            // A fresh object in every slot lets the scheduler read TransferThreadInProgress and
            // IsMultipartUpload on each slot from the first pass without null checks; the
            // scheduler replaces the object whenever it hands the slot a new file.
            for (int ThreadIndex = 0; ThreadIndex < UploadThreads; ThreadIndex++)
            {
                UploadTransferThreadsArray[ThreadIndex] = new TransferThreadObject();
            }
            // Worker i works with slot i of UploadTransferThreadsArray: the scheduler passes i as
            // "ThreadIndex", and the worker clears that slot's TransferThreadInProgress when it
            // ends.
            UploadBackgroundWorkers = new System.ComponentModel.BackgroundWorker[UploadThreads];
            for (int ThreadIndex = 0; ThreadIndex < UploadThreads; ThreadIndex++)
            {
                //Create background thread for upload
                UploadBackgroundWorkers[ThreadIndex] = new BackgroundWorker();
                // e.Error is set only when DoWork lets an exception escape from code outside the
                // try around UploadItem, because exceptions from UploadItem itself are caught
                // inside DoWork. Setting ExitCode to -1 makes both polling loops stop.
                UploadBackgroundWorkers[ThreadIndex].RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(delegate(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
                {
                    if (e.Error != null)
                    {
                        WriteToLogForConsole("***Error, uploading item failed.", 1);
                        WriteToLogForConsole(e.Error.Message, 1);
                        WriteToLogForConsole("Canceling sync.", 1);
                        ExitCode = -1;
                    }
                });
                // Expects a Hashtable holding "ThreadIndex" (the int slot), "LocalFileName",
                // "PropertiesDictionary", the 1-based "UploadIndex" and the total "UploadCount".
                // The last two are used only in the log text. The argument is handed back
                // unchanged as e.Result.
                UploadBackgroundWorkers[ThreadIndex].DoWork += new System.ComponentModel.DoWorkEventHandler(delegate(object sender, System.ComponentModel.DoWorkEventArgs e)
                {
                    Hashtable MyHashtable = (System.Collections.Hashtable)e.Argument;
                    e.Result = MyHashtable;

                    int WorkerThreadIndex = (int)MyHashtable["ThreadIndex"];
                    string LocalFileName = (String)MyHashtable["LocalFileName"];
                    Dictionary<String, Object> ItemPropertiesDictionary = (Dictionary<String, Object>)MyHashtable["PropertiesDictionary"];

                    Dictionary<String, Object> RemotePropertiesDictionary = new Dictionary<String, Object>();

                    string MyKeyName = ConvertLocalPathToKeyName(LocalFileName);

                    String SizeString = "";
                    // Size is optional in the properties; without it the log line simply has no
                    // size part.
                    if (ItemPropertiesDictionary.ContainsKey("Size"))
                        SizeString = "   Size=" + FormatByteSize(Convert.ToInt64(ItemPropertiesDictionary["Size"]));
                    WriteToLogForConsole("Uploading item " + Convert.ToInt32(MyHashtable["UploadIndex"]).ToString("N0") + " of " + Convert.ToInt32(MyHashtable["UploadCount"]).ToString("N0") + "   KeyName=" + MyKeyName + SizeString, 1);
                    // Resetting to DateTime.MinValue makes the polling loop's test DateTime.Now >=
                    // ProgressUpdateShown + 500 ms true on its next pass, so progress lines are
                    // redrawn right after a transfer starts instead of up to 500 ms later.
                    ProgressUpdateShown = DateTime.MinValue;
                    bool Successful = false;
                    String OutputMessage = "";
                    String ErrorMessage = "";
                    int ErrorNumber = 0;
                    bool IsErrorWarning = false;
                    // Only an exception thrown by UploadItem is caught here. Its message becomes
                    // the error text, and the flag lets the classification below treat it as a
                    // warning.
                    try
                    {
                        Successful = UploadItem(MyKeyName, LocalFileName, WorkerThreadIndex, ItemPropertiesDictionary, ref RemotePropertiesDictionary, ref OutputMessage, ref ErrorMessage, ref ErrorNumber);
                    }
                    catch (Exception excp)
                    {
                        ErrorMessage = excp.Message;
                        IsErrorWarning = true;
                    }
                    WriteToLogForConsole(OutputMessage, 3);
                    if (Successful)
                    {
                        // When UploadItem did not fill in LastModified, the remote properties are
                        // read separately before the entry is recorded.
                        if (!RemotePropertiesDictionary.ContainsKey("LastModified"))
                            PopulateRemotePropertiesDictionary(MyKeyName, ref RemotePropertiesDictionary);
                        //If item was successfully uploaded, add info to CurrentState
                        lock (LogLockObject)
                        {
                            // Remove then Add replaces an entry recorded earlier for the same key.
                            // This happens under LogLockObject, like every other write to the
                            // state dictionaries in this file.
                            if (CurrentStateRemoteDictionary.ContainsKey(MyKeyName))
                                CurrentStateRemoteDictionary.Remove(MyKeyName);
                            CurrentStateRemoteDictionary.Add(MyKeyName, RemotePropertiesDictionary);
                            CurrentStateRemoteLastUpdatedDateTime = DateTime.Now;
                        }
                    }
                    else
                    {
                        // OutputMessage was already written at level 3 above; on failure it is
                        // repeated at level 1 when OutputLevel is below 3.
                        if (OutputLevel < 3)
                            WriteToLogForConsole(OutputMessage, 1);
                        // Failure classification: an exception from UploadItem is a warning unless
                        // SyncDirection is "bidirectional". Otherwise, ErrorNumber 1123 in upload
                        // or bidirectional mode is a warning. Anything else is an error that sets
                        // ExitCode to -1 and stops the sync. For example, a bidirectional run
                        // whose UploadItem throws goes to the else branch and is judged by
                        // whatever ErrorNumber holds.
                        if (IsErrorWarning && SyncDirection != "bidirectional") //warning
                        {
                            WriteToLogForConsole("***Warning, uploading item failed.   " + Convert.ToInt32(MyHashtable["UploadIndex"]).ToString("N0") + " of " + Convert.ToInt32(MyHashtable["UploadCount"]).ToString("N0") + "   KeyName=" + MyKeyName, 1);
                            WriteToLogForConsole(ErrorMessage, 1);
                            // A warning sets -2 only over 0, so an error (-1) recorded earlier by
                            // another worker is never downgraded.
                            if (ExitCode == 0)
                                ExitCode = -2;
                        }
                        else
                        {
                            if ((SyncDirection == "upload" || SyncDirection == "bidirectional") && ErrorNumber == 1123) //warning
                            {
                                WriteToLogForConsole("***Warning, uploading item failed.   " + Convert.ToInt32(MyHashtable["UploadIndex"]).ToString("N0") + " of " + Convert.ToInt32(MyHashtable["UploadCount"]).ToString("N0") + "   KeyName=" + MyKeyName, 1);
                                WriteToLogForConsole(ErrorMessage, 1);
                                if (ExitCode == 0)
                                    ExitCode = -2;
                            }
                            else //error
                            {
                                WriteToLogForConsole("***Error, uploading item failed.   " + Convert.ToInt32(MyHashtable["UploadIndex"]).ToString("N0") + " of " + Convert.ToInt32(MyHashtable["UploadCount"]).ToString("N0") + "   KeyName=" + MyKeyName, 1);
                                WriteToLogForConsole(ErrorMessage, 1);
                                WriteToLogForConsole("Canceling sync.", 1);
                                // ExitCode -1 is read by the polling loops, which stop scheduling
                                // and return without waiting for the other workers to finish.
                                ExitCode = -1;
                            }
                        }
                    }

                    // Clearing the flag is the last step, after the state dictionary has been
                    // updated. The scheduler treats the slot as free only when this flag is false
                    // and the worker's IsBusy is also false.
                    UploadTransferThreadsArray[WorkerThreadIndex].TransferThreadInProgress = false;
                });
            }

            //Create background threads for downloads
            DownloadTransferThreadsArray = new TransferThreadObject[DownloadThreads];
            for (int ThreadIndex = 0; ThreadIndex < DownloadThreads; ThreadIndex++)
            {
                DownloadTransferThreadsArray[ThreadIndex] = new TransferThreadObject();
            }
            DownloadBackgroundWorkers = new System.ComponentModel.BackgroundWorker[DownloadThreads];
            for (int ThreadIndex = 0; ThreadIndex < DownloadThreads; ThreadIndex++)
            {
                //Create background thread for download
                DownloadBackgroundWorkers[ThreadIndex] = new BackgroundWorker();
                // Mirrors the upload completion handler: an exception escaping DownloadItem or the
                // state update lands in e.Error and cancels the sync with -1.
                DownloadBackgroundWorkers[ThreadIndex].RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(delegate(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
                {
                    if (e.Error != null)
                    {
                        WriteToLogForConsole("***Error, downloading item failed.", 1);
                        WriteToLogForConsole(e.Error.Message, 1);
                        WriteToLogForConsole("Canceling sync.", 1);
                        ExitCode = -1;
                    }
                });
                // Expects "ThreadIndex", "S3KeyName", "PropertiesDictionary", "DownloadIndex" and
                // "DownloadCount". Unlike the upload worker it does not set e.Result, and
                // DownloadItem's result only decides whether the local state is updated.
                DownloadBackgroundWorkers[ThreadIndex].DoWork += new System.ComponentModel.DoWorkEventHandler(delegate(object sender, System.ComponentModel.DoWorkEventArgs e)
                {
                    Hashtable MyHashtable = (System.Collections.Hashtable)e.Argument;

                    int WorkerThreadIndex = (int)MyHashtable["ThreadIndex"];
                    string MyKeyName = (String)MyHashtable["S3KeyName"];
                    Dictionary<String, Object> ItemPropertiesDictionary = (Dictionary<String, Object>)MyHashtable["PropertiesDictionary"];

                    Dictionary<String, Object> LocalPropertiesDictionary = new Dictionary<String, Object>();

                    // The local target path is derived from the key, and the state entry is stored
                    // under that path, the same way local items are keyed by path elsewhere in
                    // this file.
                    string MyLocalFile = ConvertKeyNameToLocalPath(MyKeyName);

                    String SizeString = "";
                    if (ItemPropertiesDictionary.ContainsKey("Size"))
                        SizeString = "   Size=" + FormatByteSize(Convert.ToInt64(ItemPropertiesDictionary["Size"]));
                    WriteToLogForConsole("Downloading item " + Convert.ToInt32(MyHashtable["DownloadIndex"]).ToString("N0") + " of " + Convert.ToInt32(MyHashtable["DownloadCount"]).ToString("N0") + "   KeyName=" + MyKeyName + SizeString, 1);
                    ProgressUpdateShown = DateTime.MinValue;
                    bool Successful = false;
                    Successful = DownloadItem(MyKeyName, MyLocalFile, WorkerThreadIndex, ref LocalPropertiesDictionary);

                    if (Successful)
                    {
                        //If item was successfully downloaded, add info to CurrentState
                        lock (LogLockObject)
                        {
                            // Remove then Add replaces any earlier entry for the path, under
                            // LogLockObject like the other state writes.
                            if (CurrentStateLocalDictionary.ContainsKey(MyLocalFile))
                                CurrentStateLocalDictionary.Remove(MyLocalFile);
                            CurrentStateLocalDictionary.Add(MyLocalFile, LocalPropertiesDictionary);
                            CurrentStateLocalLastUpdatedDateTime = DateTime.Now;
                        }
                    }
                    
                    // Marks the slot free for the scheduler once the state has been recorded.
                    DownloadTransferThreadsArray[WorkerThreadIndex].TransferThreadInProgress = false;
                });
            }

            int UploadCount = 0;
            // These totals are used only for the "item N of M" log text. Each local backup rename
            // that is performed adds one upload, and each remote backup rename adds one download,
            // so they are counted up front. For example, 5 planned uploads and 2 local backups
            // give "Uploading item 1 of 7".
            int UploadTotalCount = UploadSortedDictionary.Count + RenameForBackupLocalSortedDictionary.Count;
            Dictionary<string, object> PropertiesDictionary;

            int DownloadCount = 0;
            int DownloadTotalCount = DownloadSortedDictionary.Count + RenameForBackupRemoteSortedDictionary.Count;

            // Start of the wait, reported as "Time waiting" while only GLACIER restores remain.
            DateTime GlacierJobStartTime = DateTime.Now;
            DateTime GlacierRecheckDateTime;

            // Downloads are split into these two ordinal-sorted queues: items that can be fetched
            // now, and items whose GLACIER restore is still running. Both are filled by parallel
            // iterations and are written only under LogLockObject while those iterations run.
            SortedDictionary<string, object> DownloadAvailableSortedDictionary = new SortedDictionary<string, object>(StringComparer.Ordinal);
            SortedDictionary<string, object> DownloadGlacierPendingSortedDictionary = new SortedDictionary<string, object>(StringComparer.Ordinal);

            // Case-insensitive copies used to find a backup entry when a path differs only in
            // letter case. Building them throws ArgumentException if the source holds two keys
            // that differ only in case.
            var RenameForBackupRemoteIgnoreCase = new SortedDictionary<string, object>(RenameForBackupRemoteSortedDictionary, StringComparer.OrdinalIgnoreCase);
            var RenameForBackupLocalIgnoreCase = new SortedDictionary<string, object>(RenameForBackupLocalSortedDictionary, StringComparer.OrdinalIgnoreCase);

            //Restore Glacier files if requested
            if (DownloadSortedDictionary.Count > 0)
            {
                // This scan only decides whether to print the restore heading once. It stops at
                // the first GLACIER file and skips folder keys, which end with
                // LocalFolderDelimiter.
                bool FoundGlacier = false;
                foreach (KeyValuePair<string, object> MyKeyValuePair in DownloadSortedDictionary)
                {
                    PropertiesDictionary = (Dictionary<String, Object>)MyKeyValuePair.Value;
                    if (!MyKeyValuePair.Key.EndsWith(LocalFolderDelimiter) && PropertiesDictionary["StorageClass"].ToString() == "GLACIER")
                    {
                        FoundGlacier = true;
                        break;
                    }
                }
                if (FoundGlacier)
                    WriteToLog("Restoring Glacier files.", 1);

                var MyCancellationTokenSource = new CancellationTokenSource();
                var MyParallelOptions = new ParallelOptions();
                MyParallelOptions.CancellationToken = MyCancellationTokenSource.Token;
                // At most 8 iterations run at once; each one makes blocking S3 requests.
                MyParallelOptions.MaxDegreeOfParallelism = 8;
                Parallel.ForEach(DownloadSortedDictionary, MyParallelOptions, (MyKeyValuePair, MyParallelLoopState) =>
                {
                    Dictionary<String, Object> DownloadPropertiesDictionary = (Dictionary<String, Object>)MyKeyValuePair.Value;
                    // Folder keys and items whose StorageClass is not GLACIER go straight to the
                    // available queue in the else branch. Every value must hold a "StorageClass"
                    // entry, because the Dictionary indexer throws KeyNotFoundException otherwise.
                    if (!MyKeyValuePair.Key.EndsWith(LocalFolderDelimiter) && DownloadPropertiesDictionary["StorageClass"].ToString() == "GLACIER")
                    {
                        // A new REST and CalculateHash object per iteration, together with local
                        // variables for every request result, keep parallel iterations from
                        // sharing request state.
                        REST MyREST = new REST();
                        SprightlySoftAWS.S3.CalculateHash MyCalculateHash = new SprightlySoftAWS.S3.CalculateHash();

                        String RequestURL;
                        String RequestMethod;
                        bool RequestSuccessful;
                        int RequestLastErrorNumber = 0;
                        String RequestLastErrorDescription = "";
                        String RequestLastLogData = "";
                        Dictionary<string, string> RequestHeaders = new Dictionary<string, string>();
                        int RequestLastHttpStatusCode = 0;
                        string RequestLastHttpStatusDescription = "";
                        Dictionary<string, string> RequestLastHttpResponseHeaders = new Dictionary<string, string>();
                        string RequestLastHttpResponseString = "";

                        String RequestFailureData = "";
                        string BodyString;

                        Dictionary<String, String> RestoreHeaders = new Dictionary<string, string>();

                        WriteToLog("   Restoring Glacier file.  KeyName=" + MyKeyValuePair.Key, 1);

                        // A HEAD request reads the object's headers, including x-amz-restore once
                        // a restore has been requested.
                        RequestURL = MyREST.BuildS3RequestURL(UseSSL, RequestEndpoint, BucketName, MyKeyValuePair.Key, "");
                        RequestMethod = "HEAD";
                        RequestHeaders = new Dictionary<string, string>();
                        // For non-folder keys, server-side encryption headers with
                        // customer-provided keys are copied from the upload headers, because S3
                        // requires them to read the metadata of objects encrypted that way.
                        if (!MyKeyValuePair.Key.EndsWith(S3FolderDelimiter))
                            foreach (var MyUploadHeadersDictionaryKeyValuePair in UploadHeadersDictionary)
                                if (MyUploadHeadersDictionaryKeyValuePair.Key.StartsWith("x-amz-server-side-encryption-customer"))
                                    RequestHeaders.Add(MyUploadHeadersDictionaryKeyValuePair.Key, MyUploadHeadersDictionaryKeyValuePair.Value);
                        RequestSuccessful = MakeS3Request(AWSAccessKeyId, AWSSecretAccessKey, BucketName, RequestURL, RequestMethod, RequestHeaders, "", S3ErrorRetries, ref RequestLastErrorNumber, ref RequestLastErrorDescription, ref RequestLastLogData, ref RequestHeaders, ref RequestLastHttpStatusCode, ref RequestLastHttpStatusDescription, ref RequestLastHttpResponseHeaders, ref RequestLastHttpResponseString);
                        WriteToLog(RequestLastLogData, 3);
                        if (RequestSuccessful)
                        {
                            // Restore state comes from x-amz-restore. ongoing-request="true" means
                            // the restore is still running, so the item waits. Any other value,
                            // such as ongoing-request="false" with an expiry, means a restored
                            // copy can be downloaded now. Without the header no restore exists
                            // yet, so one is requested in the else branch.
                            if (RequestLastHttpResponseHeaders.ContainsKey("x-amz-restore"))
                            {
                                if (RequestLastHttpResponseHeaders["x-amz-restore"].Contains("ongoing-request=\"true\""))
                                {
                                    lock (LogLockObject)
                                    {
                                        // add object key and value to the Glacier Pending SortedDictionary
                                        DownloadGlacierPendingSortedDictionary.Add(MyKeyValuePair.Key, MyKeyValuePair.Value);
                                    }
                                }
                                else
                                {
                                    lock (LogLockObject)
                                    {
                                        // add object key and value to the Available SortedDictionary
                                        DownloadAvailableSortedDictionary.Add(MyKeyValuePair.Key, MyKeyValuePair.Value);
                                    }
                                }
                            }
                            else
                            {
                                // The restore request body asks S3 to keep the restored copy for 2
                                // days, and its MD5 is sent as Content-MD5 so S3 can check the
                                // body.
                                RequestURL = MyREST.BuildS3RequestURL(UseSSL, RequestEndpoint, BucketName, MyKeyValuePair.Key, "?restore");
                                RequestMethod = "POST";

                                BodyString = "<RestoreRequest xmlns=\"http://s3.amazonaws.com/doc/2006-3-01\">" + Environment.NewLine;
                                BodyString = BodyString + "<Days>2</Days>" + Environment.NewLine;
                                BodyString += "</RestoreRequest>";

                                RestoreHeaders = new Dictionary<string, string>();
                                RestoreHeaders.Add("Content-MD5", MyCalculateHash.CalculateMD5FromString(BodyString));

                                RequestSuccessful = MakeS3Request(AWSAccessKeyId, AWSSecretAccessKey, BucketName, RequestURL, RequestMethod, RestoreHeaders, BodyString, S3ErrorRetries, ref RequestLastErrorNumber, ref RequestLastErrorDescription, ref RequestLastLogData, ref RequestHeaders, ref RequestLastHttpStatusCode, ref RequestLastHttpStatusDescription, ref RequestLastHttpResponseHeaders, ref RequestLastHttpResponseString);
                                WriteToLog(RequestLastLogData, 3);
                                // HTTP 409 with RestoreAlreadyInProgress means a restore was
                                // started earlier. That counts the same as a new request: either
                                // way the item waits in the pending queue.
                                if (RequestSuccessful || (RequestLastHttpStatusCode == 409 && RequestLastHttpResponseString.Contains("RestoreAlreadyInProgress")))
                                {
                                    lock (LogLockObject)
                                    {
                                        // add object key and value to the Glacier Pending SortedDictionary
                                        DownloadGlacierPendingSortedDictionary.Add(MyKeyValuePair.Key, MyKeyValuePair.Value);
                                    }
                                }
                                else
                                {
                                    WriteToLog("   ***Error, requesting restore from Glacier failed.", 1);
                                    RequestFailureData = FormatErrorData(RequestURL, RequestMethod, RequestHeaders, RequestLastHttpStatusCode, RequestLastHttpStatusDescription, RequestLastHttpResponseHeaders, RequestLastHttpResponseString, RequestLastErrorNumber, RequestLastErrorDescription);
                                    WriteToLog(RequestFailureData, 1);
                                    WriteToLog("   Canceling sync.", 1);
                                    ExitCode = -1;
                                    // Break stops iterations after this one from starting, while
                                    // those already running finish. ExitCode -1 then ends the main
                                    // loop before any transfer is scheduled.
                                    MyParallelLoopState.Break();
                                }
                            }
                        }
                        else
                        {
                            WriteToLog("   ***Error, getting the Glacier restore status failed.", 1);
                            RequestFailureData = FormatErrorData(RequestURL, RequestMethod, RequestHeaders, RequestLastHttpStatusCode, RequestLastHttpStatusDescription, RequestLastHttpResponseHeaders, RequestLastHttpResponseString, RequestLastErrorNumber, RequestLastErrorDescription);
                            WriteToLog(RequestFailureData, 1);
                            WriteToLog("   Canceling sync.", 1);
                            ExitCode = -1;
                            MyParallelLoopState.Break();
                        }
                    }
                    else
                    {
                        // Folders and non-GLACIER items need no restore and are queued for
                        // download at once.
                        lock (LogLockObject)
                        {
                            // file is not in Glacier so add it to DownloadAvailableSortedDictionary
                            DownloadAvailableSortedDictionary.Add(MyKeyValuePair.Key, MyKeyValuePair.Value);
                        }
                    }
                });
            }

            // set DateTime to start of the Glacier job loop
            GlacierRecheckDateTime = DateTime.Now;
            // Main scheduling loop. Each pass rechecks pending GLACIER restores when due, starts
            // at most one upload and one download on idle slots, and sleeps through the restore
            // wait when nothing else can move. It then prints queued console output, redraws
            // progress and pauses 200 ms. It runs while any of the three queues holds items, and
            // local backups added during download scheduling keep it going.
            while (UploadSortedDictionary.Count > 0 | DownloadAvailableSortedDictionary.Count > 0 | DownloadGlacierPendingSortedDictionary.Count > 0)
            {
                {
                    // Stops as soon as any worker, restore check or rename has set ExitCode to -1.
                    if (ExitCode == -1)
                        break;

                    // recheck Glacier flagged files for completion 
                    if (DownloadGlacierPendingSortedDictionary.Count > 0)
                    {
                        // Rechecks happen no more often than every GlacierRecheckWaitSeconds,
                        // counted from the last check or from the start of the loop. With 600
                        // seconds and a check at minute 0, the next check runs on the first pass
                        // after minute 10.
                        TimeSpan GlaciertimeSpan = DateTime.Now.Subtract(GlacierRecheckDateTime);
                        if (GlaciertimeSpan.TotalSeconds > GlacierRecheckWaitSeconds)
                        {
                            WriteToLog("Checking if Glacier restore is complete.", 1);
                            var MyCancellationTokenSource = new CancellationTokenSource();
                            var MyParallelOptions = new ParallelOptions();
                            MyParallelOptions.CancellationToken = MyCancellationTokenSource.Token;
                            MyParallelOptions.MaxDegreeOfParallelism = 8;
                            // Uses the same HEAD and restore logic as the first pass, with two
                            // differences. A still-running restore leaves the item in the pending
                            // queue, and a missing x-amz-restore header leads to a new restore
                            // request while the item stays pending. Ready items are only added to
                            // the available queue here; they leave the pending queue after the
                            // parallel loop, because a collection cannot change while
                            // Parallel.ForEach enumerates it.
                            Parallel.ForEach(DownloadGlacierPendingSortedDictionary, MyParallelOptions, (MyKeyValuePair, MyParallelLoopState) =>
                            {
                                Dictionary<String, Object> DownloadPropertiesDictionary = (Dictionary<String, Object>)MyKeyValuePair.Value;

                                REST MyREST = new REST();
                                SprightlySoftAWS.S3.CalculateHash MyCalculateHash = new SprightlySoftAWS.S3.CalculateHash();

                                String RequestURL;
                                String RequestMethod;
                                bool RequestSuccessful;
                                int RequestLastErrorNumber = 0;
                                String RequestLastErrorDescription = "";
                                String RequestLastLogData = "";
                                Dictionary<string, string> RequestHeaders = new Dictionary<string, string>();
                                int RequestLastHttpStatusCode = 0;
                                string RequestLastHttpStatusDescription = "";
                                Dictionary<string, string> RequestLastHttpResponseHeaders = new Dictionary<string, string>();
                                string RequestLastHttpResponseString = "";

                                String RequestFailureData = "";
                                string BodyString;

                                Dictionary<String, String> RestoreHeaders = new Dictionary<string, string>();


                                RequestURL = MyREST.BuildS3RequestURL(UseSSL, RequestEndpoint, BucketName, MyKeyValuePair.Key, "");
                                RequestMethod = "HEAD";
                                RequestHeaders = new Dictionary<string, string>();
                                if (!MyKeyValuePair.Key.EndsWith(S3FolderDelimiter))
                                    foreach (var MyUploadHeadersDictionaryKeyValuePair in UploadHeadersDictionary)
                                        if (MyUploadHeadersDictionaryKeyValuePair.Key.StartsWith("x-amz-server-side-encryption-customer"))
                                            RequestHeaders.Add(MyUploadHeadersDictionaryKeyValuePair.Key, MyUploadHeadersDictionaryKeyValuePair.Value);
                                RequestSuccessful = MakeS3Request(AWSAccessKeyId, AWSSecretAccessKey, BucketName, RequestURL, RequestMethod, RequestHeaders, "", S3ErrorRetries, ref RequestLastErrorNumber, ref RequestLastErrorDescription, ref RequestLastLogData, ref RequestHeaders, ref RequestLastHttpStatusCode, ref RequestLastHttpStatusDescription, ref RequestLastHttpResponseHeaders, ref RequestLastHttpResponseString);
                                WriteToLog(RequestLastLogData, 3);
                                if (RequestSuccessful)
                                {
                                    if (RequestLastHttpResponseHeaders.ContainsKey("x-amz-restore"))
                                    {
                                        if (RequestLastHttpResponseHeaders["x-amz-restore"].Contains("ongoing-request=\"true\""))
                                        {
                                            //Nothing to do, restore request still in progress
                                        }
                                        else
                                        {
                                            lock (LogLockObject)
                                            {
                                                // add object key and value to the Available SortedDictionary
                                                DownloadAvailableSortedDictionary.Add(MyKeyValuePair.Key, MyKeyValuePair.Value);
                                            }
                                        }
                                    }
                                    else
                                    {
                                        RequestURL = MyREST.BuildS3RequestURL(UseSSL, RequestEndpoint, BucketName, MyKeyValuePair.Key, "?restore");
                                        RequestMethod = "POST";

                                        BodyString = "<RestoreRequest xmlns=\"http://s3.amazonaws.com/doc/2006-3-01\">" + Environment.NewLine;
                                        BodyString = BodyString + "<Days>2</Days>" + Environment.NewLine;
                                        BodyString += "</RestoreRequest>";

                                        RestoreHeaders = new Dictionary<string, string>();
                                        RestoreHeaders.Add("Content-MD5", MyCalculateHash.CalculateMD5FromString(BodyString));

                                        RequestSuccessful = MakeS3Request(AWSAccessKeyId, AWSSecretAccessKey, BucketName, RequestURL, RequestMethod, RestoreHeaders, BodyString, S3ErrorRetries, ref RequestLastErrorNumber, ref RequestLastErrorDescription, ref RequestLastLogData, ref RequestHeaders, ref RequestLastHttpStatusCode, ref RequestLastHttpStatusDescription, ref RequestLastHttpResponseHeaders, ref RequestLastHttpResponseString);
                                        WriteToLog(RequestLastLogData, 3);
                                        // Both a success and a 409 RestoreAlreadyInProgress leave
                                        // the item pending, to be checked again at the next
                                        // recheck.
                                        if (RequestSuccessful)
                                        {
                                            //Nothing to do, request for restore has been made
                                        }
                                        else if (RequestLastHttpStatusCode == 409 && RequestLastHttpResponseString.Contains("RestoreAlreadyInProgress"))
                                        {
                                            //Nothing to do, request for restore has been made
                                        }
                                        else
                                        {
                                            WriteToLogForConsole("   ***Error, requesting restore from Glacier failed.", 1);
                                            RequestFailureData = FormatErrorData(RequestURL, RequestMethod, RequestHeaders, RequestLastHttpStatusCode, RequestLastHttpStatusDescription, RequestLastHttpResponseHeaders, RequestLastHttpResponseString, RequestLastErrorNumber, RequestLastErrorDescription);
                                            WriteToLogForConsole(RequestFailureData, 1);
                                            WriteToLogForConsole("   Canceling sync.", 1);
                                            ExitCode = -1;
                                            // Same cancellation as in the first pass: no further
                                            // iterations start, and the main loop exits on its
                                            // next ExitCode check.
                                            MyParallelLoopState.Break();
                                        }
                                    }

                                }
                                else
                                {
                                    WriteToLogForConsole("   ***Error, getting the Glacier restore status failed.", 1);
                                    RequestFailureData = FormatErrorData(RequestURL, RequestMethod, RequestHeaders, RequestLastHttpStatusCode, RequestLastHttpStatusDescription, RequestLastHttpResponseHeaders, RequestLastHttpResponseString, RequestLastErrorNumber, RequestLastErrorDescription);
                                    WriteToLogForConsole(RequestFailureData, 1);
                                    WriteToLogForConsole("   Canceling sync.", 1);
                                    ExitCode = -1;
                                    MyParallelLoopState.Break();
                                }
                            });
                            // remove restored Glacier objects from the pending list
                            foreach (KeyValuePair<string, object> item in DownloadAvailableSortedDictionary)
                            {
                                if (DownloadGlacierPendingSortedDictionary.ContainsKey(item.Key))
                                    DownloadGlacierPendingSortedDictionary.Remove(item.Key);
                            }

                            // set time for next recheck time 
                            GlacierRecheckDateTime = DateTime.Now;
                        }
                    }
                }

                // A failed restore check sets -1; leaving here means no new transfer starts after
                // it.
                if (ExitCode == -1)
                    break;

                // Per-pass counters for the upload capacity check below: whole-file uploads
                // running, multipart parts being sent, and parts of running multipart uploads not
                // yet done.
                int ThreadsUploadingWholeFileCount = 0;
                int ThreadsUploadingMultipartFilePartCount = 0;
                int MultipartPartsRemaining = 0;
                // Starts true and turns false when a running multipart upload has not finished
                // initializing, or when the running work already fills every upload thread. A new
                // file is started only while it stays true.
                bool AllMultipartThreadsAreActive = true;

                if (UploadSortedDictionary.Count > 0)
                {
                    lock (UploadThreadsLockObject) //protect access to UploadTransferThreadsArray which must be updated atomically by UploadIndex threads
                    {
                        //Check status of uploads
                        for (int UploadIndex = 0; UploadIndex < UploadThreads; UploadIndex++)
                        {
                            // A slot counts as busy while its flag is set or its worker is still
                            // running, so it is not reused until both have cleared.
                            if (UploadTransferThreadsArray[UploadIndex].TransferThreadInProgress | UploadBackgroundWorkers[UploadIndex].IsBusy)
                            {
                                if (UploadTransferThreadsArray[UploadIndex].IsMultipartUpload)
                                {
                                    if (!UploadTransferThreadsArray[UploadIndex].MultipartInitialized)
                                    {
                                        AllMultipartThreadsAreActive = false;
                                    }
                                    else
                                    {
                                        // Sums MultipartRemaining across running multipart uploads
                                        // and counts the part threads in progress. Each slot's
                                        // MultipartThreadObjectArray must hold at least
                                        // MultipartThreads elements.
                                        MultipartPartsRemaining = MultipartPartsRemaining + UploadTransferThreadsArray[UploadIndex].MultipartRemaining;
                                        for (int PartThreadIndex = 0; PartThreadIndex < MultipartThreads; PartThreadIndex++)
                                        {
                                            if (UploadTransferThreadsArray[UploadIndex].MultipartThreadObjectArray[PartThreadIndex].MultipartThreadInProgress)
                                            {
                                                ThreadsUploadingMultipartFilePartCount++;
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    ThreadsUploadingWholeFileCount++;
                                }
                            }
                        }

                        //If a thread is available and ready for another file, queue up the next file
                        if (AllMultipartThreadsAreActive)
                        {
                            // Capacity check: running work is the remaining parts plus whole-file
                            // uploads plus parts in progress. With UploadThreads = 4, one
                            // whole-file upload and a multipart upload with 2 parts remaining and
                            // 1 part being sent give 2 + 1 + 1 = 4, so no new file starts. Once
                            // the total drops to 3, the next file is queued.
                            if (MultipartPartsRemaining + ThreadsUploadingWholeFileCount + ThreadsUploadingMultipartFilePartCount >= UploadThreads)
                                AllMultipartThreadsAreActive = false;
                        }

                        if (AllMultipartThreadsAreActive)
                        {
                            // Finds the first idle slot. The inner foreach takes the first key in
                            // ordinal order and starts it, and both breaks end the search, so at
                            // most one upload starts per pass.
                            for (int UploadIndex = 0; UploadIndex < UploadThreads; UploadIndex++)
                            {
                                if (!UploadTransferThreadsArray[UploadIndex].TransferThreadInProgress && !UploadBackgroundWorkers[UploadIndex].IsBusy)
                                {
                                    //Queue up the next file to transfer
                                    foreach (KeyValuePair<string, object> myKeyValuePair in UploadSortedDictionary)
                                    {
                                        // UploadCount advances before the rename step, so a file
                                        // whose backup rename fails still uses up a number.
                                        UploadCount++;
                                        PropertiesDictionary = (Dictionary<String, Object>)(myKeyValuePair.Value);
                                        UploadTransferThreadsArray[UploadIndex] = new TransferThreadObject();
                                        UploadTransferThreadsArray[UploadIndex].KeyName = myKeyValuePair.Key;
                                        UploadTransferThreadsArray[UploadIndex].TransferThreadInProgress = true;
                                        UploadTransferThreadsArray[UploadIndex].TransferIndex = UploadCount;
                                        // Multipart applies only when UseMultipartUpload is on and
                                        // the size is strictly greater than
                                        // MultipartPartSizeBytes, so a file exactly one part long
                                        // is sent whole. The part count rounds up: 25 MB with 10
                                        // MB parts gives Ceiling(2.5) = 3, and MultipartRemaining
                                        // starts at that count.
                                        if (PropertiesDictionary.ContainsKey("Size") &&
                                            Convert.ToInt64(PropertiesDictionary["Size"]) > MultipartPartSizeBytes &&
                                            UseMultipartUpload)
                                        {
                                            //Large file, use multipart upload
                                            UploadTransferThreadsArray[UploadIndex].IsMultipartUpload = true;
                                            UploadTransferThreadsArray[UploadIndex].MultipartCount = (int)Math.Ceiling(Convert.ToDouble(PropertiesDictionary["Size"]) / Convert.ToDouble(MultipartPartSizeBytes));
                                            UploadTransferThreadsArray[UploadIndex].MultipartRemaining = UploadTransferThreadsArray[UploadIndex].MultipartCount;
                                        }

                                        //Rename remote file if necessary
                                        string MyKeyName_local = ConvertLocalPathToKeyName(myKeyValuePair.Key);
                                        // If the remote object that this upload would overwrite is
                                        // listed for backup, it is first moved aside. The lookup
                                        // ignores case. When the exact spelling is not a key of
                                        // the case-sensitive dictionary,
                                        // GetKeyNameFromSortedDictionaryIgnoreCase returns the
                                        // stored spelling, so the indexer used after the rename
                                        // finds it.
                                        if (RenameForBackupRemoteIgnoreCase.ContainsKey(MyKeyName_local))
                                        {
                                            if (!RenameForBackupRemoteSortedDictionary.ContainsKey(MyKeyName_local) && RenameForBackupRemoteIgnoreCase.ContainsKey(MyKeyName_local))
                                            {
                                                MyKeyName_local = GetKeyNameFromSortedDictionaryIgnoreCase(MyKeyName_local, ref RenameForBackupRemoteSortedDictionary);  //special case for ignore key case
                                            }
                                            UploadTransferThreadsArray[UploadIndex].Message = "Renaming remote file.";
                                            // The backup key is the key, then " (S3 - ", the
                                            // ProgramExecuteDateTime in yyyy-MM-dd HH.mm.ss form
                                            // and ")", followed by whatever GetExtension returns
                                            // for the local path.
                                            String MyNewKeyName = MyKeyName_local + " (S3 - " + ProgramExecuteDateTime.ToString("yyyy-MM-dd HH.mm.ss") + ")" + MyFileSystemCaller.GetExtension(myKeyValuePair.Key);
                                            bool ReturnValue;
                                            String RenameMessage = "";
                                            WriteToLogForConsole("Renaming file on S3.   KeyName=" + MyKeyName_local + "   NewKeyName=" + MyNewKeyName, 1);
                                            // RenameS3File runs synchronously while
                                            // UploadThreadsLockObject is held, and it takes
                                            // LogLockObject inside. Threads that take
                                            // UploadThreadsLockObject therefore wait through the
                                            // copy and delete.
                                            ReturnValue = RenameS3File(MyKeyName_local, MyNewKeyName, ref RenameMessage);
                                            if (ReturnValue)
                                            {
                                                // The renamed remote copy is queued for download
                                                // under its new key with the old key's properties.
                                                // SortedDictionary.Add throws if that key is already
                                                // queued.
                                                DownloadAvailableSortedDictionary.Add(MyNewKeyName, RenameForBackupRemoteSortedDictionary[MyKeyName_local]);
                                            }
                                            else
                                            {
                                                WriteToLogForConsole("***Error renaming file on S3.   KeyName=" + ConvertLocalPathToKeyName(myKeyValuePair.Key) + "   NewKeyName=" + MyNewKeyName, 1);
                                                WriteToLogForConsole(RenameMessage, 1);
                                                WriteToLogForConsole("Canceling sync.", 1);
                                                ExitCode = -1;
                                                // On a rename failure the slot gets a fresh object
                                                // so its flag is false again, and the entry stays in
                                                // UploadSortedDictionary. ExitCode -1 ends the main
                                                // loop on its next check.
                                                UploadTransferThreadsArray[UploadIndex] = new TransferThreadObject();
                                                break;
                                            }
                                        }
                                        UploadTransferThreadsArray[UploadIndex].Message = "Initiating upload.";
                                        Hashtable MyHashtable = new Hashtable();
                                        MyHashtable.Add("LocalFileName", myKeyValuePair.Key);
                                        MyHashtable.Add("PropertiesDictionary", PropertiesDictionary);
                                        MyHashtable.Add("ThreadIndex", UploadIndex);
                                        MyHashtable.Add("UploadIndex", UploadCount);
                                        MyHashtable.Add("UploadCount", UploadTotalCount);
                                        // The worker is started before the entry is removed. The
                                        // break right after Remove is required, because changing a
                                        // SortedDictionary while foreach enumerates it makes the
                                        // next MoveNext throw.
                                        UploadBackgroundWorkers[UploadIndex].RunWorkerAsync(MyHashtable);
                                        UploadSortedDictionary.Remove(myKeyValuePair.Key);
                                        break; //upload only one file then go to next
                                    }
                                    // Leaves the slot search after the first idle slot, whether or
                                    // not a file was started.
                                    break;
                                }
                            }
                        }
                    }
                }

                if (DownloadAvailableSortedDictionary.Count > 0)
                {
                    // Download slots are handed out the same way as upload slots, but without a
                    // capacity check and without taking UploadThreadsLockObject.
                    for (int DownloadIndex = 0; DownloadIndex < DownloadThreads; DownloadIndex++)
                    {
                        if (!DownloadTransferThreadsArray[DownloadIndex].TransferThreadInProgress && !DownloadBackgroundWorkers[DownloadIndex].IsBusy)
                        {
                            //Queue up the next file to transfer
                            foreach (KeyValuePair<string, object> myKeyValuePair in DownloadAvailableSortedDictionary)
                            {
                                DownloadCount++;
                                PropertiesDictionary = (Dictionary<String, Object>)(myKeyValuePair.Value);
                                DownloadTransferThreadsArray[DownloadIndex] = new TransferThreadObject();
                                DownloadTransferThreadsArray[DownloadIndex].KeyName = myKeyValuePair.Key;
                                DownloadTransferThreadsArray[DownloadIndex].TransferThreadInProgress = true;
                                DownloadTransferThreadsArray[DownloadIndex].TransferIndex = DownloadCount;

                                //Rename local file if necessary
                                string myFilePath_local = ConvertKeyNameToLocalPath(myKeyValuePair.Key);
                                // If a local file that the download would overwrite is listed for
                                // local backup, it is first renamed aside, using the same
                                // case-insensitive lookup as remote backups.
                                if (RenameForBackupLocalIgnoreCase.ContainsKey(myFilePath_local))
                                {
                                    if (!RenameForBackupLocalSortedDictionary.ContainsKey(myFilePath_local) && RenameForBackupLocalIgnoreCase.ContainsKey(myFilePath_local))
                                    {
                                        myFilePath_local = GetKeyNameFromSortedDictionaryIgnoreCase(myFilePath_local, ref RenameForBackupLocalSortedDictionary);  //special case for ignore key case
                                    }
                                    DownloadTransferThreadsArray[DownloadIndex].Message = "Renaming local file.";
                                    // The local backup name is the path, then " (", the machine
                                    // name, " - ", the ProgramExecuteDateTime timestamp and ")",
                                    // followed by the extension that GetExtension returns for the
                                    // S3 key.
                                    String MyNewFileName = myFilePath_local + " (" + Environment.MachineName + " - " + ProgramExecuteDateTime.ToString("yyyy-MM-dd HH.mm.ss") + ")" + MyFileSystemCaller.GetExtension(myKeyValuePair.Key);
                                    WriteToLogForConsole("Renaming local file.   FileName=" + myFilePath_local + "   NewFileName=" + MyNewFileName, 1);
                                    MyFileSystemCaller.FileMove(myFilePath_local, MyNewFileName);

                                    lock (LogLockObject)
                                    {
                                        // The state entry follows the file to its new name before
                                        // the download replaces the old path.
                                        CurrentStateLocalDictionary.Add(MyNewFileName, CurrentStateLocalDictionary[myFilePath_local]);
                                        CurrentStateLocalDictionary.Remove(myFilePath_local);
                                        CurrentStateLocalLastUpdatedDateTime = DateTime.Now;
                                    }
                                    // The backup copy is queued for upload, which keeps the main
                                    // loop running until it is sent; UploadTotalCount already
                                    // counted it.
                                    UploadSortedDictionary.Add(MyNewFileName, RenameForBackupLocalSortedDictionary[myFilePath_local]);
                                }
                                DownloadTransferThreadsArray[DownloadIndex].Message = "Initiating download.";
                                Hashtable MyHashtable = new Hashtable();
                                MyHashtable.Add("S3KeyName", myKeyValuePair.Key);
                                MyHashtable.Add("PropertiesDictionary", PropertiesDictionary);
                                MyHashtable.Add("ThreadIndex", DownloadIndex);
                                MyHashtable.Add("DownloadIndex", DownloadCount);
                                MyHashtable.Add("DownloadCount", DownloadTotalCount);
                                // Starts the download and removes the key, then breaks at once
                                // because the queue is being enumerated.
                                DownloadBackgroundWorkers[DownloadIndex].RunWorkerAsync(MyHashtable);
                                DownloadAvailableSortedDictionary.Remove(myKeyValuePair.Key);
                                break; //download only one file then go to next
                            }
                            break;
                        }
                    }
                }

                // no new transfers scheduled and there are Glacier flagged files
                if (DownloadGlacierPendingSortedDictionary.Count > 0)
                {
                    // The loop sleeps for a full GlacierRecheckWaitSeconds only when nothing is
                    // queued for transfer and no worker in either pool is busy, so waiting on
                    // restores never delays a transfer.
                    if (UploadSortedDictionary.Count == 0 && DownloadAvailableSortedDictionary.Count == 0)
                    {
                        bool UploadsInProgress = false;
                        for (int UploadIndex = 0; UploadIndex < UploadThreads; UploadIndex++)
                        {
                            if (UploadTransferThreadsArray[UploadIndex].TransferThreadInProgress | UploadBackgroundWorkers[UploadIndex].IsBusy)
                            {
                                UploadsInProgress = true;
                            }
                        }
                        // Busy download slots also set UploadsInProgress, which here stands for
                        // any transfer in either pool.
                        for (int DownloadIndex = 0; DownloadIndex < DownloadThreads; DownloadIndex++)
                        {
                            if (DownloadTransferThreadsArray[DownloadIndex].TransferThreadInProgress | DownloadBackgroundWorkers[DownloadIndex].IsBusy)
                            {
                                UploadsInProgress = true;
                            }
                        }

                        if (!UploadsInProgress)
                        {
                            // Elapsed time is built from the hours and minutes parts, and the
                            // hours part is left out when it is 0. For example, 1 h 5 min gives "1
                            // hour, 5 minutes", 2 h 1 min gives "2 hours, 1 minute", and 40 min
                            // gives "40 minutes".
                            TimeSpan timeSpan = DateTime.Now - GlacierJobStartTime;
                            String TimeInfo = "";
                            if (timeSpan.Hours == 1)
                                TimeInfo = TimeInfo + timeSpan.Hours + " hour, ";
                            else if (timeSpan.Hours > 1)
                                TimeInfo = TimeInfo + timeSpan.Hours + " hours, ";

                            if (timeSpan.Minutes == 1)
                                TimeInfo = TimeInfo + timeSpan.Minutes + " minute";
                            else
                                TimeInfo = TimeInfo + timeSpan.Minutes + " minutes";

                            WriteToLog("Waiting for Glacier restore jobs to complete.  Jobs in queue = " + DownloadGlacierPendingSortedDictionary.Count + "  Time waiting = " + TimeInfo, 1);
                            // After this sleep, the next pass is already past the recheck
                            // interval, so the pending restores are checked right away.
                            Thread.Sleep(GlacierRecheckWaitSeconds * 1000);
                        }
                    }
                }

                // Lines waiting in ConsoleOutputQueue are printed on this scheduling thread before
                // progress is redrawn.
                while (ConsoleOutputQueue.Count > 0)
                {
                    WriteConsoleLineClear((String)ConsoleOutputQueue.Dequeue());
                }
                // Progress is redrawn once 500 ms have passed since ProgressUpdateShown.
                if (DateTime.Now >= ProgressUpdateShown.AddMilliseconds(500))
                    WriteProgressLines();

                // The 200 ms pause sets the polling rate. Since each pool starts at most one
                // transfer per pass, filling 8 idle slots takes at least about 1.6 seconds.
                Thread.Sleep(200);
            }

            // Final wait: nothing is left to schedule, so this loop only prints console output and
            // progress until every slot in both pools is idle. It returns at once when ExitCode is
            // -1, even while workers may still be running.
            while (true)
            {
                bool UploadsInProgress = false;
                for (int UploadIndex = 0; UploadIndex < UploadThreads; UploadIndex++)
                {
                    if (UploadTransferThreadsArray[UploadIndex].TransferThreadInProgress | UploadBackgroundWorkers[UploadIndex].IsBusy)
                    {
                        UploadsInProgress = true;
                    }
                }
                for (int DownloadIndex = 0; DownloadIndex < DownloadThreads; DownloadIndex++)
                {
                    if (DownloadTransferThreadsArray[DownloadIndex].TransferThreadInProgress | DownloadBackgroundWorkers[DownloadIndex].IsBusy)
                    {
                        UploadsInProgress = true;
                    }
                }

                while (ConsoleOutputQueue.Count > 0)
                {
                    WriteConsoleLineClear((String)ConsoleOutputQueue.Dequeue());
                }
                if (!UploadsInProgress || ExitCode == -1)
                    break;
                if (DateTime.Now >= ProgressUpdateShown.AddMilliseconds(500))
                    WriteProgressLines();
                Thread.Sleep(200);
            }
        }

        /// <summary>
        /// Renames an S3 object with a server-side copy to NewKeyName followed by a DELETE of
        /// KeyName, then moves the CurrentStateRemoteDictionary entry if there is one. Returns true
        /// only if both requests succeed; on false, Message holds the formatted details of the
        /// request that failed. If the copy succeeds but the delete fails, both keys exist and the
        /// state is not changed.
        /// </summary>
        private static bool RenameS3File(string KeyName, string NewKeyName, ref string Message)
        {
            REST MyREST = new REST();
            string RequestURL;
            string RequestMethod;
            bool RetBool;
            int ErrorNumber = 0;
            string ErrorDescription = "";
            string LogData = "";
            Dictionary<string, string> RequestHeaders = new Dictionary<string, string>();
            int ResponseStatusCode = 0;
            string ResponseStatusDescription = "";
            Dictionary<string, string> ResponseHeaders = new Dictionary<string, string>();
            string ResponseString = "";

            //S3 has no rename, copy the object to the new name then delete the old one
            string[] KeyNamePieces = KeyName.Split(S3FolderDelimiter[0]);
            // x-amz-copy-source needs a URL-encoded key with literal delimiters, so each segment
            // is escaped on its own. With delimiter "/", key "my docs/a b.txt" in bucket "bk"
            // becomes "/bk/my%20docs/a%20b.txt".
            for (int i = 0; i < KeyNamePieces.Length; i++)
            {
                KeyNamePieces[i] = Uri.EscapeDataString(KeyNamePieces[i]);
            }
            Dictionary<string, string> CopyHeaders = new Dictionary<string, string>();
            CopyHeaders.Add("x-amz-copy-source", "/" + BucketName + "/" + String.Join(S3FolderDelimiter, KeyNamePieces));
            // COPY keeps the source object's metadata on the new key instead of replacing it with
            // headers from this request.
            CopyHeaders.Add("x-amz-metadata-directive", "COPY");

            RequestURL = MyREST.BuildS3RequestURL(UseSSL, RequestEndpoint, BucketName, NewKeyName, "");
            RequestMethod = "PUT";
            RetBool = MakeS3Request(AWSAccessKeyId, AWSSecretAccessKey, BucketName, RequestURL, RequestMethod, CopyHeaders, "", S3ErrorRetries, ref ErrorNumber, ref ErrorDescription, ref LogData, ref RequestHeaders, ref ResponseStatusCode, ref ResponseStatusDescription, ref ResponseHeaders, ref ResponseString);
            WriteToLogForConsole(LogData, 3);

            // The old key is deleted only after the copy has succeeded, so a failed copy leaves
            // the old object where it was.
            if (RetBool == true)
            {
                RequestURL = MyREST.BuildS3RequestURL(UseSSL, RequestEndpoint, BucketName, KeyName, "");
                RequestMethod = "DELETE";
                RetBool = MakeS3Request(AWSAccessKeyId, AWSSecretAccessKey, BucketName, RequestURL, RequestMethod, null, "", S3ErrorRetries, ref ErrorNumber, ref ErrorDescription, ref LogData, ref RequestHeaders, ref ResponseStatusCode, ref ResponseStatusDescription, ref ResponseHeaders, ref ResponseString);
                WriteToLogForConsole(LogData, 3);
            }

            if (RetBool == true)
            {
                lock (LogLockObject)
                {
                    // A key absent from the remote state is not recorded. Assigning through the
                    // indexer overwrites any entry already under NewKeyName.
                    if (CurrentStateRemoteDictionary.ContainsKey(KeyName))
                    {
                        CurrentStateRemoteDictionary[NewKeyName] = CurrentStateRemoteDictionary[KeyName];
                        CurrentStateRemoteDictionary.Remove(KeyName);
                        CurrentStateRemoteLastUpdatedDateTime = DateTime.Now;
                    }
                }
            }
            else
            {
                // The details come from the last request made, which is whichever of the copy or
                // the delete failed.
                Message = FormatErrorData(RequestURL, RequestMethod, RequestHeaders, ResponseStatusCode, ResponseStatusDescription, ResponseHeaders, ResponseString, ErrorNumber, ErrorDescription);
            }

            return RetBool;
        }

        /// <summary>
        /// Returns the stored spelling of KeyName in Dictionary, found by a linear scan that
        /// compares ordinally while ignoring case, or KeyName itself when nothing matches. With
        /// "A.txt" and "a.txt" both present in an ordinal-sorted dictionary, a lookup of "a.TXT"
        /// returns "A.txt", the first match in that order.
        /// </summary>
        private static string GetKeyNameFromSortedDictionaryIgnoreCase(string KeyName, ref SortedDictionary<string, object> Dictionary)
        {
            foreach (string DictionaryKey in Dictionary.Keys)
            {
                if (String.Equals(DictionaryKey, KeyName, StringComparison.OrdinalIgnoreCase))
                {
                    return DictionaryKey;
                }
            }
            return KeyName;
        }

        //Move the CurrentStateLocalDictionary entries of a local item, and of everything under a folder, to the new name
        private static void MoveCurrentStateLocalItems(string LocalPath, string NewLocalPath)
        {
            // Re-keys state entries after a local move, under LogLockObject. Matching keys are
            // gathered first because the dictionary cannot change while its Keys are enumerated.
            lock (LogLockObject)
            {
                List<string> MovedKeys = new List<string>();
                foreach (string LocalKey in CurrentStateLocalDictionary.Keys)
                {
                    // A folder path, which ends with LocalFolderDelimiter, matches itself and
                    // every key beneath it; a file path matches only itself. Moving C:\d\old\ to
                    // C:\d\new\ turns C:\d\old\x.txt into C:\d\new\x.txt.
                    if (LocalKey == LocalPath || (LocalPath.EndsWith(LocalFolderDelimiter) && LocalKey.StartsWith(LocalPath)))
                    {
                        MovedKeys.Add(LocalKey);
                    }
                }
                foreach (string LocalKey in MovedKeys)
                {
                    object LocalValue = CurrentStateLocalDictionary[LocalKey];
                    CurrentStateLocalDictionary.Remove(LocalKey);
                    // The part of the key after the old path is appended to the new path, and the
                    // indexer overwrites any entry already there.
                    CurrentStateLocalDictionary[NewLocalPath + LocalKey.Substring(LocalPath.Length)] = LocalValue;
                }
                // The timestamp is updated even when no key matched.
                CurrentStateLocalLastUpdatedDateTime = DateTime.Now;
            }
        }

        /// <summary>
        /// Applies folder renames that change only letter case, given as pairs of S3 keys. After
        /// each successful rename, entries in LocalItemsToDelete under the old folder are re-keyed
        /// so the delete step finds them, and the local state is moved the same way. A failed
        /// rename logs a warning, sets ExitCode to -2 if it was 0, and leaves both dictionaries
        /// unchanged for that folder.
        /// </summary>
        private static void RenameCapsLocalFolder(ref SortedDictionary<string, string> RenameFoldersCaps, ref SortedDictionary<string, object> LocalItemsToDelete)
        {
            foreach (KeyValuePair<string, string> RenameFolder in RenameFoldersCaps)
            {
                string FolderName = ConvertKeyNameToLocalPath(RenameFolder.Key);
                string NewFolderName = ConvertKeyNameToLocalPath(RenameFolder.Value);
                WriteToLog("Renaming local folder.   FolderName=" + FolderName + "   NewName=" + NewFolderName, 1);
                try
                {
                    //Go through a temporary name so the rename also works where the file system ignores case
                    string TempFolderName = FolderName.TrimEnd(LocalFolderDelimiter[0]) + " (S3 Sync rename)";
                    // TrimEnd removes every trailing LocalFolderDelimiter, because the moves take
                    // folder paths without one. The temporary folder is a sibling named after the
                    // old folder plus " (S3 Sync rename)".
                    MyFileSystemCaller.DirectoryMove(FolderName.TrimEnd(LocalFolderDelimiter[0]), TempFolderName);
                    MyFileSystemCaller.DirectoryMove(TempFolderName, NewFolderName.TrimEnd(LocalFolderDelimiter[0]));
                }
                catch (Exception ex)
                {
                    WriteToLog("***Warning, renaming local folder failed.   FolderName=" + FolderName + "   Error=" + ex.Message, 1);
                    if (ExitCode == 0)
                    {
                        ExitCode = -2;
                    }
                    // continue skips the re-keying, so pending deletes and state stay under the
                    // old name.
                    continue;
                }

                // Keys are copied to a list first so entries can be removed and re-added during
                // the loop. Every key starting with the old folder path, the folder itself
                // included, gets the new folder path in place of that prefix.
                List<string> DeleteKeys = new List<string>(LocalItemsToDelete.Keys);
                foreach (string DeleteKey in DeleteKeys)
                {
                    if (DeleteKey.StartsWith(FolderName))
                    {
                        object DeleteValue = LocalItemsToDelete[DeleteKey];
                        LocalItemsToDelete.Remove(DeleteKey);
                        LocalItemsToDelete[NewFolderName + DeleteKey.Substring(FolderName.Length)] = DeleteValue;
                    }
                }
                MoveCurrentStateLocalItems(FolderName, NewFolderName);
            }
        }

        /// <summary>
        /// Deletes or recycles local items so that folders are emptied before they are removed:
        /// first all files in the dictionary's order, then the folders in reverse order. Because a
        /// folder sorts before the paths that extend it, C:\a\b\ comes before C:\a\. A state entry
        /// is removed only when the item is gone, whether deleted now or already absent; on a
        /// warning the entry stays and ExitCode becomes -2 if it was 0.
        /// </summary>
        private static void DeleteLocalItemsFunction(ref SortedDictionary<string, object> LocalItemsToDelete)
        {
            //Files first, then folders with the deepest first
            List<string> ItemsInOrder = new List<string>();
            foreach (string LocalKey in LocalItemsToDelete.Keys)
            {
                if (!LocalKey.EndsWith(LocalFolderDelimiter))
                {
                    ItemsInOrder.Add(LocalKey);
                }
            }
            List<string> Folders = new List<string>();
            foreach (string LocalKey in LocalItemsToDelete.Keys)
            {
                if (LocalKey.EndsWith(LocalFolderDelimiter))
                {
                    // Inserting at the front reverses the folders' order.
                    Folders.Insert(0, LocalKey);
                }
            }
            ItemsInOrder.AddRange(Folders);

            foreach (string LocalKey in ItemsInOrder)
            {
                bool IsFolder = LocalKey.EndsWith(LocalFolderDelimiter);
                string ItemType = IsFolder ? "folder" : "file";
                string ItemName = (IsFolder ? "   FolderName=" : "   FileName=") + LocalKey;
                try
                {
                    // An item already gone from disk is only logged, and execution falls through
                    // to the state removal below.
                    if (IsFolder ? !MyFileSystemCaller.DirectoryExists(LocalKey) : !MyFileSystemCaller.FileExists(LocalKey))
                    {
                        WriteToLog("Local " + ItemType + " is already deleted." + ItemName, 1);
                    }
                    else if (IsFolder && (MyFileSystemCaller.GetFiles(LocalKey).Length > 0 || MyFileSystemCaller.GetDirectories(LocalKey).Length > 0))
                    {
                        // A folder that still holds anything is kept, and continue skips the state
                        // removal so its entry remains.
                        WriteToLog("***Warning, the local folder was not deleted because it holds items that are excluded from the sync." + ItemName, 1);
                        if (ExitCode == 0)
                        {
                            ExitCode = -2;
                        }
                        continue;
                    }
                    else if (DeleteLocalItemsToRecycleBin)
                    {
                        WriteToLog("Moving local " + ItemType + " to the recycle bin." + ItemName, 1);
                        if (IsFolder)
                        {
                            // The recycle call gets the folder path without trailing delimiters.
                            MyFileSystemCaller.DirectoryDeleteToRecycle(LocalKey.TrimEnd(LocalFolderDelimiter[0]));
                        }
                        else
                        {
                            MyFileSystemCaller.FileDeleteToRecycle(LocalKey);
                        }
                    }
                    else
                    {
                        WriteToLog("Deleting local " + ItemType + "." + ItemName, 1);
                        if (IsFolder)
                        {
                            MyFileSystemCaller.DirectoryDelete(LocalKey);
                        }
                        else
                        {
                            MyFileSystemCaller.FileDelete(LocalKey);
                        }
                    }
                }
                catch (Exception ex)
                {
                    WriteToLog("***Warning, deleting local " + ItemType + " failed." + ItemName + "   Error=" + ex.Message, 1);
                    if (ExitCode == 0)
                    {
                        ExitCode = -2;
                    }
                    // Any exception from the checks or the delete is a warning; continue keeps the
                    // state entry for that item.
                    continue;
                }

                lock (LogLockObject)
                {
                    CurrentStateLocalDictionary.Remove(LocalKey);
                    CurrentStateLocalLastUpdatedDateTime = DateTime.Now;
                }
            }
        }

        /// <summary>
        /// Renames S3 objects to the key stored under "MovedFinal" in each item's properties, in
        /// the dictionary's order. The first failed rename logs its details, sets ExitCode to -1
        /// and stops. Renames already done stay in place, and the remaining ones are not attempted.
        /// </summary>
        private static void RenameRemoteItemsFunction(ref SortedDictionary<string, object> RenameRemote)
        {
            foreach (KeyValuePair<string, object> RenameItem in RenameRemote)
            {
                string NewKeyName = (string)((Dictionary<string, object>)RenameItem.Value)["MovedFinal"];
                string RenameMessage = "";
                WriteToLog("Renaming file on S3.   KeyName=" + RenameItem.Key + "   NewKeyName=" + NewKeyName, 1);
                if (!RenameS3File(RenameItem.Key, NewKeyName, ref RenameMessage))
                {
                    WriteToLog("***Error renaming file on S3.   KeyName=" + RenameItem.Key + "   NewKeyName=" + NewKeyName, 1);
                    WriteToLog(RenameMessage, 1);
                    WriteToLog("Canceling sync.", 1);
                    ExitCode = -1;
                    break;
                }
            }
        }

        /// <summary>
        /// Moves local files and folders to the path stored under "MovedFinal". Items queued for
        /// deletion or no longer on disk are skipped, and the destination's parent folder is
        /// created first. A failed move is a warning (-2 if ExitCode was 0) and leaves the state
        /// unchanged. A successful move re-keys the state of the item and, for a folder, of
        /// everything under it.
        /// </summary>
        private static void RenameLocalItems(ref SortedDictionary<string, object> RenameLocal, ref SortedDictionary<string, object> LocalItemsToDelete)
        {
            foreach (KeyValuePair<string, object> RenameItem in RenameLocal)
            {
                string LocalKey = RenameItem.Key;
                bool IsFolder = LocalKey.EndsWith(LocalFolderDelimiter);
                string NewLocalKey = ((Dictionary<string, object>)RenameItem.Value)["MovedFinal"].ToString();

                //Skip an item that the delete step already removed
                if (LocalItemsToDelete.ContainsKey(LocalKey) || (IsFolder ? !MyFileSystemCaller.DirectoryExists(LocalKey) : !MyFileSystemCaller.FileExists(LocalKey)))
                {
                    continue;
                }

                WriteToLog("Renaming local " + (IsFolder ? "folder" : "file") + ".   FileName=" + LocalKey + "   NewName=" + NewLocalKey, 1);
                try
                {
                    // The trailing delimiter is trimmed before GetDirectoryName, so for a folder
                    // it is the parent, not the folder itself, that is passed to
                    // CreateLocalFolders with a delimiter appended.
                    CreateLocalFolders(MyFileSystemCaller.GetDirectoryName(NewLocalKey.TrimEnd(LocalFolderDelimiter[0])) + LocalFolderDelimiter);
                    if (IsFolder)
                    {
                        // Folder moves take both paths without trailing delimiters.
                        MyFileSystemCaller.DirectoryMove(LocalKey.TrimEnd(LocalFolderDelimiter[0]), NewLocalKey.TrimEnd(LocalFolderDelimiter[0]));
                    }
                    else
                    {
                        MyFileSystemCaller.FileMove(LocalKey, NewLocalKey);
                    }
                }
                catch (Exception ex)
                {
                    WriteToLog("***Warning, renaming local item failed.   FileName=" + LocalKey + "   NewName=" + NewLocalKey + "   Error=" + ex.Message, 1);
                    if (ExitCode == 0)
                    {
                        ExitCode = -2;
                    }
                    continue;
                }
                // For a folder key this also moves the state of every item beneath it.
                MoveCurrentStateLocalItems(LocalKey, NewLocalKey);
            }
        }

        /// <summary>
        /// Sends a DELETE for each key: first the file keys in the dictionary's order, then the
        /// folder keys, which end with S3FolderDelimiter, in reverse order so deeper folder keys go
        /// before their parents. The first failure logs the request details, sets ExitCode to -1
        /// and stops. Each key deleted before it has already been removed from the remote state.
        /// </summary>
        private static void DeleteRemoteItems(ref SortedDictionary<string, object> RemoteItemsToDelete)
        {
            REST MyREST = new REST();
            string RequestURL;
            string RequestMethod = "DELETE";
            int ErrorNumber = 0;
            string ErrorDescription = "";
            string LogData = "";
            Dictionary<string, string> RequestHeaders = new Dictionary<string, string>();
            int ResponseStatusCode = 0;
            string ResponseStatusDescription = "";
            Dictionary<string, string> ResponseHeaders = new Dictionary<string, string>();
            string ResponseString = "";

            //Files first, then folder keys with the deepest first
            List<string> KeysInOrder = new List<string>();
            List<string> FolderKeys = new List<string>();
            foreach (string RemoteKey in RemoteItemsToDelete.Keys)
            {
                if (RemoteKey.EndsWith(S3FolderDelimiter))
                {
                    // Inserting at the front reverses the folder keys' order.
                    FolderKeys.Insert(0, RemoteKey);
                }
                else
                {
                    KeysInOrder.Add(RemoteKey);
                }
            }
            KeysInOrder.AddRange(FolderKeys);

            foreach (string RemoteKey in KeysInOrder)
            {
                WriteToLog("Deleting S3 " + (RemoteKey.EndsWith(S3FolderDelimiter) ? "folder" : "file") + ".   KeyName=" + RemoteKey, 1);
                RequestURL = MyREST.BuildS3RequestURL(UseSSL, RequestEndpoint, BucketName, RemoteKey, "");
                // Headers are null, and the same result variables are passed by ref for every key,
                // so the error details describe the latest request.
                bool RetBool = MakeS3Request(AWSAccessKeyId, AWSSecretAccessKey, BucketName, RequestURL, RequestMethod, null, "", S3ErrorRetries, ref ErrorNumber, ref ErrorDescription, ref LogData, ref RequestHeaders, ref ResponseStatusCode, ref ResponseStatusDescription, ref ResponseHeaders, ref ResponseString);
                WriteToLog(LogData, 3);
                if (RetBool == false)
                {
                    WriteToLog("***Error, deleting S3 item failed.   KeyName=" + RemoteKey, 1);
                    WriteToLog(FormatErrorData(RequestURL, RequestMethod, RequestHeaders, ResponseStatusCode, ResponseStatusDescription, ResponseHeaders, ResponseString, ErrorNumber, ErrorDescription), 1);
                    WriteToLog("Canceling sync.", 1);
                    ExitCode = -1;
                    break;
                }

                // The remote state changes only after S3 has accepted the delete.
                lock (LogLockObject)
                {
                    CurrentStateRemoteDictionary.Remove(RemoteKey);
                    CurrentStateRemoteLastUpdatedDateTime = DateTime.Now;
                }
            }
        }
    }
}
