/*
 * Runs one synchronisation between a local folder and an S3 bucket prefix, with all shared state
 * held in static fields of the partial Program class. Main calls InitializeParameters, which reads
 * every setting through GetValueFromConfigOrArgument, applies defaults, opens and fills the log
 * and validates. Main then checks the license key and always calls RunSync. RunSync is a chain of
 * stages that each test ExitCode, so the first stage to set -1 turns every later stage into a
 * no-op until the exit summary, log email and process exit code. Its stages resolve the endpoint,
 * list both sides, filter, apply caches, compare, act, then save or verify caches.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using System.Xml;
using SprightlySoftAWS.S3;
using Microsoft.VisualBasic;
using ServiceStack.Text;

namespace S3Sync
{
    internal partial class Program
    {
        /// <summary>
        /// Fills the static settings and validates them, reporting problems by logging '***Error'
        /// lines and setting ExitCode to -1 rather than throwing. Each TryParse falls back to a
        /// fixed default when the value is missing or malformed, so a typo such as UseSSL=yes
        /// quietly becomes true. Nothing can be logged until InitializeLogFile runs partway down,
        /// so the echoed 'Input parameters' block is the record of what was actually used. The
        /// validation chain stops at the first failing rule, while the regular expression checks
        /// each run on their own.
        /// </summary>
        internal static void InitializeParameters(string[] args)
        {
            //This is an unhandled exception front end
            //This way all of our functions do not have to each have their own error handler
            var domain = AppDomain.CurrentDomain;
            // Because the handler is attached before any setting is read, an exception thrown by
            // the reads, the log setup or any later stage of Main or RunSync is routed to
            // MyUnhandledException. The try blocks that do exist further down handle expected
            // cases only, such as bad patterns or key names that cannot become local paths.
            domain.UnhandledException += MyUnhandledException;

            // Set before any output so that file names and S3 keys with non-ASCII characters are
            // written to the console as UTF-8.
            System.Console.OutputEncoding = Encoding.UTF8;

            //Initialize the global variables
            ExitCode = 0;
            // The log queues, console queue and lock objects are created here, ahead of
            // InitializeLogFile and the first WriteToLog call. ExitCode starts at 0, and the code
            // in this class only ever assigns -1 to it when something fails.
            LogQueueHead = new Queue();
            LogQueueTail = new Queue();
            ConsoleOutputQueue = new Queue();
            // Captured once per run. RunSync formats it as 'yyyy-MM-dd HH.mm.ss' for the suffix of
            // conflict copies, so every file renamed in one run gets the same timestamp however
            // long the run takes.
            ProgramExecuteDateTime = DateTime.Now;
            LogLockObject = new Object();
            UploadThreadsLockObject = new Object();

            //Initialize the program
            GlobalArgs = args;

            //By assigning the configuration and commandline values to variables, we will be able to confirm that the value is correct since we will be writing it to the log
            //Log file parameters
            if (!Boolean.TryParse(GetValueFromConfigOrArgument(args, "LogOnlyMode"), out LogOnlyMode))
            {
                // Boolean.TryParse accepts only 'true' or 'false' in any letter case, with
                // surrounding white space allowed; '1', 'yes' or an empty value all fail and
                // select the default written inside each of these blocks.
                LogOnlyMode = false;
            }
            // Defaults to 1. Messages here are tagged 1 for summaries, 2 for per-item listings and
            // 3 for raw request and response dumps, and the ETag and timestamp progress counters
            // in RunSync are drawn only when OutputLevel is exactly 1.
            if (!Int32.TryParse(GetValueFromConfigOrArgument(args, "OutputLevel"), out OutputLevel))
            {
                OutputLevel = 1;
            }
            // The raw setting is expanded in two passes: first '<<format>>' date tokens, then
            // '<Name>' setting tokens. The unexpanded setting is what appears among the echoed
            // inputs; the expanded path is logged afterwards only when the two differ.
            LogFilePath = GetValueFromConfigOrArgument(args, "LogFilePath");
            // The date pass must come first. On '<<yyyyMMdd>>' the single-bracket pattern used
            // afterwards would capture '<yyyyMMdd' and look it up as a setting name; once this
            // pass has replaced the whole token, no double brackets remain for it to misread.
            if (LogFilePath.Contains("<<") && LogFilePath.Contains(">>"))
            {
                // The lookbehind and lookahead keep the brackets out of each match, so the match
                // text is just the format. It is handed to DateTime.Now.ToString as a custom
                // format before the whole token is replaced, so '<<yyyyMMdd>>' becomes the eight
                // digits of the current date and '<<HHmm>>' four digits of the current time.
                Regex r = new Regex(@"(?<=<<)(.*?)(?=>>)");
                MatchCollection m = r.Matches(LogFilePath);

                foreach (Match c in m)
                {
                    LogFilePath = Regex.Replace(LogFilePath, "<<" + c.ToString() + ">>", DateTime.Now.ToString(c.ToString()));
                }
            }
            // Second pass: each '<Name>' token is replaced by the value of the setting with that
            // name, fetched again through GetValueFromConfigOrArgument, so any setting can appear
            // in the log path. With BucketName 'media', 'C:\Logs\<BucketName>.log' becomes
            // 'C:\Logs\media.log'.
            Regex replaceRegEx = new Regex(@"(?<=<)(.*?)(?=>)");
            MatchCollection replaceMc = replaceRegEx.Matches(LogFilePath);
            foreach (Match z in replaceMc)
            {
                // An empty S3FolderKeyName removes its token instead of substituting it. The
                // variant followed by a space is removed first, so 'Sync <S3FolderKeyName>
                // log.txt' becomes 'Sync log.txt' rather than keeping two spaces. The name is
                // compared lower-cased, so any letter case of the token is recognised.
                if (z.ToString().ToLower() == "s3folderkeyname" && GetValueFromConfigOrArgument(args, "S3FolderKeyName") == "")
                {
                    LogFilePath = Regex.Replace(LogFilePath, "<" + z.ToString() + "> ", "");
                    LogFilePath = Regex.Replace(LogFilePath, "<" + z.ToString() + ">", "");
                }
                else
                {
                    // Setting values are made fit for a single file-name segment by turning each
                    // of the characters / \ : * ? " > < | into '_'. An S3FolderKeyName of
                    // 'backup/daily/' therefore contributes 'backup_daily_' to the file name
                    // instead of creating subfolders.
                    var nameForReplace = GetValueFromConfigOrArgument(args, z.ToString());
                    //remove invalid characters
                    nameForReplace = nameForReplace.Replace("/", "_");
                    nameForReplace = nameForReplace.Replace("\\", "_");
                    nameForReplace = nameForReplace.Replace(":", "_");
                    nameForReplace = nameForReplace.Replace("*", "_");
                    nameForReplace = nameForReplace.Replace("?", "_");
                    nameForReplace = nameForReplace.Replace("\"", "_");
                    nameForReplace = nameForReplace.Replace(">", "_");
                    nameForReplace = nameForReplace.Replace("<", "_");
                    nameForReplace = nameForReplace.Replace("|", "_");

                    LogFilePath = Regex.Replace(LogFilePath, "<" + z.ToString() + ">", nameForReplace);
                }
            }
            // Local to this method: it is only passed to InitializeLogFile and echoed to the log,
            // and defaults to true when unset or malformed.
            Boolean OverwriteExistingLogFile;
            if (!Boolean.TryParse(GetValueFromConfigOrArgument(args, "OverwriteExistingLogFile"), out OverwriteExistingLogFile))
            {
                OverwriteExistingLogFile = true;
            }
            // Kept as a name string that defaults to 'utf-16' when empty; it is not among the
            // validation checks below.
            LogEncodingCodePage = GetValueFromConfigOrArgument(args, "LogEncodingCodePage");
            if (LogEncodingCodePage == "")
            {
                LogEncodingCodePage = "utf-16";
            }
            // AWS parameters
            AWSAccessKeyId = GetValueFromConfigOrArgument(args, "AWSAccessKeyId");
            AWSSecretAccessKey = GetValueFromConfigOrArgument(args, "AWSSecretAccessKey");
            // Defaults to true. Together with IgnoreSSLCertificateErrors it decides the
            // dotted-bucket check further down, and RunSync passes it to every BuildS3RequestURL
            // call.
            if (!Boolean.TryParse(GetValueFromConfigOrArgument(args, "UseSSL"), out UseSSL))
            {
                UseSSL = true;
            }
            // Defaults to false. It is copied onto the license check request in Main as well as
            // being used for the S3 requests.
            if (!Boolean.TryParse(GetValueFromConfigOrArgument(args, "IgnoreSSLCertificateErrors"), out IgnoreSSLCertificateErrors))
            {
                IgnoreSSLCertificateErrors = false;
            }
            // An empty RequestEndpoint makes RunSync look up the bucket location and choose both
            // endpoint and region; a filled one skips that lookup, and RunSync instead lists the
            // bucket to test the credentials.
            RequestEndpoint = GetValueFromConfigOrArgument(args, "RequestEndpoint");
            BucketName = GetValueFromConfigOrArgument(args, "BucketName");
            S3FolderKeyName = GetValueFromConfigOrArgument(args, "S3FolderKeyName");
            // These three stay raw strings here; RunSync turns each into a dictionary with
            // BuildDictionaryFromString only after validation has passed.
            UploadHeaders = GetValueFromConfigOrArgument(args, "UploadHeaders");
            RequestHeaders = GetValueFromConfigOrArgument(args, "RequestHeaders");
            OverrideContentTypes = GetValueFromConfigOrArgument(args, "OverrideContentTypes");
            if (!Boolean.TryParse(GetValueFromConfigOrArgument(args, "UseMultipartUpload"), out UseMultipartUpload))
            {
                UseMultipartUpload = true;
            }
            // The default part size is 5242880 bytes, which is 5 × 1024 × 1024. Validation below
            // rejects anything under that or over 5368709120 (5 × 1024 × 1024 × 1024), so 10485760
            // passes and 1048576 fails.
            if (!Int64.TryParse(GetValueFromConfigOrArgument(args, "MultipartPartSizeBytes"), out MultipartPartSizeBytes))
            {
                MultipartPartSizeBytes = 5242880;
            }
            // SaveETagInMetadataForMultipart here and GetETagFromMetadataForMultipart below both
            // default to true. When comparing by ETag, RunSync counts S3 items whose ETag contains
            // '-' and that lack a MultipartETag, and reads their ETag from metadata.
            if (!Boolean.TryParse(GetValueFromConfigOrArgument(args, "SaveETagInMetadataForMultipart"), out SaveETagInMetadataForMultipart))
            {
                SaveETagInMetadataForMultipart = true;
            }
            if (!Boolean.TryParse(GetValueFromConfigOrArgument(args, "SaveTimestampsInMetadata"), out SaveTimestampsInMetadata))
            {
                SaveTimestampsInMetadata = true;
            }
            // float.TryParse uses the current culture, so the decimal and group separators follow
            // the machine's regional settings and the same text can give different numbers on
            // differently configured machines. An unparseable value falls back to 0.
            if (!float.TryParse(GetValueFromConfigOrArgument(args, "ThreadUploadSpeedLimitKBps"), out ThreadUploadSpeedLimitKBps))
            {
                ThreadUploadSpeedLimitKBps = 0;
            }
            if (!float.TryParse(GetValueFromConfigOrArgument(args, "ThreadDownloadSpeedLimitKBps"), out ThreadDownloadSpeedLimitKBps))
            {
                ThreadDownloadSpeedLimitKBps = 0;
            }
            if (!Boolean.TryParse(GetValueFromConfigOrArgument(args, "ShowTransferProgress"), out ShowTransferProgress))
            {
                ShowTransferProgress = true;
            }
            // Defaults to 5 and is passed as the retry count to every MakeS3Request call in
            // RunSync, including the endpoint lookup and the folder placeholder checks.
            if (!int.TryParse(GetValueFromConfigOrArgument(args, "S3ErrorRetries"), out S3ErrorRetries))
            {
                S3ErrorRetries = 5;
            }
            // UploadThreads and DownloadThreads both default to 4 and must lie between 1 and 20
            // inclusive, which the chain below checks.
            if (!int.TryParse(GetValueFromConfigOrArgument(args, "UploadThreads"), out UploadThreads))
            {
                UploadThreads = 4;
            }
            // MultipartThreads is not read as a setting of its own: it copies UploadThreads after
            // parsing, so it ends up in the 1 to 20 range only once that validation passes.
            MultipartThreads = UploadThreads;
            if (!int.TryParse(GetValueFromConfigOrArgument(args, "DownloadThreads"), out DownloadThreads))
            {
                DownloadThreads = 4;
            }
            // SyncDirection parameters
            SyncDirection = GetValueFromConfigOrArgument(args, "SyncDirection");
            // SyncDirection and the four conflict settings further down are lower-cased once, and
            // every comparison with them uses lower-case literals such as 'upload' or 's3', so
            // 'Upload' in the config works.
            SyncDirection = SyncDirection.ToLower();
            // Only Main reads LicenseKey; an empty value is reported there rather than in the
            // validation chain here.
            LicenseKey = GetValueFromConfigOrArgument(args, "LicenseKey");
            // Local file parameters
            LocalFolderPath = GetValueFromConfigOrArgument(args, "LocalFolderPath");
            // Defaults to true. Its string form is compared with the IncludeLocalSubFolders value
            // stored in the local cache, so changing it between runs makes the next bidirectional
            // run a first-time sync.
            if (!Boolean.TryParse(GetValueFromConfigOrArgument(args, "IncludeLocalSubFolders"), out IncludeLocalSubFolders))
            {
                IncludeLocalSubFolders = true;
            }
            // The local and S3 filter patterns stay strings here and are only test-compiled
            // further down; ExcludeLocalFolders is a '|' separated list of paths rather than a
            // pattern. In a bidirectional run the lower-cased local folder filters must equal the
            // values stored in the local cache, or the cache is not used.
            IncludeOnlyLocalFilesRegularExpression = GetValueFromConfigOrArgument(args, "IncludeOnlyLocalFilesRegularExpression");
            IncludeOnlyLocalFoldersRegularExpression = GetValueFromConfigOrArgument(args, "IncludeOnlyLocalFoldersRegularExpression");
            ExcludeLocalFolders = GetValueFromConfigOrArgument(args, "ExcludeLocalFolders");
            ExcludeLocalFoldersRegularExpression = GetValueFromConfigOrArgument(args, "ExcludeLocalFoldersRegularExpression");
            ExcludeLocalFilesRegularExpression = GetValueFromConfigOrArgument(args, "ExcludeLocalFilesRegularExpression");
            // Defaults to 'Timestamp' and keeps the user's casing until it has been echoed; it is
            // lower-cased just before validation, which then accepts only 'etag', 'timestamp' or
            // 'size'.
            CompareFilesBy = GetValueFromConfigOrArgument(args, "CompareFilesBy");
            if (CompareFilesBy == "")
            {
                CompareFilesBy = "Timestamp";
            }
            // Defaults to true. Outside bidirectional runs it switches loading and saving of the
            // remote cache on; bidirectional runs use both caches regardless of it.
            if (!Boolean.TryParse(GetValueFromConfigOrArgument(args, "CacheRemoteTimestamps"), out CacheRemoteTimestamps))
            {
                CacheRemoteTimestamps = true;
            }
            // Each delete flag has a second setting name that is read only when the first one is
            // missing or not a valid boolean. DeleteS3Items empty with
            // DeleteS3ItemsWhereNotInLocalList set to 'false' gives false; with both unset the
            // result is true.
            if (!Boolean.TryParse(GetValueFromConfigOrArgument(args, "DeleteS3Items"), out DeleteS3Items))
            {
                if (!Boolean.TryParse(GetValueFromConfigOrArgument(args, "DeleteS3ItemsWhereNotInLocalList"), out DeleteS3Items))
                {
                    DeleteS3Items = true;
                }
            }
            // Same two-name fallback for the local side, ending in true when neither name parses.
            if (!Boolean.TryParse(GetValueFromConfigOrArgument(args, "DeleteLocalItems"), out DeleteLocalItems))
            {
                if (!Boolean.TryParse(GetValueFromConfigOrArgument(args, "DeleteLocalItemsWhereNotInS3List"), out DeleteLocalItems))
                {
                    DeleteLocalItems = true;
                }
            }
            if (!Boolean.TryParse(GetValueFromConfigOrArgument(args, "GetETagFromMetadataForMultipart"), out GetETagFromMetadataForMultipart))
            {
                GetETagFromMetadataForMultipart = true;
            }
            if (!Boolean.TryParse(GetValueFromConfigOrArgument(args, "RestoreTimestampsFromMetadata"), out RestoreTimestampsFromMetadata))
            {
                RestoreTimestampsFromMetadata = true;
            }
            if (!bool.TryParse(GetValueFromConfigOrArgument(args, "DeleteLocalItemsToRecycleBin"), out DeleteLocalItemsToRecycleBin))
            {
                DeleteLocalItemsToRecycleBin = true;
            }
            // Defaults to 300 and, unlike the thread counts, has no range check in the chain
            // below.
            if (!int.TryParse(GetValueFromConfigOrArgument(args, "GlacierRecheckWaitSeconds"), out GlacierRecheckWaitSeconds))
            {
                GlacierRecheckWaitSeconds = 300;
            }
            IncludeOnlyS3FilesRegularExpression = GetValueFromConfigOrArgument(args, "IncludeOnlyS3FilesRegularExpression");
            IncludeOnlyS3FoldersRegularExpression = GetValueFromConfigOrArgument(args, "IncludeOnlyS3FoldersRegularExpression");
            ExcludeS3FilesRegularExpression = GetValueFromConfigOrArgument(args, "ExcludeS3FilesRegularExpression");
            ExcludeS3FoldersRegularExpression = GetValueFromConfigOrArgument(args, "ExcludeS3FoldersRegularExpression");
            FirstTimeBidirectionalSync = GetValueFromConfigOrArgument(args, "FirstTimeBidirectionalSync");
            // For one-way runs RunSync overwrites FirstTimeBidirectionalSync, ConflictWinner,
            // NoTimestampConflictWinner and ConflictHandling with fixed choices before comparing,
            // so user values for these take effect only in bidirectional runs.
            FirstTimeBidirectionalSync = FirstTimeBidirectionalSync.ToLower();
            ConflictWinner = GetValueFromConfigOrArgument(args, "ConflictWinner");
            ConflictWinner = ConflictWinner.ToLower();
            NoTimestampConflictWinner = GetValueFromConfigOrArgument(args, "NoTimestampConflictWinner");
            NoTimestampConflictWinner = NoTimestampConflictWinner.ToLower();
            ConflictHandling = GetValueFromConfigOrArgument(args, "ConflictHandling");
            ConflictHandling = ConflictHandling.ToLower();
            // An empty CachePath is replaced further down by CacheGetFolderPath whenever a cache
            // will be needed; a non-empty one must already exist or validation fails.
            CachePath = GetValueFromConfigOrArgument(args, "CachePath");
            // Defaults to true. In bidirectional runs it makes RunSync list both sides again after
            // all actions and save the caches only if the key sets still match.
            if (!Boolean.TryParse(GetValueFromConfigOrArgument(args, "VerifyCacheOnExit"), out VerifyCacheOnExit))
            {
                VerifyCacheOnExit = true;
            }
            // The email settings default to 0, false or empty and are consumed by SendEmailLog at
            // the end of RunSync; none of them is validated here.
            if (!Int32.TryParse(GetValueFromConfigOrArgument(args, "EmailLogCondition"), out EmailLogCondition))
            {
                EmailLogCondition = 0;
            }
            EmailSmtpHost = GetValueFromConfigOrArgument(args, "EmailSmtpHost");
            if (!Int32.TryParse(GetValueFromConfigOrArgument(args, "EmailSmtpPort"), out EmailSmtpPort))
            {
                EmailSmtpPort = 0;
            }
            if (!Boolean.TryParse(GetValueFromConfigOrArgument(args, "EmailSmtpEnableSsl"), out EmailSmtpEnableSsl))
            {
                EmailSmtpEnableSsl = false;
            }
            EmailSmtpUserName = GetValueFromConfigOrArgument(args, "EmailSmtpUserName");
            EmailSmtpPassword = GetValueFromConfigOrArgument(args, "EmailSmtpPassword");
            EmailFromAddress = GetValueFromConfigOrArgument(args, "EmailFromAddress");
            EmailRecipients = GetValueFromConfigOrArgument(args, "EmailRecipients");
            EmailSubject = GetValueFromConfigOrArgument(args, "EmailSubject");
            if (EmailSubject == "")
            {
                // The default subject contains angle-bracket tokens, which are kept as literal
                // text at this point.
                EmailSubject = "S3 Sync <ExecuteResult> <LocalFolderPath>";
            }
            // Defaults to '4', and only '2' and '4' pass validation. In RunSync it decides whether
            // the bucket name goes into the bucket or the key argument of the location lookup URL.
            SignatureVersion = GetValueFromConfigOrArgument(args, "SignatureVersion");
            if (SignatureVersion == "")
            {
                SignatureVersion = "4";
            }
            // May stay empty here. RunSync sets it from the location lookup, or derives it from an
            // amazonaws.com RequestEndpoint when one is given.
            Region = GetValueFromConfigOrArgument(args, "Region");
            // Initialize the log file
            InitializeLogFile(OverwriteExistingLogFile);

            // Start writing to the log
            WriteToLog("", 1);
            // First output of the run. The log file path had to be fully built before the log
            // could be opened, so parsing above could not be logged as it happened; the echo below
            // records the values actually used.
            WriteToLog("Program started.   Version=" + GetVersion() + "   MachineName=" + Environment.MachineName + "   " + DateTime.Now, 1);
            WriteToLog("", 1);
            String commandLine;
            // Arguments are joined with spaces for the log. Any occurrence of the secret key or
            // SMTP password in that text becomes the same number of asterisks, so
            // 'AWSSecretAccessKey=abcd' is logged as 'AWSSecretAccessKey=****'. The empty checks
            // matter because String.Replace throws on an empty search string, and Contains("") is
            // always true.
            if (args.Length == 0)
            {
                WriteToLog("Command line arguments=", 1);
            }
            else
            {
                commandLine = string.Join(" ", args);
                if (AWSSecretAccessKey != "")
                {
                    if (commandLine.Contains(AWSSecretAccessKey))
                    {
                        commandLine = commandLine.Replace(AWSSecretAccessKey, new string('*', AWSSecretAccessKey.Length));
                    }
                }
                if (EmailSmtpPassword != "")
                {
                    if (commandLine.Contains(EmailSmtpPassword))
                    {
                        commandLine = commandLine.Replace(EmailSmtpPassword, new string('*', EmailSmtpPassword.Length));
                    }
                }
                WriteToLog("Command line arguments=" + commandLine, 1);
            }
            WriteToLog("", 1);
            WriteToLog("Input parameters:", 1);
            WriteToLog("   SyncDirection=" + SyncDirection, 1);
            WriteToLog("   AWSAccessKeyId=" + AWSAccessKeyId, 1);
            // Secrets are echoed only as asterisks of matching length, so the log shows whether a
            // value was supplied and how long it is, never its text.
            WriteToLog("   AWSSecretAccessKey=" + new String('*', AWSSecretAccessKey.Length), 1);
            WriteToLog("   UseSSL=" + UseSSL.ToString(), 1);
            WriteToLog("   IgnoreSSLCertificateErrors=" + IgnoreSSLCertificateErrors.ToString(), 1);
            WriteToLog("   RequestEndpoint=" + RequestEndpoint, 1);
            WriteToLog("   BucketName=" + BucketName, 1);
            WriteToLog("   S3FolderKeyName=" + S3FolderKeyName, 1);
            WriteToLog("   LicenseKey=" + LicenseKey, 1);
            WriteToLog("   LocalFolderPath=" + LocalFolderPath, 1);
            WriteToLog("   LogOnlyMode=" + LogOnlyMode.ToString(), 1);
            WriteToLog("   OutputLevel=" + OutputLevel, 1);
            // The raw setting is logged with its tokens still in it; the expanded path appears in
            // the block after the echo, and only when expansion changed it.
            WriteToLog("   LogFilePath=" + GetValueFromConfigOrArgument(args, "LogFilePath"), 1);
            WriteToLog("   OverwriteExistingLogFile=" + OverwriteExistingLogFile.ToString(), 1);
            WriteToLog("   LogEncodingCodePage=" + LogEncodingCodePage, 1);
            WriteToLog("   CompareFilesBy=" + CompareFilesBy, 1);
            WriteToLog("   CacheRemoteTimestamps=" + CacheRemoteTimestamps.ToString(), 1);
            WriteToLog("   ThreadUploadSpeedLimitKBps=" + ThreadUploadSpeedLimitKBps, 1);
            WriteToLog("   ThreadDownloadSpeedLimitKBps=" + ThreadDownloadSpeedLimitKBps, 1);
            WriteToLog("   ShowTransferProgress=" + ShowTransferProgress.ToString(), 1);
            WriteToLog("   S3ErrorRetries=" + S3ErrorRetries, 1);
            WriteToLog("   UploadThreads=" + UploadThreads, 1);
            WriteToLog("   DownloadThreads=" + DownloadThreads, 1);
            WriteToLog("   SignatureVersion=" + SignatureVersion, 1);
            WriteToLog("   RequestHeaders=" + RequestHeaders, 1);
            WriteToLog("   UploadHeaders=" + UploadHeaders, 1);
            WriteToLog("   OverrideContentTypes=" + OverrideContentTypes, 1);
            WriteToLog("   UseMultipartUpload=" + UseMultipartUpload.ToString(),1);
            WriteToLog("   MultipartPartSizeBytes=" + MultipartPartSizeBytes,1);
            WriteToLog("   IncludeLocalSubFolders=" + IncludeLocalSubFolders.ToString(), 1);
            WriteToLog("   IncludeOnlyLocalFilesRegularExpression=" + IncludeOnlyLocalFilesRegularExpression, 1);
            WriteToLog("   IncludeOnlyLocalFoldersRegularExpression=" + IncludeOnlyLocalFoldersRegularExpression, 1);
            WriteToLog("   ExcludeLocalFolders=" + ExcludeLocalFolders, 1);
            WriteToLog("   ExcludeLocalFilesRegularExpression=" + ExcludeLocalFilesRegularExpression, 1);
            WriteToLog("   ExcludeLocalFoldersRegularExpression=" + ExcludeLocalFoldersRegularExpression, 1);
            WriteToLog("   DeleteS3Items=" + DeleteS3Items.ToString(), 1);
            WriteToLog("   IncludeOnlyS3FilesRegularExpression=" + IncludeOnlyS3FilesRegularExpression, 1);
            WriteToLog("   IncludeOnlyS3FoldersRegularExpression=" + IncludeOnlyS3FoldersRegularExpression, 1);
            WriteToLog("   ExcludeS3FilesRegularExpression=" + ExcludeS3FilesRegularExpression, 1);
            WriteToLog("   ExcludeS3FoldersRegularExpression=" + ExcludeS3FoldersRegularExpression, 1);
            WriteToLog("   DeleteLocalItems=" + DeleteLocalItems.ToString(), 1);
            WriteToLog("   DeleteLocalItemsToRecycleBin=" + DeleteLocalItemsToRecycleBin.ToString(),1);
            WriteToLog("   GlacierRecheckWaitSeconds=" + GlacierRecheckWaitSeconds, 1);
            WriteToLog("   FirstTimeBidirectionalSync=" + FirstTimeBidirectionalSync, 1);
            WriteToLog("   ConflictWinner=" + ConflictWinner, 1);
            WriteToLog("   NoTimestampConflictWinner=" + NoTimestampConflictWinner, 1);
            WriteToLog("   ConflictHandling=" + ConflictHandling, 1);
            WriteToLog("   CachePath=" + CachePath, 1);
            WriteToLog("   VerifyCacheOnExit=" + VerifyCacheOnExit.ToString(), 1);
            WriteToLog("   EmailLogCondition=" + EmailLogCondition, 1);
            WriteToLog("   EmailSmtpHost=" + EmailSmtpHost, 1);
            WriteToLog("   EmailSmtpPort=" + EmailSmtpPort, 1);
            WriteToLog("   EmailSmtpEnableSsl=" + EmailSmtpEnableSsl.ToString(), 1);
            WriteToLog("   EmailSmtpUserName=" + EmailSmtpUserName, 1);
            WriteToLog("   EmailSmtpPassword=" + new String('*', EmailSmtpPassword.Length), 1);
            WriteToLog("   EmailFromAddress=" + EmailFromAddress, 1);
            WriteToLog("   EmailRecipients=" + EmailRecipients, 1);
            WriteToLog("   EmailSubject=" + EmailSubject, 1);
            WriteToLog("", 1);

            // Check that the supplied parameters make sense
            CompareFilesBy = CompareFilesBy.ToLower();

            // Logs derived values that differ from the inputs. The cache test reduces to CachePath
            // empty and either a bidirectional run or CacheRemoteTimestamps true, the same
            // conditions under which RunSync uses a cache. It runs before the validation chain, so
            // the default cache folder can be created even on a run that then fails a check.
            if (LogFilePath != GetValueFromConfigOrArgument(args, "LogFilePath") ||
                (CachePath == "" &&
                 (SyncDirection == "bidirectional" || (SyncDirection != "bidirectional" && CacheRemoteTimestamps))))
            {
                //Write out the updated log file name
                if (LogFilePath != GetValueFromConfigOrArgument(args, "LogFilePath"))
                {
                    WriteToLog("LogFilePath=" + LogFilePath, 1);
                }
                if (CachePath == "" &&
                    (SyncDirection == "bidirectional" || (SyncDirection != "bidirectional" && CacheRemoteTimestamps)))
                {
                    //Get the default path for the cache folder
                    CachePath = CacheGetFolderPath();
                    WriteToLog("CachePath=" + CachePath, 1);

                    if (!MyFileSystemCaller.DirectoryExists(CachePath))
                    {
                        WriteToLog("CachePath does not exist, creating folder.   CachePath=" + CachePath, 1);
                        MyFileSystemCaller.CreateDirectory(CachePath);
                    }
                }
                WriteToLog("", 1);
            }

            // Validation is a single else-if chain, so only the first failing rule is logged per
            // run and fixing one error may reveal the next. Later rules may rely on earlier ones:
            // for example the LocalFolderPath existence tests run only once the path is known to
            // be non-empty.
            if (SyncDirection == "")
            {
                WriteToLog("***Error, the SyncDirection is empty.  Set it in the .config file or pass it in the command line.", 1);
                ExitCode = -1;
            }
            else if (AWSAccessKeyId == "")
            {
                WriteToLog("***Error, the AWSAccessKeyId is empty.  Set it in the .config file or pass it in the command line.", 1);
                ExitCode = -1;
            }
            else if (AWSSecretAccessKey == "")
            {
                WriteToLog("***Error, the AWSSecretAccessKey is empty.  Set it in the .config file or pass it in the command line.", 1);
                ExitCode = -1;
            }
            else if (BucketName == "")
            {
                WriteToLog("***Error, the BucketName is empty.  Set it in the .config file or pass it in the command line.", 1);
                ExitCode = -1;
            }
            else if (BucketName.Contains(".") && UseSSL == true && IgnoreSSLCertificateErrors == false)
            {
                // Fails only when the bucket name has a dot, UseSSL is true and certificate errors
                // are not ignored; turning either of the last two the other way lets the run
                // continue.
                WriteToLog("***Error, SSL failes when the BucketName contains a dot in the name. Set the UseSSL parameter to false, create a new bucket without a dot in the name, or set the IgnoreSSLCertificateErrors parameter to true.", 1);
                ExitCode = -1;
            }
            else if (LocalFolderPath == "")
            {
                WriteToLog("***Error, the LocalFolderPath is empty.  Set it in the .config file or pass it in the command line.", 1);
                ExitCode = -1;
            }
            else if (SyncDirection == "download" &&
                     !MyFileSystemCaller.DirectoryExists(MyFileSystemCaller.GetDirectoryRoot(LocalFolderPath)))
            {
                // Downloads only need the root of LocalFolderPath to exist, because RunSync
                // creates the folder itself before listing; for a download into 'D:\New\Target' an
                // existing 'D:\' is enough. Every other direction needs the folder itself.
                WriteToLog("***Error, the LocalFolderPath does not exist.  Specify a valid path.  LocalFolderPath=" + LocalFolderPath, 1);
                ExitCode = -1;
            }
            else if (SyncDirection != "download" && !MyFileSystemCaller.DirectoryExists(LocalFolderPath))
            {
                WriteToLog("***Error, the LocalFolderPath does not exist.  Specify a valid path.  LocalFolderPath=" + LocalFolderPath, 1);
                ExitCode = -1;
            }
            else if (S3FolderKeyName != "" && !S3FolderKeyName.EndsWith(S3FolderDelimiter))
            {
                // S3FolderKeyName must end with S3FolderDelimiter; with '/' as the delimiter,
                // 'photos' is rejected and 'photos/' accepted. An empty value means the bucket
                // root and skips the check.
                WriteToLog("***Error, the S3FolderKeyName is not valid.  It must end with the S3FolderDelimiter value.  S3FolderKeyName=" + S3FolderKeyName + "   S3FolderDelimiter=" + S3FolderDelimiter, 1);
                ExitCode = -1;
            }
            else if (CompareFilesBy != "etag" && CompareFilesBy != "timestamp" && CompareFilesBy != "size")
            {
                // The value was lower-cased just before this chain, so 'ETag', 'etag' and 'ETAG'
                // are all accepted.
                WriteToLog("***Error, the CompareFilesBy value is not valid.  Only ETag, Timestamp, or Size is allowed.", 1);
                ExitCode = -1;
            }
            else if (MultipartPartSizeBytes < 5242880)
            {
                WriteToLog("***Error, the MultipartPartSizeBytes is too small.  The minimum MultipartPartSizeBytes is 5242880.", 1);
                ExitCode = -1;
            }
            else if (MultipartPartSizeBytes > 5368709120)
            {
                WriteToLog("***Error, the MultipartPartSizeBytes is too large.  The maximum MultipartPartSizeBytes is 5368709120.", 1);
                ExitCode = -1;
            }
            else if (SyncDirection != "upload" && SyncDirection != "download" && SyncDirection != "bidirectional")
            {
                WriteToLog("***Error, the SyncDirection is not valid.  Only \"upload\", \"download\", and \"bidirectional\" are valid values.  SyncDirection=" + SyncDirection, 1);
                ExitCode = -1;
            }
            else if (UploadThreads < 1)
            {
                // Both thread counts are limited to 1 through 20 inclusive, so 0 and 21 fail.
                WriteToLog("***Error, the UploadThreads value is not valid.  The minimum value is 1.", 1);
                ExitCode = -1;
            }
            else if (UploadThreads > 20)
            {
                WriteToLog("***Error, the UploadThreads value is not valid.  The maximum value is 20.", 1);
                ExitCode = -1;
            }
            else if (DownloadThreads < 1)
            {
                WriteToLog("***Error, the DownloadThreads value is not valid.  The minimum value is 1.", 1);
                ExitCode = -1;
            }
            else if (DownloadThreads > 20)
            {
                WriteToLog("***Error, the DownloadThreads value is not valid.  The maximum value is 20.", 1);
                ExitCode = -1;
            }
            else if (CachePath != "" && !MyFileSystemCaller.DirectoryExists(CachePath))
            {
                // Reached with a user-supplied CachePath, or with the default one, which was
                // already created above whenever a cache will be needed.
                WriteToLog("***Error, the CachePath does not exist.  Specify a valid path.  CachePath=" + CachePath, 1);
                ExitCode = -1;
            }
            else if (((SyncDirection == "bidirectional") | (SyncDirection == "download")) &&
                     (DeleteS3Items == false))
            {
                WriteToLog("***Error, the DeleteS3Items can only be false when SyncDirection is upload. Change DeleteS3Items to true.", 1);
                ExitCode = -1;
            }
            else if (((SyncDirection == "bidirectional") | (SyncDirection == "upload")) &&
                     (DeleteLocalItems == false))
            {
                WriteToLog("***Error, the DeleteLocalItems can only be false when SyncDirection is download. Change DeleteLocalItems to true.", 1);
                ExitCode = -1;
            }
            else if (SignatureVersion != "2" && SignatureVersion != "4")
            {
                // Compared as plain strings, so '4.0' or ' 4' are rejected.
                WriteToLog("***Error, the SignatureVersion can only be 2 or 4.", 1);
                ExitCode = -1;
            }
            // Each pattern is test-compiled by matching it against an empty string, so an invalid
            // one throws ArgumentException here rather than partway through listing. These checks
            // sit outside the else-if chain, so several bad patterns are each logged in one run;
            // an empty pattern compiles and is accepted.
            try
            {
                Regex.IsMatch("", IncludeOnlyLocalFilesRegularExpression, RegexOptions.IgnoreCase);
            }
            catch (Exception ex)
            {
                WriteToLog("***Error, the IncludeOnlyLocalFilesRegularExpression is not valid.  IncludeOnlyLocalFilesRegularExpression=" + IncludeOnlyLocalFilesRegularExpression + "  Error=" + ex.Message, 1);
                ExitCode = -1;
            }
            try
            {
                Regex.IsMatch("", IncludeOnlyLocalFoldersRegularExpression, RegexOptions.IgnoreCase);
            }
            catch (Exception ex)
            {
                WriteToLog("***Error, the IncludeOnlyLocalFoldersRegularExpression is not valid.  IncludeOnlyLocalFoldersRegularExpression=" + IncludeOnlyLocalFoldersRegularExpression + "  Error=" + ex.Message, 1);
                ExitCode = -1;
            }
            try
            {
                Regex.IsMatch("", ExcludeLocalFoldersRegularExpression, RegexOptions.IgnoreCase);
            }
            catch (Exception ex)
            {
                WriteToLog("***Error, the ExcludeLocalFoldersRegularExpression is not valid.  ExcludeLocalFoldersRegularExpression=" + ExcludeLocalFoldersRegularExpression + "  Error=" + ex.Message, 1);
                ExitCode = -1;
            }
            try
            {
                Regex.IsMatch("", ExcludeLocalFilesRegularExpression, RegexOptions.IgnoreCase);
            }
            catch (Exception ex)
            {
                WriteToLog("***Error, the ExcludeLocalFilesRegularExpression is not valid.  ExcludeLocalFilesRegularExpression=" + ExcludeLocalFilesRegularExpression + "  Error=" + ex.Message, 1);
                ExitCode = -1;
            }
            try
            {
                Regex.IsMatch("", IncludeOnlyS3FilesRegularExpression, RegexOptions.IgnoreCase);
            }
            catch (Exception ex)
            {
                WriteToLog("***Error, the IncludeOnlyS3FilesRegularExpression is not valid.  IncludeOnlyS3FilesRegularExpression=" + IncludeOnlyS3FilesRegularExpression + "  Error=" + ex.Message, 1);
                ExitCode = -1;
            }
            try
            {
                Regex.IsMatch("", IncludeOnlyS3FoldersRegularExpression, RegexOptions.IgnoreCase);
            }
            catch (Exception ex)
            {
                WriteToLog("***Error, the IncludeOnlyS3FoldersRegularExpression is not valid.  IncludeOnlyS3FoldersRegularExpression=" + IncludeOnlyS3FoldersRegularExpression + "  Error=" + ex.Message, 1);
                ExitCode = -1;
            }
            try
            {
                Regex.IsMatch("", ExcludeS3FilesRegularExpression, RegexOptions.IgnoreCase);
            }
            catch (Exception ex)
            {
                WriteToLog("***Error, the ExcludeS3FilesRegularExpression is not valid.  ExcludeS3FilesRegularExpression=" + ExcludeS3FilesRegularExpression + "  Error=" + ex.Message, 1);
                ExitCode = -1;
            }
            try
            {
                Regex.IsMatch("", ExcludeS3FoldersRegularExpression, RegexOptions.IgnoreCase);
            }
            catch (Exception ex)
            {
                WriteToLog("***Error, the ExcludeS3FoldersRegularExpression is not valid.  ExcludeS3FoldersRegularExpression=" + ExcludeS3FoldersRegularExpression + "  Error=" + ex.Message, 1);
                ExitCode = -1;
            }

            // Warn about access key length
            if (ExitCode == 0)
            {
                // Reached only when nothing above failed. A secret key whose length is not 40, or
                // that contains a quote or space, produces a warning only: ExitCode stays 0 and
                // the run goes on to the license check.
                if (AWSSecretAccessKey.Length != 40)
                {
                    WriteToLog("***Warning, the length of your AWSSecretAccessKey is incorrect. Confirm the value is valid.", 1);
                }
                else if (AWSSecretAccessKey.Contains("'") || AWSSecretAccessKey.Contains(" "))
                {
                    WriteToLog("***Warning, your AWSSecretAccessKey contains invalid characters. Confirm it is correct.", 1);
                }
            }
        }

        /// <summary>
        /// Runs InitializeParameters, then the license check only while ExitCode is still 0, then
        /// RunSync unconditionally. RunSync skips its work after a failure but still logs the exit
        /// reason, calls SendEmailLog and sets Environment.ExitCode, so a bad setting or license
        /// still produces that closing output.
        /// </summary>
        private static void Main(string[] args)
        {
            InitializeParameters(args);

            //License key validation
            if (ExitCode == 0)
            {
                if (LicenseKey == "")
                {
                    WriteToLog("***Error, no LicenseKey was entered. A license key is required to run the application. Get a free trial license key from http://www.vendor.example.", 1);
                    ExitCode = -1;
                }
                else
                {
                    string userName = "";
                    DateTime expirationDateTime = DateTime.MinValue;
                    string versionUpgradeMessage = "";
                    // ValidateLicenseKey checks the key offline and fills userName and
                    // expirationDateTime through ref. Its result selects the branch: 1 goes on to
                    // the online check, 4402 and 4403 are reported as expired and wrong-version
                    // keys, and any other value as invalid.
                    int Result = S3SyncLicense.ValidateLicenseKey(LicenseKey, ref userName, ref expirationDateTime);

                    if (Result == 1)
                    {
                        // Check with license server for status changes
                        WriteToLog("Validating the LicenseKey.", 1);
                        // The online check uses the system default proxy with the current user's
                        // default credentials, follows IgnoreSSLCertificateErrors, and limits both
                        // the connection and read/write waits to 5 seconds.
                        SprightlySoftAWS.REST LicenseRequest = new SprightlySoftAWS.REST();
                        IWebProxy proxy = WebRequest.DefaultWebProxy;
                        proxy.Credentials = CredentialCache.DefaultCredentials;
                        LicenseRequest.Proxy = proxy;
                        LicenseRequest.IgnoreSSLCertificateErrors = IgnoreSSLCertificateErrors;
                        LicenseRequest.ReadWriteTimeoutSeconds = 5;
                        LicenseRequest.TimeoutSeconds = 5;
                        string LicenseDebugLog = "";
                        // An ordinal SortedDictionary gives the JSON body a fixed key order,
                        // LicenseKey then MachineName then Version, because ordinal comparison
                        // puts 'L' before 'M' before 'V'.
                        SortedDictionary<string, object> LicenseRequestBody = new SortedDictionary<string, object>(StringComparer.Ordinal);
                        LicenseRequestBody.Add("MachineName", Environment.MachineName);
                        LicenseRequestBody.Add("LicenseKey", LicenseKey);
                        LicenseRequestBody.Add("Version", GetVersion());
                        string jsonLicenseRequestBody = ServiceStack.Text.JsonSerializer.SerializeToString(LicenseRequestBody);

                        string LicenseURL = "https://vendor.example/S3Sync/ValidateLicense.aspx";
                        string LicenseMethod = "POST";
                        Dictionary<string, string> LicenseHeaders = new Dictionary<string, string>();
                        LicenseHeaders.Add("Content-Type", "application/json");
                        // Request and response details are collected into one multi-line string so
                        // they reach the log as a single block at level 3 once the request has
                        // finished.
                        LicenseDebugLog = LicenseDebugLog + Environment.NewLine;
                        LicenseDebugLog = LicenseDebugLog + "-Request Started " + DateTime.Now.ToString() + Environment.NewLine;
                        LicenseDebugLog = LicenseDebugLog + "-RequestURL=" + LicenseURL + Environment.NewLine;
                        LicenseDebugLog = LicenseDebugLog + "-RequestMethod=" + LicenseMethod + Environment.NewLine;
                        foreach (KeyValuePair<string, string> entry in LicenseHeaders)
                        {
                            LicenseDebugLog = LicenseDebugLog + "-RequestHeader=" + entry.Key + ":" + entry.Value + Environment.NewLine;
                        }
                        LicenseDebugLog = LicenseDebugLog + "-RequestPostData=" + jsonLicenseRequestBody + Environment.NewLine;
                        Boolean LicenseRequestSuccess = LicenseRequest.MakeRequest(LicenseURL, LicenseMethod, LicenseHeaders, jsonLicenseRequestBody);

                        LicenseDebugLog = LicenseDebugLog + "-Request Complete " + DateTime.Now.ToString() + Environment.NewLine;
                        LicenseDebugLog = LicenseDebugLog + "-ResponseErrorNumber=" + LicenseRequest.ErrorNumber + Environment.NewLine;
                        LicenseDebugLog = LicenseDebugLog + "-ResponseErrorDescription=" + LicenseRequest.ErrorDescription + Environment.NewLine;
                        LicenseDebugLog = LicenseDebugLog + "-ResponseStatusCode=" + LicenseRequest.ResponseStatusCode + Environment.NewLine;
                        LicenseDebugLog = LicenseDebugLog + "-ResponseStatusDescription=" + LicenseRequest.ResponseStatusDescription + Environment.NewLine;
                        if (LicenseRequest.ResponseHeaders != null)
                        {
                            foreach (KeyValuePair<string, string> entry in LicenseRequest.ResponseHeaders)
                            {
                                LicenseDebugLog = LicenseDebugLog + "-ResponseHeader=" + entry.Key + ":" + entry.Value + Environment.NewLine;
                            }
                        }
                        LicenseDebugLog = LicenseDebugLog + "-ResponseString=" + LicenseRequest.ResponseString + Environment.NewLine;
                        WriteToLog(LicenseDebugLog, 3);

                        // Only a successful request whose body starts with '{' and carries a
                        // Result other than 1 fails the run. A failed request, a non-JSON body or
                        // a missing Result key leaves ExitCode at 0, so the offline result stands
                        // when the server cannot be reached or answers in another form.
                        if (LicenseRequestSuccess == true)
                        {
                            if (LicenseRequest.ResponseString.StartsWith("{") == false)
                            {
                            }
                            else
                            {
                                Dictionary<string, Object> licenseResponseBody = new Dictionary<String, Object>();
                                licenseResponseBody = ServiceStack.Text.JsonSerializer.DeserializeFromString<Dictionary<string, Object>>(LicenseRequest.ResponseString);
                                if (licenseResponseBody.ContainsKey("Result"))
                                {
                                    // Result goes through Convert.ToInt32 because the deserialized
                                    // dictionary holds plain objects. When it is 1, an optional
                                    // VersionUpgradeMessage is kept and logged after the validity
                                    // message; otherwise the Description value is logged with the
                                    // error.
                                    if (Convert.ToInt32(licenseResponseBody["Result"]) == 1)
                                    {
                                        //Check for message regarding version upgrades
                                        if (licenseResponseBody.ContainsKey("VersionUpgradeMessage"))
                                        {
                                            versionUpgradeMessage = licenseResponseBody["VersionUpgradeMessage"].ToString();
                                        }
                                    }
                                    else
                                    {
                                        WriteToLog("***Error, the LicenseKey check failed. " + licenseResponseBody["Description"].ToString(), 1);
                                        ExitCode = -1;
                                    }
                                }
                                else
                                {
                                }
                            }
                        }
                        else
                        {
                        }

                        // Reached after the online check, so it runs only when the server did not
                        // reject the key. A userName beginning with 'T' also logs the number of
                        // days until expirationDateTime, computed by DateAndTime.DateDiff in day
                        // units.
                        if (ExitCode == 0)
                        {
                            if (userName.StartsWith("T"))
                            {
                                WriteToLog("The LicenseKey is valid. It will expire in " + DateAndTime.DateDiff(DateInterval.Day, DateTime.Now, expirationDateTime) + " days.", 1);
                            }
                            else
                            {
                                WriteToLog("The LicenseKey is valid.", 1);
                            }
                        }
                        if (versionUpgradeMessage != "")
                        {
                            //Write version upgrade message
                            WriteToLog(versionUpgradeMessage, 1);
                        }
                    }
                    else if (Result == 4402)
                    {
                        WriteToLog("***Error, the LicenseKey has expired. Purchase a license key from http://www.vendor.example.", 1);
                        ExitCode = -1;
                    }
                    else if (Result == 4403)
                    {
                        WriteToLog("***Error, the LicenseKey is not valid for this version of the application. You must purchase a new license key from http://www.vendor.example.", 1);
                        ExitCode = -1;
                    }
                    else
                    {
                        WriteToLog("***Error, the LicenseKey is not valid.", 1);
                        ExitCode = -1;
                    }
                }
            }

            // Called even when ExitCode is -1, so the exit reason, the log email and the process
            // exit code are handled in one place at the end of RunSync.
            RunSync();
        }

        /// <summary>
        /// Runs the sync as ordered stages that pass data through local dictionaries and static
        /// fields. Stages mostly test ExitCode != -1 rather than == 0, so only -1 halts the
        /// pipeline; an ExitCode of -2 is reported as a warning at the end and, in the verified
        /// bidirectional path, prevents saving the caches. The comparison helpers fill Uploads,
        /// Downloads, the rename lists and the delete lists, which the action helpers then execute
        /// in a fixed order near the end.
        /// </summary>
        internal static void RunSync()
        {
            // Verify we can save cursor position; else disable
            if (ShowTransferProgress)
            {
                // Probes whether the cursor can move by setting it to its current position.
                // Redirected output or a zero-width window is turned into an exception too, so
                // every failure lands in the catch and switches progress drawing off for the rest
                // of the run. The progress loops below write their lines and then move the cursor
                // back up to overwrite them.
                try
                {
                    // Try to save it
                    Console.SetCursorPosition(Console.CursorLeft, Console.CursorTop);
                    // Mono does not throw when the output is redirected; nor can a console with no width be drawn on
                    if (Console.IsOutputRedirected || Console.WindowWidth < 1)
                        throw new System.IO.IOException("The console cannot be drawn on.");
                }
                catch (Exception ex)
                {
                    WriteToLog("***Warning, the cursor position cannot be moved. ShowTransferProgress is now set to false.", 1);
                    ShowTransferProgress = false;
                }
            }

            //**************************************************************
            // Set up target path
            //**************************************************************
            UploadHeadersDictionary = new Dictionary<String, String>();
            // These are created before the ExitCode test so they exist, empty, even on a failed
            // run.
            RequestHeadersDictionary = new Dictionary<String, String>();
            UserContentTypes = new Dictionary<String, String>();
            ContentTypesDictionary = new Dictionary<String, String>();
            ExcludeLocalFoldersArrayList = new ArrayList();

            if (ExitCode == 0)
            {
                //Use a forward slash delimiter when the local path is in that style
                if (LocalFolderPath.Contains("/") && !LocalFolderPath.Contains(":"))
                {
                    // A path containing '/' and no ':' is treated as Unix style: '/home/user/sync'
                    // switches the delimiter to '/', turns long-path support off and replaces
                    // MyFileSystemCaller with one built for that setting, while 'C:/data' keeps
                    // the existing delimiter because it contains ':'.
                    LocalFolderDelimiter = "/";
                    AllowLongPaths = false;
                    MyFileSystemCaller = new FileSystemCaller(AllowLongPaths);
                }

                // Guarantees one trailing delimiter, so '/home/user/sync' becomes
                // '/home/user/sync/'. The root-folder test in the cache stage compares
                // GetPathRoot(LocalFolderPath) with LocalFolderPath and depends on this form.
                if (!LocalFolderPath.EndsWith(LocalFolderDelimiter))
                {
                    LocalFolderPath = LocalFolderPath + LocalFolderDelimiter;
                }

                //Convert parameter strings to dictionaries
                UploadHeadersDictionary = BuildDictionaryFromString(UploadHeaders);
                // Only reached after validation has passed. UploadHeadersDictionary is copied for
                // every placeholder folder PUT below.
                RequestHeadersDictionary = BuildDictionaryFromString(RequestHeaders);
                UserContentTypes = BuildDictionaryFromString(OverrideContentTypes);

                // Load a dictionary of the default file extenstion/content-type types to automatically set content type name
                SprightlySoftAWS.S3.Helper s3Helper = new SprightlySoftAWS.S3.Helper();
                // Library-supplied map from file extensions to content types; UserContentTypes,
                // built from OverrideContentTypes, is kept as a separate dictionary rather than
                // merged into it.
                ContentTypesDictionary = s3Helper.GetContentTypesDictionary();

                // ExcludeLocalFolders is a '|' separated list of folder paths. Entries that do not
                // exist are dropped without a message; each remaining one is normalised to its
                // full name, lower-cased, with exactly one trailing delimiter, so with '\' as
                // delimiter 'D:\Data\Temp' and 'd:\data\temp\' both become 'd:\data\temp\'.
                if (ExcludeLocalFolders != "")
                {
                    string[] ExcludeFolders = ExcludeLocalFolders.Split('|');
                    foreach (string ExcludeFolder in ExcludeFolders)
                    {
                        if (MyFileSystemCaller.DirectoryExists(ExcludeFolder) == true)
                        {
                            ExcludeLocalFoldersArrayList.Add(MyFileSystemCaller.DirectoryInfoFullName(ExcludeFolder).TrimEnd(LocalFolderDelimiter[0]).ToLower() + LocalFolderDelimiter);
                        }
                    }
                }
            }

            //Find the bucket's region by doing a GetBucketLocation request.
            //If RequestEndpoint is filled, the region is deduced from it
            SprightlySoftAWS.REST RequestLocation = new SprightlySoftAWS.REST();
            // One REST object builds every URL in this method, and the ref variables here are
            // shared by all the requests, each call overwriting what the previous one left, so
            // diagnostics have to be logged before the next request is made.
            Int32 errorNumber = 0;
            String RequestURL = "";
            String RequestMethod = "";
            Dictionary<String, String> RequestedHeaders = new Dictionary<String, String>();
            Int32 responseCode = 0;
            String responseDescription = "";
            String responseBody = "";
            Dictionary<string, string> responseHeaders = new Dictionary<String, String>();
            String errorDescription = "";
            String logData = "";

            if (ExitCode == 0)
            {
                // Automatic lookup: the location query goes to the global s3.amazonaws.com
                // endpoint with Region set to us-east-1. With SignatureVersion 2 the bucket is
                // passed as the bucket argument; with 4 it goes in the key argument with an empty
                // bucket argument.
                if (RequestEndpoint == "")
                {
                    // Lookup the REQUEST ENDPOINT value
                    WriteToLog("", 1);
                    WriteToLog("Looking up the RequestEndpoint.", 1);
                    Region = "us-east-1";

                    if (SignatureVersion == "2")
                    {
                        RequestURL = RequestLocation.BuildS3RequestURL(UseSSL, "s3.amazonaws.com", BucketName, "", "?location");
                    }
                    else
                    {
                        RequestURL = RequestLocation.BuildS3RequestURL(UseSSL, "s3.amazonaws.com", "", BucketName, "?location");
                    }

                    RequestMethod = "GET";
                    Boolean requestSuccess = MakeS3Request(AWSAccessKeyId, AWSSecretAccessKey, BucketName, RequestURL, RequestMethod, null, "", S3ErrorRetries, ref errorNumber, ref errorDescription, ref logData, ref RequestedHeaders, ref responseCode, ref responseDescription, ref responseHeaders, ref responseBody);
                    WriteToLog(logData, 3);

                    if (requestSuccess)
                    {
                        // XmlResolver is cleared so the parser resolves no external resources. The
                        // 'amz' prefix is registered because the LocationConstraint element is in
                        // the S3 document namespace, and an XPath without a prefix would not match
                        // it.
                        XmlDocument xmlResponseBody = new XmlDocument();
                        xmlResponseBody.XmlResolver = null;
                        xmlResponseBody.LoadXml(responseBody);
                        XmlNamespaceManager nsmgr = new XmlNamespaceManager(xmlResponseBody.NameTable);
                        nsmgr.AddNamespace("amz", "http://s3.amazonaws.com/doc/2006-03-01/");
                        XmlNode LocationConstraintElement = xmlResponseBody.SelectSingleNode("/amz:LocationConstraint", nsmgr);
                        // Maps the location value to an endpoint host. 'EU' is handled as another
                        // name for eu-west-1, and any region not listed falls through to the
                        // generic form, so 'ca-central-1' gives 's3-ca-central-1.amazonaws.com'.
                        if (LocationConstraintElement.InnerText == "")
                        {
                            // Buckets created in us-east-1 location have an empty location constraint
                            RequestEndpoint = "s3.amazonaws.com";
                        }
                        else if (LocationConstraintElement.InnerText == "us-west-1")
                        {
                            RequestEndpoint = "s3-us-west-1.amazonaws.com";
                        }
                        else if (LocationConstraintElement.InnerText == "us-west-2")
                        {
                            RequestEndpoint = "s3-us-west-2.amazonaws.com";
                        }
                        else if (LocationConstraintElement.InnerText == "EU" || LocationConstraintElement.InnerText == "eu-west-1")
                        {
                            RequestEndpoint = "s3-eu-west-1.amazonaws.com";
                        }
                        else if (LocationConstraintElement.InnerText == "eu-central-1")
                        {
                            RequestEndpoint = "s3-eu-central-1.amazonaws.com";
                        }
                        else if (LocationConstraintElement.InnerText == "ap-southeast-1")
                        {
                            RequestEndpoint = "s3-ap-southeast-1.amazonaws.com";
                        }
                        else if (LocationConstraintElement.InnerText == "ap-southeast-2")
                        {
                            RequestEndpoint = "s3-ap-southeast-2.amazonaws.com";
                        }
                        else if (LocationConstraintElement.InnerText == "ap-northeast-1")
                        {
                            RequestEndpoint = "s3-ap-northeast-1.amazonaws.com";
                        }
                        else if (LocationConstraintElement.InnerText == "sa-east-1")
                        {
                            RequestEndpoint = "s3-sa-east-1.amazonaws.com";
                        }
                        else
                        {
                            // Location Constraints using name
                            RequestEndpoint = "s3-" + LocationConstraintElement.InnerText + ".amazonaws.com";
                        }
                        // Region takes the same value with the two special cases normalised, empty
                        // to us-east-1 and 'EU' to eu-west-1, matching the endpoints chosen above.
                        Region = LocationConstraintElement.InnerText;
                        if (Region == "")
                        {
                            Region = "us-east-1";
                        }
                        else if (Region == "EU")
                        {
                            Region = "eu-west-1";
                        }

                        if (RequestEndpoint != "")
                        {
                            WriteToLog("RequestEndpoint=" + RequestEndpoint, 1);
                        }
                    }
                    else
                    {
                        // Diagnostics distinguish a 403 whose body mentions SignatureDoesNotMatch
                        // from one mentioning AccessDenied; in every failure case the full request
                        // and response from FormatErrorData are logged at level 1, ExitCode
                        // becomes -1 and the sync is cancelled.
                        if (responseCode == 403 && responseBody.Contains("SignatureDoesNotMatch") == true)
                        {
                            // Credentials are not valid
                            WriteToLog("***Error, looking up the RequestEndpoint failed. Amazon returned a SignatureDoesNotMatch error. Check that your credentials are correct.   AWSAccessKeyId=" + AWSAccessKeyId + "   AWSSecretAccessKey=" + new String('*', AWSSecretAccessKey.Length), 1);
                        }
                        else if (responseCode == 403 && responseBody.Contains("AccessDenied") == true)
                        {
                            // IAM user is not set up correctly
                            WriteToLog("***Error, looking up the RequestEndpoint failed. If you are using an IAM user make sure the user has GetBucketLocation permission on the bucket.", 1);
                        }
                        else
                        {
                            WriteToLog("***Error, looking up the RequestEndpoint failed.", 1);
                        }
                        String strDebugInfo = FormatErrorData(RequestURL, RequestMethod, RequestedHeaders, responseCode, responseDescription, responseHeaders, responseBody, errorNumber, errorDescription);
                        WriteToLog(strDebugInfo, 1);
                        ExitCode = -1;
                        WriteToLog("Canceling sync.", 1);
                    }
                }
                else
                {
                    // RequestEndpoint was specified, let's find the region.
                    if (Region == "" && RequestEndpoint.ToLower().Contains(".amazonaws.com") == true)
                    {
                        //Determine the region by looking at the RequestEndpoint.
                        if (RequestEndpoint.ToLower() == "s3.amazonaws.com" || RequestEndpoint == "")
                        {
                            Region = "us-east-1";
                        }
                        else
                        {
                            // With an explicit endpoint and no Region, the region is cut out of an
                            // amazonaws.com host: '.amazonaws.com' is removed, then 's3-' and
                            // 's3.'. 's3-eu-west-1.amazonaws.com' gives 'eu-west-1',
                            // 's3.eu-central-1.amazonaws.com' gives 'eu-central-1', and the global
                            // host maps to 'us-east-1'. Replace removes every occurrence, not only
                            // a leading one; other hosts leave Region empty.
                            Region = RequestEndpoint.ToLower().Replace(".amazonaws.com", "");
                            Region = Region.Replace("s3-", "");
                            Region = Region.Replace("s3.", "");
                        }
                    }
                    // Try to list the bucket to verify credentials are correct
                    RequestURL = RequestLocation.BuildS3RequestURL(UseSSL, RequestEndpoint, BucketName, "", "");
                    // No request has been made yet on this path, so a GET on the bucket root is
                    // sent to prove the endpoint and credentials work before listing starts.
                    RequestMethod = "GET";
                    Boolean requestSuccess = MakeS3Request(AWSAccessKeyId, AWSSecretAccessKey, BucketName, RequestURL, RequestMethod, null, "", S3ErrorRetries, ref errorNumber, ref errorDescription, ref logData, ref RequestedHeaders, ref responseCode, ref responseDescription, ref responseHeaders, ref responseBody);
                    WriteToLog(logData, 3);

                    if (!requestSuccess)
                    {
                        if (responseCode == 403 && responseBody.Contains("SignatureDoesNotMatch") == true)
                        {
                            WriteToLog("***Error, listing the bucket failed. Amazon returned a SignatureDoesNotMatch error. Check that your credentials are correct.   AWSAccessKeyId=" + AWSAccessKeyId + "   AWSSecretAccessKey=" + new String('*', AWSSecretAccessKey.Length), 1);
                        }
                        else
                        {
                            WriteToLog("***Error, listing the bucket failed.", 1);
                        }
                        String strDebugInfo = FormatErrorData(RequestURL, RequestMethod, RequestedHeaders, responseCode, responseDescription, responseHeaders, responseBody, errorNumber, errorDescription);
                        WriteToLog(strDebugInfo, 1);
                        ExitCode = -1;
                        WriteToLog("Canceling sync.", 1);
                    }
                }
            }

            //*************************************************************
            // Verify S3FolderKeyName exists on S3
            //*************************************************************

            if (ExitCode != -1)
            {
                // Checks each level of S3FolderKeyName with a HEAD request on the growing prefix:
                // 'a/b/' checks 'a/' then 'a/b/'. Empty pieces, such as the one after the trailing
                // delimiter, are skipped. A 404 during download only warns and stops the walk; in
                // other directions the missing placeholder is created with an empty PUT and the
                // walk continues; any other failure cancels the sync.
                if (S3FolderKeyName != "")
                {
                    string s3ConfirmPath = "";
                    string[] s3FolderPieces = S3FolderKeyName.Split(S3FolderDelimiter[0]);
                    foreach (string s3FolderPiece in s3FolderPieces)
                    {
                        if (s3FolderPiece != "")
                        {
                            s3ConfirmPath = s3ConfirmPath + s3FolderPiece + S3FolderDelimiter;

                            RequestURL = RequestLocation.BuildS3RequestURL(UseSSL, RequestEndpoint, BucketName, s3ConfirmPath, "");
                            RequestMethod = "HEAD";
                            // RequestedHeaders is both the header set sent and a ref output of the
                            // request, so it is reset before each HEAD to drop the previous
                            // request's headers.
                            RequestedHeaders = new Dictionary<string, string>();
                            Boolean requestSuccess = MakeS3Request(AWSAccessKeyId, AWSSecretAccessKey, BucketName, RequestURL, RequestMethod, RequestedHeaders, "", S3ErrorRetries, ref errorNumber, ref errorDescription, ref logData, ref RequestedHeaders, ref responseCode, ref responseDescription, ref responseHeaders, ref responseBody);
                            WriteToLog(logData, 3);

                            if (requestSuccess)
                            {
                                //OK
                            }
                            else
                            {
                                if (responseCode == 404)
                                {
                                    if (SyncDirection == "download")
                                    {
                                        WriteToLog("***Warning, S3FolderKeyName does not exist on S3. A placeholder key should exist for each folder on S3.  S3Folder=" + s3ConfirmPath, 1);
                                        break;
                                    }
                                    else
                                    {
                                        //Upload an empty placeholder key for the folder on S3
                                        WriteToLog("", 1);
                                        WriteToLog("Creating folder on S3.  KeyName=" + s3ConfirmPath, 1);

                                        // Each placeholder PUT gets its own copy of the upload
                                        // headers, so the shared UploadHeadersDictionary is not
                                        // the object handed to the request.
                                        Dictionary<string, string> httpHeaders = new Dictionary<String, String>(UploadHeadersDictionary);

                                        RequestURL = RequestLocation.BuildS3RequestURL(UseSSL, RequestEndpoint, BucketName, s3ConfirmPath, "");
                                        RequestMethod = "PUT";
                                        requestSuccess = MakeS3Request(AWSAccessKeyId, AWSSecretAccessKey, BucketName, RequestURL, RequestMethod, httpHeaders, "", S3ErrorRetries, ref errorNumber, ref errorDescription, ref logData, ref RequestedHeaders, ref responseCode, ref responseDescription, ref responseHeaders, ref responseBody);
                                        WriteToLog(logData, 3);

                                        if (requestSuccess)
                                        {
                                            //OK
                                        }
                                        else
                                        {
                                            WriteToLog("***Error, creating folder on S3 failed.", 1);
                                            String strDebugInfo = FormatErrorData(RequestURL, RequestMethod, RequestedHeaders, responseCode, responseDescription, responseHeaders, responseBody, errorNumber, errorDescription);
                                            WriteToLog(strDebugInfo, 1);

                                            WriteToLog("Canceling sync.", 1);
                                            ExitCode = -1;
                                            break;
                                        }
                                    }
                                }
                                else
                                {
                                    WriteToLog("***Error, checking if S3FolderKeyName exists failed.", 1);
                                    String strDebugInfo = FormatErrorData(RequestURL, RequestMethod, RequestedHeaders, responseCode, responseDescription, responseHeaders, responseBody, errorNumber, errorDescription);
                                    WriteToLog(strDebugInfo, 1);
                                    WriteToLog("Canceling sync.", 1);
                                    ExitCode = -1;
                                    break;
                                }
                            }
                        }
                    }
                }
            }


            //**************************************************************
            // Verify LocalFolderPath folder exists
            //**************************************************************

            if (ExitCode != -1)
            {
                // Downloads may target a folder that does not exist yet, since validation only
                // required its root. This runs whenever the earlier stages succeeded, LogOnlyMode
                // included.
                if (!MyFileSystemCaller.DirectoryExists(LocalFolderPath))
                {
                    // Create local directory path
                    WriteToLog("Creating the LocalFolderPath folder.  LocalFolderPath=" + LocalFolderPath, 1);
                    CreateDirectoryRecursive(LocalFolderPath);
                }
            }

            //**************************************************************
            // Read the list of keys from the remote
            // Also list any local files while listing the remote objects
            //**************************************************************
            SortedDictionary<String, Object> FullRemoteSortedDictionary = new SortedDictionary<String, Object>(StringComparer.Ordinal);
            // All lists are ordinal sorted dictionaries, so iteration and logging order is by
            // character code and case-sensitive: 'B.txt' sorts before 'a.txt'. Each Included and
            // Excluded pair splits the matching Full list by the filter rules; the remaining lists
            // are filled by the comparison stage and consumed by the action stage.
            SortedDictionary<String, Object> IncludedRemoteSortedDictionary = new SortedDictionary<String, Object>(StringComparer.Ordinal);
            SortedDictionary<String, Object> ExcludedRemoteSortedDictionary = new SortedDictionary<String, Object>(StringComparer.Ordinal);
            SortedDictionary<String, Object> FullLocalSortedDictionary = new SortedDictionary<String, Object>(StringComparer.Ordinal);
            SortedDictionary<String, Object> IncludedLocalSortedDictionary = new SortedDictionary<String, Object>(StringComparer.Ordinal);
            SortedDictionary<String, Object> ExcludedLocalSortedDictionary = new SortedDictionary<String, Object>(StringComparer.Ordinal);
            SortedDictionary<String, Object> Uploads = new SortedDictionary<String, Object>(StringComparer.Ordinal);
            SortedDictionary<String, Object> Downloads = new SortedDictionary<String, Object>(StringComparer.Ordinal);
            SortedDictionary<String, Object> LocalFilesToRename = new SortedDictionary<String, Object>(StringComparer.Ordinal);
            SortedDictionary<String, Object> RemoteFilesToRename = new SortedDictionary<String, Object>(StringComparer.Ordinal);
            SortedDictionary<String, Object> RenameLocal = new SortedDictionary<String, Object>(StringComparer.Ordinal);
            SortedDictionary<String, Object> RenameRemote = new SortedDictionary<String, Object>(StringComparer.Ordinal);
            SortedDictionary<String, Object> LocalItemsToDelete = new SortedDictionary<String, Object>(StringComparer.Ordinal);
            SortedDictionary<String, Object> RemoteItemsToDelete = new SortedDictionary<String, Object>(StringComparer.Ordinal);
            SortedDictionary<String, String> RenameFoldersCaps = new SortedDictionary<string, string>(StringComparer.Ordinal);
            SortedDictionary<String, String> RenameFoldersLocal = new SortedDictionary<string, string>(StringComparer.Ordinal);
            if (ExitCode != -1)
            {
                WriteToLog("", 1);
                WriteToLog("Enumerating S3 and local files.", 1);

                //Get S3 and local items in parallel using BackgroundWorker
                BackgroundWorker S3ListWorker = new BackgroundWorker();
                // Both sides are listed at once on BackgroundWorker threads. A console process has
                // no synchronization context, so RunWorkerCompleted runs on a thread-pool thread;
                // the count is therefore raised with Interlocked.Increment while the main thread
                // polls it every 500 ms until both report. An exception in either DoWork arrives
                // as e.Error and sets ExitCode to -1.
                BackgroundWorker LocalListWorker = new BackgroundWorker();
                int WorkersCompleted = 0;

                S3ListWorker.RunWorkerCompleted += (object sender, RunWorkerCompletedEventArgs e) =>
                {
                    if (e.Error != null)
                    {
                        WriteToLogForConsole("***Error, listing S3 items failed.", 1);
                        WriteToLogForConsole(e.Error.Message, 1);
                        WriteToLogForConsole("Canceling sync.", 1);
                        ExitCode = -1;
                    }
                    Interlocked.Increment(ref WorkersCompleted);
                };
                S3ListWorker.DoWork += (object sender, DoWorkEventArgs e) =>
                {
                    GetFullRemoteSortedDictionary(ref FullRemoteSortedDictionary);
                };
                LocalListWorker.RunWorkerCompleted += (object sender, RunWorkerCompletedEventArgs e) =>
                {
                    if (e.Error != null)
                    {
                        WriteToLogForConsole("***Error, listing local items failed.", 1);
                        WriteToLogForConsole(e.Error.Message, 1);
                        WriteToLogForConsole("Canceling sync.", 1);
                        ExitCode = -1;
                    }
                    Interlocked.Increment(ref WorkersCompleted);
                };
                LocalListWorker.DoWork += (object sender, DoWorkEventArgs e) =>
                {
                    // The local lister fills the full, included and excluded local dictionaries in
                    // one pass, so local filter rules are applied during listing, whereas S3 rules
                    // are applied afterwards.
                    GetFullLocalSortedDictionary(LocalFolderPath, LocalFolderPath, ref FullLocalSortedDictionary, ref IncludedLocalSortedDictionary, ref ExcludedLocalSortedDictionary);
                };
                S3ListWorker.RunWorkerAsync();
                LocalListWorker.RunWorkerAsync();
                while (WorkersCompleted < 2)
                {
                    // Update progress
                    if (ShowTransferProgress)
                    {
                        // ProgressLineCount records how many lines were written, and the cursor
                        // moves up that many rows so the next pass overwrites them. The counts are
                        // read while the workers are still adding items, so they only indicate
                        // progress.
                        ProgressLineCount = 2;
                        Console.WriteLine("S3 item count = " + FullRemoteSortedDictionary.Count.ToString("N0") + "   In progress = " + S3ListWorker.IsBusy.ToString());
                        Console.WriteLine("Local item count = " + FullLocalSortedDictionary.Count.ToString("N0") + "   In progress = " + LocalListWorker.IsBusy.ToString());
                        // Save position
                        Console.SetCursorPosition(0, Console.CursorTop - ProgressLineCount);
                    }

                    Thread.Sleep(500);
                }
            }

            //******************************************************************************************************
            //Apply include/exclude rules
            //Build a new dictionary from the included items
            //******************************************************************************************************
            if (ExitCode != -1)
            {
                if (ExitCode != -1)
                {
                    // Only downloads add folder entries that S3 lacks. Existing folder keys are
                    // gathered first, then every parent prefix of every file key is checked. With
                    // S3FolderKeyName 'base/' and only 'base/' and 'base/a/b/f.txt' present, the
                    // file key trims to 'a/b/f.txt', its pieces are 'a', 'b', 'f.txt', and
                    // 'base/a/' and 'base/a/b/' are added with an empty ETag, size 0 and a
                    // LastModified built from DateTime.MinValue.
                    if (SyncDirection == "download")
                    {
                        //If there are folders on S3 that have files in them but no folder keys, then
                        //we need to add those folders so they are created locally

                        HashSet<string> remoteKeys = new HashSet<string>();
                        Dictionary<string, Object> extraKeys = new Dictionary<string, Object>();
                        
                        //1.  Build a list of folder keys that are on S3
                        foreach (KeyValuePair<String, Object> s3Item in FullRemoteSortedDictionary)
                        {
                            if (s3Item.Key.EndsWith(S3FolderDelimiter))
                            {
                                remoteKeys.Add(s3Item.Key);
                            }
                        }

                        //2.  Scan keys to find ones that are missing any folders that are part of the key
                        foreach (KeyValuePair<String, Object> s3Item in FullRemoteSortedDictionary)
                        {
                            string CheckKey = s3Item.Key;
                            if (CheckKey.EndsWith(S3FolderDelimiter))
                            {
                                //Skip folder keys
                            }
                            else
                            {
                                //Strip out S3 folder name
                                if (S3FolderKeyName != "")
                                {
                                    // Every key is expected to begin with S3FolderKeyName, which
                                    // is cut off by length so that only the relative part is split
                                    // into pieces.
                                    CheckKey = CheckKey.Substring(S3FolderKeyName.Length);
                                }

                                string[] pieces = CheckKey.Split(S3FolderDelimiter[0]);

                                for (int i = 0; i < pieces.Length - 1; i++)
                                {
                                    //Build key
                                    string PartialFolder = S3FolderKeyName;
                                    for (int n = 0; n <= i; n++)
                                    {
                                        PartialFolder = PartialFolder + pieces[n] + S3FolderDelimiter;
                                    }

                                    //Check key
                                    if (remoteKeys.Contains(PartialFolder) == false)
                                    {
                                        //Add missing key
                                        Dictionary<string, Object> newKey = new Dictionary<string, Object>();
                                        newKey["LastModified"] = FormatDateISO8601(DateTime.MinValue.ToUniversalTime());
                                        newKey["ETag"] = "";
                                        newKey["Size"] = 0;
                                        newKey["StorageClass"] = "";

                                        // The new prefix goes into remoteKeys at once so other
                                        // files in the same folder do not add it a second time;
                                        // extraKeys holds the additions because
                                        // FullRemoteSortedDictionary is being enumerated and
                                        // cannot be changed until the loop ends.
                                        remoteKeys.Add(PartialFolder);
                                        extraKeys.Add(PartialFolder, newKey);

                                        WriteToLog("***Warning, S3 key for folder does not exist. A placeholder key should exist for each folder on S3.  KeyName=" + PartialFolder, 1);
                                    }
                                }
                            }
                        }

                        //3.  Add extra folder items to full list of S3 items
                        foreach (KeyValuePair<string, Object> extraKey in extraKeys)
                        {
                            // Merged before any filtering, so the include and exclude rules apply
                            // to the added folders exactly as to real keys.
                            FullRemoteSortedDictionary.Add(extraKey.Key, extraKey.Value);
                        }
                    }
                }
                if (ExitCode != -1)
                {
                    // With no S3 rules the included dictionary becomes the same object as the full
                    // one, not a copy, so anything later added to or removed from
                    // IncludedRemoteSortedDictionary also changes FullRemoteSortedDictionary.
                    if (IncludeOnlyS3FilesRegularExpression == "" && IncludeOnlyS3FoldersRegularExpression == "" && ExcludeS3FilesRegularExpression == "" && ExcludeS3FoldersRegularExpression == "")
                    {
                        //Use the full dictionary as the included dictionary when there are no rules
                        IncludedRemoteSortedDictionary = FullRemoteSortedDictionary;
                    }
                    else
                    {
                        ApplyRemoteExcludeRules(ref FullRemoteSortedDictionary, ref IncludedRemoteSortedDictionary, ref ExcludedRemoteSortedDictionary);
                    }
                }
            }

            //******************************************************************************************************
            // Apply exisiting cache
            //******************************************************************************************************
            bool CacheWillBeUsed = false;
            Dictionary<string, Object> remoteCacheProperties = new Dictionary<String, Object>();
            Dictionary<string, Object> localCacheProperties = new Dictionary<String, Object>();
            SortedDictionary<string, Object> remoteCacheItems = new SortedDictionary<String, Object>(StringComparer.Ordinal);
            SortedDictionary<string, Object> localCacheItems = new SortedDictionary<String, Object>(StringComparer.Ordinal);
            // Bidirectional runs start out assuming the cache pair will be used and drop to a
            // first-time sync on any failed check. The remote cache must exist, load and match
            // BucketName, S3FolderKeyName and the lower-cased CompareFilesBy; only then is the
            // local cache examined.
            if (ExitCode != -1 && SyncDirection == "bidirectional")
            {
                CacheWillBeUsed = true;
                bool cacheLoadSuccess;
                String fullRemoteCacheFilePath = CacheGetFullRemoteFilePath();
                String fullLocalCacheFilePath = CacheGetFullLocalFilePath();

                //Confirm the remote cache file exists
                if (MyFileSystemCaller.FileExists(fullRemoteCacheFilePath))
                {
                    WriteToLog("", 1);
                    WriteToLog("A S3 cache file exists. FilePath=" + fullRemoteCacheFilePath, 1);
                    cacheLoadSuccess = CacheLoadRemote(ref remoteCacheProperties, ref remoteCacheItems);
                    //Compare cache file to current execution and verify that comparison properties are the same
                    if (cacheLoadSuccess)
                    {
                        if (BucketName != remoteCacheProperties["BucketName"].ToString())
                        {
                            WriteToLog("The S3 cache does apply to this run. This sync run as a first time sync. Cache BucketName=" + remoteCacheProperties["BucketName"].ToString(), 1);
                            CacheWillBeUsed = false;
                        }
                        else if (S3FolderKeyName != remoteCacheProperties["S3FolderKeyName"].ToString())
                        {
                            WriteToLog("The S3 cache does apply to this run. This sync run as a first time sync. Cache S3FolderKeyName=" + remoteCacheProperties["S3FolderKeyName"].ToString(), 1);
                            CacheWillBeUsed = false;
                        }
                        else if (CompareFilesBy.ToLower() != remoteCacheProperties["CompareFilesBy"].ToString())
                        {
                            WriteToLog("The S3 cache does apply to this run. This sync run as a first time sync. Cache CompareFilesBy=" + remoteCacheProperties["CompareFilesBy"].ToString(), 1);
                            CacheWillBeUsed = false;
                        }
                    }
                    else
                    {
                        CacheWillBeUsed = false;
                    }
                }
                else
                {
                    WriteToLog("The S3 cache does not exist. This sync run as a first time sync.", 1);
                    CacheWillBeUsed = false;
                }

                //Confirm the local cache file exists
                if (CacheWillBeUsed && SyncDirection == "bidirectional" && MyFileSystemCaller.FileExists(fullLocalCacheFilePath))
                {
                    // The local cache must exist, load, match the folder, CompareFilesBy,
                    // IncludeLocalSubFolders and the lower-cased local folder filters, and carry
                    // the same ProgramExecuteDateTime as the remote cache, which shows both files
                    // were written by the same run.
                    WriteToLog("A local cache file exists. FilePath=" + fullLocalCacheFilePath, 1);
                    cacheLoadSuccess = CacheLoadLocal(ref localCacheProperties, ref localCacheItems);
                    //Compare cache file to current execution and verify that comparison properties are the same
                    if (cacheLoadSuccess)
                    {
                        //Special case for when LocalFolderPath is a root directory
                        if (MyFileSystemCaller.GetPathRoot(LocalFolderPath) == LocalFolderPath)
                        {
                            // The folder is compared as GetDirectoryName of the trailing-delimiter
                            // path, lower-cased, so 'D:\Sync\' yields 'd:\sync'. A root such as
                            // 'D:\' has no directory name, so a root sync is recognised through
                            // GetPathRoot and expects an empty cached value. This test sits
                            // outside the else-if chain below, so it and one later mismatch can
                            // both be logged.
                            if (localCacheProperties["LocalFolderPath"].ToString() != "")
                            {
                                WriteToLog("The local cache does apply to this run. This sync run as a first time sync. Current LocalFolderPath=" + MyFileSystemCaller.GetDirectoryName(LocalFolderPath).ToLower() + ", cache LocalFolderPath=" + localCacheProperties["LocalFolderPath"].ToString(), 1);
                                CacheWillBeUsed = false;
                            }
                        }
                        else
                        {
                            if (MyFileSystemCaller.GetDirectoryName(LocalFolderPath).ToLower() != localCacheProperties["LocalFolderPath"].ToString())
                            {
                                WriteToLog("The local cache does apply to this run. This sync run as a first time sync. Current LocalFolderPath=" + MyFileSystemCaller.GetDirectoryName(LocalFolderPath).ToLower() + ", cache LocalFolderPath=" + localCacheProperties["LocalFolderPath"].ToString(), 1);
                                CacheWillBeUsed = false;
                            }
                        }
                        if (CompareFilesBy.ToLower() != localCacheProperties["CompareFilesBy"].ToString())
                        {
                            WriteToLog("The local cache does apply to this run. This sync run as a first time sync. Current CompareFilesBy=" + CompareFilesBy.ToLower() + ", cache CompareFilesBy=" + localCacheProperties["CompareFilesBy"].ToString(), 1);
                            CacheWillBeUsed = false;
                        }
                        else if (IncludeLocalSubFolders.ToString() != localCacheProperties["IncludeLocalSubFolders"].ToString())
                        {
                            WriteToLog("The local cache does apply to this run. This sync run as a first time sync. Current IncludeLocalSubFolders=" + IncludeLocalSubFolders.ToString() + ", cache IncludeLocalSubFolders=" + localCacheProperties["IncludeLocalSubFolders"].ToString(), 1);
                            CacheWillBeUsed = false;
                        }
                        else if (IncludeOnlyLocalFoldersRegularExpression.ToLower() != localCacheProperties["IncludeOnlyLocalFoldersRegularExpression"].ToString())
                        {
                            WriteToLog("The local cache does apply to this run. This sync run as a first time sync. Current IncludeOnlyLocalFoldersRegularExpression=" + IncludeOnlyLocalFoldersRegularExpression.ToLower() + ", cache IncludeOnlyLocalFoldersRegularExpression=" + localCacheProperties["IncludeOnlyLocalFoldersRegularExpression"].ToString(), 1);
                            CacheWillBeUsed = false;
                        }
                        else if (ExcludeLocalFolders.ToLower() != localCacheProperties["ExcludeLocalFolders"].ToString())
                        {
                            WriteToLog("The local cache does apply to this run. This sync run as a first time sync. Current ExcludeLocalFolders=" + ExcludeLocalFolders.ToLower() + ", cache ExcludeLocalFolders=" + localCacheProperties["ExcludeLocalFolders"].ToString(), 1);
                            CacheWillBeUsed = false;
                        }
                        else if (ExcludeLocalFoldersRegularExpression.ToLower() != localCacheProperties["ExcludeLocalFoldersRegularExpression"].ToString())
                        {
                            WriteToLog("The local cache does apply to this run. This sync run as a first time sync. Current ExcludeLocalFoldersRegularExpression=" + ExcludeLocalFoldersRegularExpression.ToLower() + ", cache ExcludeLocalFoldersRegularExpression=" + localCacheProperties["ExcludeLocalFoldersRegularExpression"].ToString(), 1);
                            CacheWillBeUsed = false;
                        }
                        //Compare the ProgramExecuteDateTime from both caches to confirm they are each part of the same pair
                        else if (remoteCacheProperties["ProgramExecuteDateTime"].ToString() != localCacheProperties["ProgramExecuteDateTime"].ToString())
                        {
                            WriteToLog("The local cache and the remote cache are not a pair. Each file was saved at different times. This sync run as a first time sync.", 1);
                            CacheWillBeUsed = false;
                        }
                    }
                    else
                    {
                        CacheWillBeUsed = false;
                    }
                }
                else
                {
                    WriteToLog("The local cache does not exist. This sync run as a first time sync.", 1);
                    CacheWillBeUsed = false;
                }

                //If the cache files are valid, use them
                if (CacheWillBeUsed == true)
                {
                    // The loaded cache files are deleted before anything else happens, except in
                    // LogOnlyMode, so if this run stops before writing new ones the next run finds
                    // no pair and does a first-time sync instead of using outdated state.
                    WriteToLog("The cache files are valid and will be used.", 1);
                    //Remove the cache files now that they are loaded
                    if (!LogOnlyMode)
                    {
                        MyFileSystemCaller.FileDelete(fullRemoteCacheFilePath);
                        MyFileSystemCaller.FileDelete(fullLocalCacheFilePath);
                    }

                    // FixCacheValues runs first on both the cache items and the included lists,
                    // then cached remote properties are copied into the included remote entries.
                    // Local properties come from the cache only when not comparing by ETag; in
                    // ETag mode every included local file is hashed in the next stage anyway.
                    FixCacheValues(ref remoteCacheItems, ref IncludedRemoteSortedDictionary, ref localCacheItems, ref IncludedLocalSortedDictionary);
                    PopulateRemotePropertiesFromCache(ref remoteCacheItems, ref IncludedRemoteSortedDictionary);
                    if (CompareFilesBy != "etag" && SyncDirection == "bidirectional")
                    { 
                        PopulateLocalPropertiesFromCache(ref localCacheItems, ref IncludedLocalSortedDictionary);
                    }
                }
            }
            else if (ExitCode != -1 && SyncDirection != "bidirectional" && CacheRemoteTimestamps)
            {
                // One-way runs with CacheRemoteTimestamps use only the remote cache, with the same
                // three checks as the bidirectional branch. Unlike that branch, the file is
                // deleted here even in LogOnlyMode, and localCacheItems is still empty when passed
                // to FixCacheValues.
                String fullRemoteCacheFilePath = CacheGetFullRemoteFilePath();
                Boolean CacheFileGood = true;

                //Confirm the cache file exists
                if (MyFileSystemCaller.FileExists(fullRemoteCacheFilePath))
                {
                    WriteToLog("", 1);
                    WriteToLog("A remote cache file exists. FilePath=" + fullRemoteCacheFilePath, 1);
                    Boolean cacheLoadSuccess = CacheLoadRemote(ref remoteCacheProperties, ref remoteCacheItems);
                    //Compare cache file to current execution and verify that it applies
                    if (cacheLoadSuccess)
                    {
                        if (BucketName != remoteCacheProperties["BucketName"].ToString())
                        {
                            WriteToLog("The remote cache file does not apply to this run. Cache BucketName=" + remoteCacheProperties["BucketName"].ToString(), 1);
                            CacheFileGood = false;
                        }
                        else if (S3FolderKeyName != remoteCacheProperties["S3FolderKeyName"].ToString())
                        {
                            WriteToLog("The remote cache file does not apply to this run. Cache S3FolderKeyName=" + remoteCacheProperties["S3FolderKeyName"].ToString(), 1);
                            CacheFileGood = false;
                        }
                        else if (CompareFilesBy.ToLower() != remoteCacheProperties["CompareFilesBy"].ToString())
                        {
                            WriteToLog("The remote cache file does not apply to this run. Cache CompareFilesBy=" + remoteCacheProperties["CompareFilesBy"].ToString(), 1);
                            CacheFileGood = false;
                        }
                    }
                    else
                    {
                        CacheFileGood = false;
                    }
                }
                else
                {
                    WriteToLog("The remote cache file does not exist.  FilePath=" + fullRemoteCacheFilePath, 1);
                    CacheFileGood = false;
                }

                //If the cache file is valid, use it
                if (CacheFileGood)
                {
                    WriteToLog("The cache file is valid and will be used.", 1);
                    //Remove the cache file now that it is loaded
                    MyFileSystemCaller.FileDelete(fullRemoteCacheFilePath);

                    FixCacheValues(ref remoteCacheItems, ref IncludedRemoteSortedDictionary, ref localCacheItems, ref IncludedLocalSortedDictionary);
                    PopulateRemotePropertiesFromCache(ref remoteCacheItems, ref IncludedRemoteSortedDictionary);
                }

            }

            //******************************************************************************************************
            // Get ETags and LastModified timestamps
            //******************************************************************************************************

            if (ExitCode != -1)
            {
                int ItemsToProcess = 0;
                WriteToLog("", 1);

                // In ETag mode, an S3 ETag containing '-' comes from a multipart upload and does
                // not match a plain hash of the local file. Such items that do not yet carry a
                // MultipartETag are counted, and their ETags are read from metadata when
                // GetETagFromMetadataForMultipart is on.
                if (CompareFilesBy == "etag")
                {
                    if (GetETagFromMetadataForMultipart == true)
                    {
                        //Count the remote items that must be processed
                        foreach (KeyValuePair<string, Object> RemoteItem in IncludedRemoteSortedDictionary)
                        {
                            Dictionary<string, Object> S3dic = (Dictionary<string, Object>)RemoteItem.Value;
                            if (S3dic["ETag"].ToString().Contains("-") && S3dic.ContainsKey("MultipartETag") == false)
                            {
                                ItemsToProcess++;
                            }
                        }

                        //Get ETag from metadata on multipart uploaded files
                        if (ItemsToProcess > 0)
                        {
                            WriteToLog("Getting ETag from metadata for multipart uploaded S3 files. Items to process: " + ItemsToProcess.ToString("N0"), 1);
                            // Receives both the included and the full remote dictionaries and runs
                            // on the main thread, without a progress line.
                            PopulateRemoteETagProperty(ref IncludedRemoteSortedDictionary, ref FullRemoteSortedDictionary);
                        }
                    }

                    WriteToLog("Calculating ETag for local files. Items to process: " + IncludedLocalSortedDictionary.Count.ToString("N0"), 1);

                    //Get the ETag for local files using a thread
                    BackgroundWorker LocalETagWorker = new BackgroundWorker();
                    // Local hashing runs on a worker so the main thread can redraw ETagsCalculated
                    // against the total every 500 ms, using the same completion-count pattern as
                    // the listing stage with a single worker.
                    int WorkersCompleted = 0;
                    LocalETagWorker.RunWorkerCompleted += (object sender, RunWorkerCompletedEventArgs e) =>
                    {
                        if (e.Error != null)
                        {
                            WriteToLogForConsole("***Error, listing S3 items failed.", 1);
                            WriteToLogForConsole(e.Error.Message, 1);
                            WriteToLogForConsole("Canceling sync.", 1);
                            ExitCode = -1;
                        }
                        Interlocked.Increment(ref WorkersCompleted);
                    };
                    LocalETagWorker.DoWork += (object sender, DoWorkEventArgs e) =>
                    {
                        //Populate the IncludedLocalSortedDictionary dictionary with ETag property for local files
                        PopulateLocalETagProperty(ref IncludedLocalSortedDictionary);
                    };
                    LocalETagWorker.RunWorkerAsync();

                    while (WorkersCompleted < 1)
                    {
                        // Update progress
                        if (ShowTransferProgress && OutputLevel == 1)
                        {
                            ProgressLineCount = 1;
                            Console.WriteLine("ETags calculated = " + ETagsCalculated.ToString("N0") + " / " + IncludedLocalSortedDictionary.Count.ToString("N0"));
                            // Save position
                            Console.SetCursorPosition(0, Console.CursorTop - ProgressLineCount);
                        }

                        Thread.Sleep(500);
                    }
                }
                else
                {
                    // In timestamp or size mode, a bidirectional first-time sync still hashes
                    // every included local file, synchronously and without a progress line, so the
                    // first-time comparison has local ETags available too.
                    if (CacheWillBeUsed == false && SyncDirection == "bidirectional")
                    {
                        WriteToLog("Calculating ETag for local files during first time sync. Items to process: " + IncludedLocalSortedDictionary.Count.ToString("N0"), 1);
                        PopulateLocalETagProperty(ref IncludedLocalSortedDictionary);
                    }
                }

                // Get LastModified timestamp for exsiting files on S3
                if (CompareFilesBy == "timestamp" || (CacheWillBeUsed == false && SyncDirection == "bidirectional"))
                {
                    //Count the remote items that must be processed
                    ItemsToProcess = 0;
                    // S3 LocalDateModified values are fetched when comparing by timestamp, and on
                    // a bidirectional first-time sync whatever the mode. Folder keys and items
                    // that already have a LocalDateModified are left out of this count, which is
                    // shown as the progress total.
                    foreach (KeyValuePair<string, Object> RemoteItem in IncludedRemoteSortedDictionary)
                    {
                        Dictionary<string, Object> S3dic = (Dictionary<string, Object>)RemoteItem.Value;
                        if (!RemoteItem.Key.EndsWith(S3FolderDelimiter) && S3dic.ContainsKey("LocalDateModified") == false)
                        {
                            ItemsToProcess++;
                        }
                    }
                    if (ItemsToProcess > 0)
                    {
                        if (CompareFilesBy == "timestamp")
                        {
                            WriteToLog("Getting LocalDateModified timestamp for S3 files. Items to process: " + ItemsToProcess.ToString("N0"), 1);
                        }
                        else
                        {
                            WriteToLog("Getting LocalDateModified timestamp for S3 files during first time sync. Items to process: " + ItemsToProcess.ToString("N0"), 1);
                        }
                        // Same single-worker pattern, with TimestampsRetrieved drawn against the
                        // count computed above.
                        BackgroundWorker S3TimestampWorker = new BackgroundWorker();
                        int WorkersCompleted = 0;
                        S3TimestampWorker.RunWorkerCompleted += (object sender, RunWorkerCompletedEventArgs e) =>
                       {
                           if (e.Error != null)
                           {
                               WriteToLogForConsole("***Error, listing S3 items failed.", 1);
                               WriteToLogForConsole(e.Error.Message, 1);
                               WriteToLogForConsole("Canceling sync.", 1);
                               ExitCode = -1;
                           }
                           Interlocked.Increment(ref WorkersCompleted);
                       };
                        S3TimestampWorker.DoWork += (object sender, DoWorkEventArgs e) =>
                       {
                           PopulateRemoteTimestampProperty(ref IncludedRemoteSortedDictionary);
                       };
                        S3TimestampWorker.RunWorkerAsync();
                        while (WorkersCompleted < 1)
                        {
                            // Update progress
                            if (ShowTransferProgress && OutputLevel == 1)
                            {
                                ProgressLineCount = 1;
                                Console.WriteLine("Timestamps retrieved = " + TimestampsRetrieved.ToString("N0") + " / " + ItemsToProcess.ToString("N0"));
                                // Save position
                                Console.SetCursorPosition(0, Console.CursorTop - ProgressLineCount);
                            }

                            Thread.Sleep(500);
                        }
                    }
                }
            }

            //******************************************************************************************************
            // LIST final S3 and local files to be used in SYNC
            //******************************************************************************************************
            string msg;
            // Writes every included and excluded item at level 2 and the totals at level 1. A
            // positive LocalDateModified or Modified is shown through DateTime.FromFileTime, read
            // as a Windows file time and converted to local time; for S3 items a non-positive
            // value is printed as stored, for local items it is left out.
            if (ExitCode != -1)
            {
                WriteToLog("", 1);
                msg = "Listing files in S3 list.";
                WriteToLog(msg, 2);
                int s3FolderCount = 0;
                int s3FileCount = 0;
                int s3FolderCountExcluded = 0;
                int s3FileCountExcluded = 0;
                //Files included
                foreach (KeyValuePair<string, Object> s3Item in IncludedRemoteSortedDictionary)
                {
                    string s3Key = s3Item.Key;
                    Dictionary<string, Object> dic = (Dictionary<string, Object>)s3Item.Value;
                    if (s3Key.EndsWith(S3FolderDelimiter))
                    {
                        msg = "   S3 item included.   KeyName=" + s3Key;
                        WriteToLog(msg, 2);
                        s3FolderCount++;
                    }
                    else
                    {
                        msg = "   S3 item included.   KeyName=" + s3Key + "   Size=" + dic["Size"].ToString() + "   ETag=" + dic["ETag"] + "   LastModified=" + dic["LastModified"] + "   StorageClass=" + dic["StorageClass"];
                        if (dic.ContainsKey("MultipartETag"))
                        {
                            msg = msg + "   MultipartETag=" + dic["MultipartETag"];
                        }
                        if (dic.ContainsKey("LocalDateModified"))
                        {
                            if (Convert.ToInt64(dic["LocalDateModified"]) > 0)
                            {
                                msg = msg + "   LocalDateModified=" + DateTime.FromFileTime(Convert.ToInt64(dic["LocalDateModified"]));
                            }
                            else
                            {
                                msg = msg + "   LocalDateModified=" + dic["LocalDateModified"].ToString();
                            }
                        }
                        WriteToLog(msg, 2);
                        s3FileCount++;
                    }
                }
                //Files excluded
                foreach (KeyValuePair<string, Object> s3Item in ExcludedRemoteSortedDictionary)
                {
                    string s3Key = s3Item.Key;
                    Dictionary<string, Object> dic = (Dictionary<string, Object>)s3Item.Value;
                    if (s3Key.EndsWith(S3FolderDelimiter))
                    {
                        msg = "   S3 item excluded.   KeyName=" + s3Key + "   ExcludedBy=" + dic["ExcludedBy"];
                        WriteToLog(msg, 2);
                        s3FolderCountExcluded++;
                    }
                    else
                    {
                        msg = "   S3 item excluded.   KeyName=" + s3Key + "   Size=" + dic["Size"].ToString() + "   ETag=" + dic["ETag"] + "   LastModified=" + dic["LastModified"] + "   StorageClass=" + dic["StorageClass"] + "   ExcludedBy=" + dic["ExcludedBy"];
                        if (dic.ContainsKey("MultipartETag"))
                        {
                            msg = msg + "   MultipartETag=" + dic["MultipartETag"];
                        }
                        if (dic.ContainsKey("LocalDateModified"))
                        {
                            if (Convert.ToInt64(dic["LocalDateModified"]) > 0)
                            {
                                msg = msg + "   LocalDateModified=" + DateTime.FromFileTime(Convert.ToInt64(dic["LocalDateModified"]));
                            }
                            else
                            {
                                msg = msg + "   LocalDateModified=" + dic["LocalDateModified"].ToString();
                            }
                        }
                        WriteToLog(msg, 2);
                        s3FileCountExcluded++;
                    }
                }
                WriteToLog("Number of files in S3 list: " + s3FileCount.ToString("N0"), 1);
                WriteToLog("Number of folders in S3 list: " + s3FolderCount.ToString("N0"), 1);
                // Excluded counts are logged only when that side excluded at least one item.
                if (s3FileCountExcluded > 0 | s3FolderCountExcluded > 0)
                {
                    WriteToLog("Number of files excluded from S3 list: " + s3FileCountExcluded.ToString("N0"), 1);
                    WriteToLog("Number of folders excluded from S3 list: " + s3FolderCountExcluded.ToString("N0"), 1);
                }

                //Files included
                WriteToLog("", 2);
                msg = "Listing files in local list.";
                WriteToLog(msg, 2);
                int localFolderCount = 0;
                int localFileCount = 0;
                int localFolderCountExcluded = 0;
                int localFileCountExcluded = 0;
                foreach (KeyValuePair<string, Object> localItem in IncludedLocalSortedDictionary)
                {
                    string localKey = localItem.Key;
                    Dictionary<string, Object> dic = (Dictionary<string, Object>)localItem.Value;
                    if (localKey.EndsWith(LocalFolderDelimiter))
                    {
                        msg = "   Local item included.   Name=" + localKey;
                        WriteToLog(msg, 2);
                        localFolderCount++;
                    }
                    else
                    {
                        msg = "   Local item included.   Name=" + localKey + "   Size=" + dic["Size"].ToString();
                        if (dic.ContainsKey("Modified") && Convert.ToInt64(dic["Modified"]) > 0)
                        {
                            msg = msg + "   Modified=" + DateTime.FromFileTime(Convert.ToInt64(dic["Modified"]));
                        }
                        if (dic.ContainsKey("ETag") && ((string)dic["ETag"]) != "")
                        {
                            msg = msg + "   ETag=" + dic["ETag"];
                        }
                        WriteToLog(msg, 2);
                        localFileCount++;
                    }
                }
                //Files excluded
                foreach (KeyValuePair<string, Object> localItem in ExcludedLocalSortedDictionary)
                {
                    string localKey = localItem.Key;
                    Dictionary<string, Object> dic = (Dictionary<string, Object>)localItem.Value;
                    if (localKey.EndsWith(LocalFolderDelimiter))
                    {
                        msg = "   Local item excluded.   Name=" + localKey + "   ExcludedBy=" + dic["ExcludedBy"];
                        WriteToLog(msg, 2);
                        localFolderCountExcluded++;
                    }
                    else
                    {
                        msg = "   Local item excluded.   Name=" + localKey + "   Size=" + dic["Size"].ToString();
                        if (dic.ContainsKey("Modified") && Convert.ToInt64(dic["Modified"]) > 0)
                        {
                            msg = msg + "   Modified=" + DateTime.FromFileTime(Convert.ToInt64(dic["Modified"]));
                        }
                        msg = msg + "   ExcludedBy=" + dic["ExcludedBy"];
                        WriteToLog(msg, 2);
                        localFileCountExcluded++;
                    }
                }
                WriteToLog("Number of files in local list: " + localFileCount.ToString("N0"), 1);
                WriteToLog("Number of folders in local list: " + localFolderCount.ToString("N0"), 1);
                if (localFileCountExcluded > 0 | localFolderCountExcluded > 0)
                {
                    WriteToLog("Number of files excluded from local list: " + localFileCountExcluded.ToString("N0"), 1);
                    WriteToLog("Number of folders excluded from local list: " + localFolderCountExcluded.ToString("N0"), 1);
                }
            }

            //******************************************************************************************************
            // Check for duplicate keys on S3 that have a different case only (they can't be created on Windows)
            //******************************************************************************************************
            if (ExitCode != -1 && SyncDirection != "upload")
            {
                // Skipped for uploads, which create nothing locally. Included keys that differ
                // only in letter case, such as 'Docs/A.txt' and 'Docs/a.txt', cannot both exist on
                // a case-insensitive local file system, so every such pair is logged and then the
                // sync is cancelled.
                Dictionary<String, String> remoteDuplicates = new Dictionary<String, String>();
                Boolean bDup = false;
                foreach (KeyValuePair<string, Object> pair in IncludedRemoteSortedDictionary)
                {
                    if (remoteDuplicates.ContainsKey(pair.Key.ToLower()) == true)
                    {
                        WriteToLog("A duplicate key exists on S3.  KeyName1=" + pair.Key + "   KeyName2=" + remoteDuplicates[pair.Key.ToLower()], 1);
                        bDup = true;
                    }
                    else
                    {
                        remoteDuplicates.Add(pair.Key.ToLower(), pair.Key);
                    }
                }
                if (bDup == true)
                {
                    WriteToLog("***Error, duplicate keys with a different case exist on S3. These keys cannot be created locally. You will need to delete the problem keys on S3 before you can continue.", 1);
                    WriteToLog("Canceling sync.", 1);
                    ExitCode = -1;
                }

                Dictionary<String, String> RemoteFolderNames = new Dictionary<String, String>();
                remoteDuplicates = new Dictionary<String, String>();
                bDup = false;

                //************************************************************
                // Identify parent folders that don't have a key specifically
                //************************************************************
                foreach (KeyValuePair<string, Object> pair in IncludedRemoteSortedDictionary)
                {
                    // Second pass, over folders: file keys contribute their parent path without
                    // the trailing delimiter, and folder keys contribute themselves.
                    // 'Photos/1.jpg' and 'photos/2.jpg' give parents 'Photos' and 'photos', which
                    // lower-case to the same name and cancel the sync.
                    string fullPath = pair.Key;
                    if (!fullPath.EndsWith(S3FolderDelimiter))
                    {
                        //File Key
                        //Strip file name off so we are just looking for folders
                        if (fullPath.Contains(S3FolderDelimiter))
                        {
                            fullPath = fullPath.Substring(0, fullPath.LastIndexOf(S3FolderDelimiter));
                        }
                        else
                        {
                            fullPath = "";
                        }
                    }
                    if (fullPath != "")
                    {
                        if (!RemoteFolderNames.ContainsKey(fullPath))
                        {
                            RemoteFolderNames.Add(fullPath, "");
                        }
                    }
                }
                //Look for case mismatch conflicts by checking a lower case key name against the dictionary
                foreach (KeyValuePair<string, string> pair in RemoteFolderNames)
                {
                    string fullPath = pair.Key;
                    if (remoteDuplicates.ContainsKey(fullPath.ToLower()) == true)
                    {
                        WriteToLog("A duplicate folder exists on S3.  FolderName1=" + fullPath + "   FolderName2=" + remoteDuplicates[fullPath.ToLower()], 1);
                        bDup = true;
                    }
                    else
                    {
                        remoteDuplicates.Add(fullPath.ToLower(), fullPath);
                    }
                }
                if (bDup == true)
                {
                    WriteToLog("***Error, duplicate folders with a different case exist on S3. These folders cannot be created locally. You will need to delete the problem folders on S3 before you can continue.", 1);
                    WriteToLog("Canceling sync.", 1);
                    ExitCode = -1;
                }
            }

            //******************************************************************************************************
            // Check to see if exclude rules on one side or the other may result in an invalid configuration
            //******************************************************************************************************
            if (SyncDirection == "bidirectional")
            {
                if (ExitCode != -1)
                {
                    // Bidirectional runs filter both sides, so the two included lists are checked
                    // together before any comparison is made.
                    CheckForExcludeRulesConflicts(ref IncludedLocalSortedDictionary, ref IncludedRemoteSortedDictionary);
                }
            }

            //******************************************************************************************************
            // Validate the cache and log files are not inside the sync folder
            //******************************************************************************************************

            if (ExitCode != -1 && SyncDirection == "bidirectional")
            {
                // A cache file or folder that is itself being synced would change during the run.
                // Each included local key is lower-cased and compared with the cache folder, given
                // a trailing '\', and with both cache file paths; the first hit cancels.
                string checkCachePath = CachePath.ToLower();
                if (!checkCachePath.EndsWith(@"\"))
                {
                    checkCachePath = checkCachePath + @"\";
                }
                String fullRemoteCacheFilePath = CacheGetFullRemoteFilePath().ToLower();
                String fullLocalCacheFilePath = CacheGetFullLocalFilePath().ToLower();

                foreach (KeyValuePair<string, Object> item in IncludedLocalSortedDictionary)
                {
                    string currentPath = item.Key.ToLower();

                    if (currentPath == checkCachePath || currentPath == fullRemoteCacheFilePath || currentPath == fullLocalCacheFilePath)
                    {
                        WriteToLog(
                            "***Error, the CachePath is included in the local list of items. You cannot sync cache files because they change while the sync is taking place. Change the CachePath or exclude it from the sync.  CachePath="
                            + CachePath, 1);
                        ExitCode = -1;
                        break;
                    }
                }
            }

            // The same test for the log file and its folder runs in every direction, not only
            // bidirectional, and is skipped when LogFilePath is empty.
            if (ExitCode != -1 && LogFilePath != "")
            {
                string checkFullLogPath = LogFilePath.ToLower();
                string checkLogFolderPath = LogFilePath;
                checkLogFolderPath = MyFileSystemCaller.GetDirectoryName(checkLogFolderPath).ToLower();
                if (!checkLogFolderPath.EndsWith(@"\"))
                {
                    checkLogFolderPath = checkLogFolderPath + @"\";
                }
                foreach (KeyValuePair<string, Object> item in IncludedLocalSortedDictionary)
                {
                    string currentPath = item.Key.ToLower();

                    if (currentPath == checkFullLogPath || currentPath == checkLogFolderPath)
                    {
                        WriteToLog(
                            "***Error, the log file is included in the local list of items. You cannot sync the log file because it changes while the sync is taking place. Change the LogFilePath or exclude it from the sync.  LogFilePath="
                            + LogFilePath, 1);
                        ExitCode = -1;
                        break;
                    }
                }
            }

            //******************************************************************************************************
            // Confirm we can create paths locally
            //******************************************************************************************************
            if (ExitCode != -1)
            {
                // Every included S3 key is mapped to a local path: S3FolderKeyName is cut off,
                // S3FolderDelimiter becomes LocalFolderDelimiter, and the result is combined with
                // LocalFolderPath, so with '/' on S3 and '\' locally 'base/docs/x.txt' under
                // prefix 'base/' becomes 'docs\x.txt'. Any key that makes PathCombine throw is
                // logged and the loop continues, so all such keys are listed before cancelling.
                // This runs for uploads too.
                foreach (KeyValuePair<string, Object> pair in IncludedRemoteSortedDictionary)
                {
                    //Convert S3 key info to local path
                    string localPath = pair.Key;
                    localPath = localPath.Substring(S3FolderKeyName.Length);
                    localPath = localPath.Replace(S3FolderDelimiter, LocalFolderDelimiter);

                    try
                    {
                        localPath = MyFileSystemCaller.PathCombine(LocalFolderPath, localPath);
                    }
                    catch (Exception ex)
                    {
                        WriteToLog("***Error, the file on S3 is not compatable with Microsoft Windows because it contains invalid character in the name. Invalid characters are \\ / : * ? \" < > |. You will need to rename the file on S3 and remove invalid characters for the sync to complete. KeyName=" + pair.Key, 1);

                        ExitCode = -1;
                    }
                }
                if (ExitCode == -1)
                {
                    WriteToLog("Canceling sync.", 1);
                }
            }


            //******************************************************************************************************
            // Compare S3 keys to local files and create lists of files & folders to process
            //******************************************************************************************************
            if (ExitCode != -1)
            {
                // The comparison helpers get copies of the two included lists, so what they do to
                // the key sets does not reach IncludedLocalSortedDictionary and
                // IncludedRemoteSortedDictionary, which are snapshotted after this stage. Only the
                // key sets are copied; each item's property dictionary is the same object in both.
                Dictionary<String, Object> tempIncludedLocalSortedDictionary = new Dictionary<string, object>(IncludedLocalSortedDictionary);
                Dictionary<String, Object> tempIncludedRemoteSortedDictionary = new Dictionary<string, object>(IncludedRemoteSortedDictionary);

                // With a valid cache pair, each side is compared with its own cache to find what
                // changed since the last run, case-only folder renames are gathered and checked,
                // and CompareForBidirectionalSync turns the two sets of updates into the action
                // lists.
                if (CacheWillBeUsed)
                {
                    //Compare remote list to remote cache file
                    Dictionary<String, Object> RemoteUpdates = new Dictionary<string, object>();

                    CompareRemoteListToRemoteCache(ref tempIncludedRemoteSortedDictionary, ref remoteCacheItems, ref RemoteUpdates, ref tempIncludedLocalSortedDictionary);

                    //Compare local list to local cache file
                    Dictionary<String, Object> LocalUpdates = new Dictionary<string, object>();

                    CompareLocalListToLocalCache(ref tempIncludedLocalSortedDictionary, ref localCacheItems, ref LocalUpdates, ref tempIncludedRemoteSortedDictionary);

                    //Get a list of folders that have a case-only change in the name
                    GetCapsRenameFoldersCheckForConflicts(ref RemoteUpdates, ref LocalUpdates, ref RenameFoldersCaps, ref RenameFoldersLocal);

                    //Compare for bidirectional sync
                    if (ExitCode != -1)
                    {
                        CompareForBidirectionalSync(ref LocalUpdates, ref RemoteUpdates, ref Uploads, ref Downloads, ref LocalFilesToRename, ref RemoteFilesToRename, ref RenameLocal, ref RenameRemote, ref LocalItemsToDelete, ref RemoteItemsToDelete, ref tempIncludedLocalSortedDictionary, ref tempIncludedRemoteSortedDictionary, ref localCacheItems, ref remoteCacheItems, ref RenameFoldersCaps);
                    }
                }
                else
                {
                    //*************************************************************************
                    //COMPARE FILE TREES FOR FIRST TIME SYNC
                    //*************************************************************************

                    if (SyncDirection == "upload")
                    {
                        // One-way runs never take the cache branch, so they always come here, and
                        // these assignments replace the user's first-time and conflict settings:
                        // upload makes local win and overwrite, download makes S3 win and
                        // overwrite.
                        FirstTimeBidirectionalSync = "upload";
                        ConflictWinner = "local";
                        NoTimestampConflictWinner = "local";
                        ConflictHandling = "overwrite";
                    }
                    else if (SyncDirection == "download")
                    {
                        FirstTimeBidirectionalSync = "download";
                        ConflictWinner = "s3";
                        NoTimestampConflictWinner = "s3";
                        ConflictHandling = "overwrite";
                    }

                    // A merge first rejects case-only name conflicts between the two sides. Any
                    // value other than merge, upload or download leaves every action list empty.
                    if (FirstTimeBidirectionalSync == "merge")
                    {
                        CheckCaseConflictsForMerge(ref tempIncludedLocalSortedDictionary, ref tempIncludedRemoteSortedDictionary);
                        if (ExitCode != -1)
                        {
                            CompareForFirstTimeMerge(ref tempIncludedLocalSortedDictionary, ref tempIncludedRemoteSortedDictionary, ref Uploads, ref Downloads, ref LocalFilesToRename, ref RemoteFilesToRename, ref LocalItemsToDelete, ref RemoteItemsToDelete);
                        }
                    }
                    else if (FirstTimeBidirectionalSync == "upload")
                    {
                        CompareForFirstTimeUpload(ref tempIncludedLocalSortedDictionary, ref tempIncludedRemoteSortedDictionary, ref Uploads, ref Downloads, ref LocalFilesToRename, ref RemoteFilesToRename, ref LocalItemsToDelete, ref RemoteItemsToDelete);
                    }
                    else if (FirstTimeBidirectionalSync == "download")
                    {
                        CompareForFirstTimeDownload(ref tempIncludedLocalSortedDictionary, ref tempIncludedRemoteSortedDictionary, ref Uploads, ref Downloads, ref LocalFilesToRename, ref RemoteFilesToRename, ref LocalItemsToDelete, ref RemoteItemsToDelete);
                    }
                }
            }
            //******************************************************************************************************
            // List the changes that will take place
            //******************************************************************************************************

            int FilesUploaded = 0;
            int FilesDownloaded = 0;
            int FilesLocalRenamed = 0;
            int FilesRemoteRenamed = 0;
            int FilesToDeleteLocal = 0;
            int FilesToDeleteRemote = 0;
            if (ExitCode != -1)
            {
                WriteToLog("", 2);
                msg = "Listing changes that will take place.";
                WriteToLog(msg, 2);
                // All conflict copies in this run share one timestamp taken from
                // ProgramExecuteDateTime; the time parts are separated by dots because ':' is one
                // of the characters this code treats as invalid in file names.
                string NewNameTimestampPart = ProgramExecuteDateTime.ToString("yyyy-MM-dd HH.mm.ss");

                // Renamed copies are added only to these copies, so they are listed and counted
                // with the plain transfers; ProcessUploadsAndDownloads still receives Uploads,
                // Downloads and the two rename lists separately.
                SortedDictionary<String, Object> UploadsWithRenamedFiles = new SortedDictionary<String, Object>(Uploads, StringComparer.Ordinal);
                SortedDictionary<String, Object> DownloadsWithRenamedFiles = new SortedDictionary<String, Object>(Downloads, StringComparer.Ordinal);
                Int64 TotalBytesToDownload = 0;
                Int64 TotalBytesToUpload = 0;

                //1.  Local folders with a case-only rename
                foreach (KeyValuePair<string, string> dic in RenameFoldersCaps)
                {
                    msg = "   Local folder will be renamed.   FolderName=" + dic.Key + "   NewName=" + dic.Value;
                    msg = msg + "   DiffReason=renamed";
                    WriteToLog(msg, 2);
                    FilesLocalRenamed++;
                }

                //2.  S3 files that will be renamed and downloaded under the new name
                foreach (KeyValuePair<string, Object> pair in RemoteFilesToRename)
                {
                    string remoteKey = pair.Key;
                    Dictionary<string, Object> dic = (Dictionary<string, Object>)pair.Value;
                    // The conflict name appends a suffix and then repeats the extension after the
                    // whole key, so 'docs/report.txt' becomes 'docs/report.txt (S3 - T).txt', with
                    // T the timestamp part.
                    string NewName = remoteKey + " (S3 - " + NewNameTimestampPart + ")" + MyFileSystemCaller.GetExtension(remoteKey);
                    msg = "   S3 file will be renamed.   KeyName=" + remoteKey + "   NewName=" + NewName + "   Size=" + dic["Size"].ToString();
                    if (dic.ContainsKey("LocalDateModified"))
                    {
                        if (Convert.ToInt64(dic["LocalDateModified"]) > 0)
                        {
                            msg = msg + "   LocalDateModified=" + DateTime.FromFileTime(Convert.ToInt64(dic["LocalDateModified"]));
                        }
                        else
                        {
                            msg = msg + "   LocalDateModified=" + dic["LocalDateModified"].ToString();
                        }
                    }
                    msg = msg + "   DiffReason=" + dic["DiffReason"];
                    WriteToLog(msg, 2);

                    DownloadsWithRenamedFiles.Add(NewName, dic);
                    FilesRemoteRenamed++;
                }

                //3.  Local files that will be renamed and uploaded under the new name
                foreach (KeyValuePair<string, Object> pair in LocalFilesToRename)
                {
                    string localKey = pair.Key;
                    Dictionary<string, Object> dic = (Dictionary<string, Object>)pair.Value;
                    // Local conflict copies also carry the machine name, so on a machine named PC1
                    // 'notes.md' becomes 'notes.md (PC1 - T).md'; the copy is then listed and
                    // counted as an upload under that name.
                    string NewName = localKey + " (" + Environment.MachineName + " - " + NewNameTimestampPart + ")" + MyFileSystemCaller.GetExtension(localKey);
                    msg = "   Local file will be renamed.   FileName=" + localKey + "   NewName=" + NewName + "   Size=" + dic["Size"].ToString();
                    if (dic.ContainsKey("Modified") && Convert.ToInt64(dic["Modified"]) > 0)
                    {
                        msg = msg + "   Modified=" + DateTime.FromFileTime(Convert.ToInt64(dic["Modified"]));
                    }
                    if (dic.ContainsKey("ETag") && ((string)dic["ETag"]) != "")
                    {
                        msg = msg + "   ETag=" + dic["ETag"];
                    }
                    msg = msg + "   DiffReason=" + dic["DiffReason"];
                    WriteToLog(msg, 2);

                    UploadsWithRenamedFiles.Add(NewName, dic);
                    FilesLocalRenamed++;
                }

                //4.  Moved files
                foreach (KeyValuePair<string, Object> pair in RenameRemote)
                {
                    // Moves found on S3 carry their destination in MovedFinal and are counted as
                    // S3 renames, not as downloads.
                    string remoteKey = pair.Key;
                    Dictionary<string, Object> dic = (Dictionary<string, Object>)pair.Value;
                    msg = "   S3 file will be renamed.   KeyName=" + remoteKey + "   NewName=" + dic["MovedFinal"] + "   Size=" + dic["Size"].ToString();
                    if (dic.ContainsKey("LocalDateModified"))
                    {
                        if (Convert.ToInt64(dic["LocalDateModified"]) > 0)
                        {
                            msg = msg + "   LocalDateModified=" + DateTime.FromFileTime(Convert.ToInt64(dic["LocalDateModified"]));
                        }
                        else
                        {
                            msg = msg + "   LocalDateModified=" + dic["LocalDateModified"].ToString();
                        }
                    }

                    msg = msg + "   DiffReason=moved";
                    WriteToLog(msg, 2);

                    FilesRemoteRenamed++;
                }

                foreach (KeyValuePair<string, Object> pair in RenameLocal)
                {
                    // Local moves can be folders, whose entries only supply MovedFinal, or files,
                    // whose Size and Modified are logged as well.
                    string locKey = pair.Key;
                    string newKey;

                    if (locKey.EndsWith(LocalFolderDelimiter))
                    {
                        newKey = ((Dictionary<string, Object>)pair.Value)["MovedFinal"].ToString();

                        msg = "   Local folder will be renamed.   FileName=" + locKey + "   NewName=" + newKey;
                        msg = msg + "   DiffReason=moved";
                    }
                    else
                    {
                        Dictionary<string, Object> dic = (Dictionary<string, Object>)pair.Value;
                        newKey = dic["MovedFinal"].ToString();

                        msg = "   Local file will be renamed.   FileName=" + locKey + "   NewName=" + newKey + "   Size=" + dic["Size"].ToString();
                        if (dic.ContainsKey("Modified") && Convert.ToInt64(dic["Modified"]) > 0)
                        {
                            msg = msg + "   Modified=" + DateTime.FromFileTime(Convert.ToInt64(dic["Modified"]));
                        }
                        msg = msg + "   DiffReason=moved";
                    }

                    WriteToLog(msg, 2);

                    FilesLocalRenamed++;
                }

                //5.  Downloads
                foreach (KeyValuePair<string, Object> pair in DownloadsWithRenamedFiles)
                {
                    // Folder entries count towards FilesDownloaded but never add bytes; file
                    // entries add their Size to the byte total when it is present.
                    string s3Key = pair.Key;
                    Dictionary<string, Object> dic = (Dictionary<string, Object>)pair.Value;
                    if (s3Key.EndsWith(S3FolderDelimiter))
                    {
                        msg = "   S3 folder will be created locally.   KeyName=" + s3Key;
                        WriteToLog(msg, 2);
                    }
                    else
                    {
                        msg = "   S3 file will be downloaded.   KeyName=" + s3Key + "   Size=" + dic["Size"].ToString();
                        if (dic.ContainsKey("LocalDateModified"))
                        {
                            if (Convert.ToInt64(dic["LocalDateModified"]) > 0)
                            {
                                msg = msg + "   LocalDateModified=" + DateTime.FromFileTime(Convert.ToInt64(dic["LocalDateModified"]));
                            }
                            else
                            {
                                msg = msg + "   LocalDateModified=" + dic["LocalDateModified"].ToString();
                            }
                        }
                        msg = msg + "   DiffReason=" + dic["DiffReason"];
                        WriteToLog(msg, 2);
                        if (dic.ContainsKey("Size"))
                        {
                            TotalBytesToDownload = TotalBytesToDownload + Convert.ToInt64(dic["Size"]);
                        }
                    }

                    FilesDownloaded++;
                }

                //6.  Uploads
                foreach (KeyValuePair<string, Object> pair in UploadsWithRenamedFiles)
                {
                    string localKey = pair.Key;
                    Dictionary<string, Object> dic = (Dictionary<string, Object>)pair.Value;
                    if (localKey.EndsWith(LocalFolderDelimiter))
                    {
                        msg = "   Local folder will be created on S3.   FolderName=" + localKey;
                        WriteToLog(msg, 2);
                    }
                    else
                    {
                        msg = "   Local file will be uploaded.   FileName=" + localKey + "   Size=" + dic["Size"].ToString();
                        if (dic.ContainsKey("Modified") && Convert.ToInt64(dic["Modified"]) > 0)
                        {
                            msg = msg + "   Modified=" + DateTime.FromFileTime(Convert.ToInt64(dic["Modified"]));
                        }
                        msg = msg + "   DiffReason=" + dic["DiffReason"];
                        WriteToLog(msg, 2);
                        if (dic.ContainsKey("Size"))
                        {
                            TotalBytesToUpload = TotalBytesToUpload + Convert.ToInt64(dic["Size"]);
                        }
                    }

                    FilesUploaded++;
                }
                //7.  Deletes
                if (DeleteS3Items == false && SyncDirection == "upload")
                {
                    //S3 items are not deleted
                    RemoteItemsToDelete = new SortedDictionary<string, Object>(StringComparer.Ordinal);
                }
                // When DeleteS3Items is false, which validation allows only with upload, the list
                // has just been replaced by an empty one, so nothing is logged, counted or deleted
                // on S3.
                foreach (KeyValuePair<string, Object> pair in RemoteItemsToDelete)
                {
                    string s3Key = pair.Key;
                    Dictionary<string, Object> dic = (Dictionary<string, Object>)pair.Value;
                    if (s3Key.EndsWith(S3FolderDelimiter))
                    {
                        msg = "   S3 folder will be deleted.   KeyName=" + s3Key;
                        WriteToLog(msg, 2);
                    }
                    else
                    {
                        msg = "   S3 file will be deleted.   KeyName=" + s3Key + "   Size=" + dic["Size"].ToString();
                        if (dic.ContainsKey("LocalDateModified"))
                        {
                            if (Convert.ToInt64(dic["LocalDateModified"]) > 0)
                            {
                                msg = msg + "   LocalDateModified=" + DateTime.FromFileTime(Convert.ToInt64(dic["LocalDateModified"]));
                            }
                            else
                            {
                                msg = msg + "   LocalDateModified=" + dic["LocalDateModified"].ToString();
                            }
                        }
                        msg = msg + "   DiffReason=" + dic["DiffReason"];
                        WriteToLog(msg, 2);
                    }

                    FilesToDeleteRemote++;
                }
                // Mirror case for downloads with DeleteLocalItems false: the local delete list is
                // emptied before it is listed, counted or executed.
                if (DeleteLocalItems == false && SyncDirection == "download")
                {
                    //Local items are not deleted
                    LocalItemsToDelete = new SortedDictionary<string, Object>(StringComparer.Ordinal);
                }
                foreach (KeyValuePair<string, Object> pair in LocalItemsToDelete)
                {
                    string localKey = pair.Key;
                    Dictionary<string, Object> dic = (Dictionary<string, Object>)pair.Value;
                    if (localKey.EndsWith(LocalFolderDelimiter))
                    {
                        msg = "   Local folder will be deleted.   FolderName=" + localKey;
                        WriteToLog(msg, 2);
                    }
                    else
                    {
                        msg = "   Local file will be deleted.   FileName=" + localKey + "   Size=" + dic["Size"].ToString();
                        if (dic.ContainsKey("Modified") && Convert.ToInt64(dic["Modified"]) > 0)
                        {
                            msg = msg + "   Modified=" + DateTime.FromFileTime(Convert.ToInt64(dic["Modified"]));
                        }
                        msg = msg + "   DiffReason=" + dic["DiffReason"];
                        WriteToLog(msg, 2);
                    }

                    FilesToDeleteLocal++;
                }

                // Written at level 1 so a run with nothing to do says so even when the per-item
                // listing is not shown.
                if (FilesDownloaded == 0 && FilesRemoteRenamed == 0 && FilesToDeleteRemote == 0 && FilesUploaded == 0 && FilesLocalRenamed == 0 && FilesToDeleteLocal == 0)
                {
                    msg = "   No changes were detected.";
                    WriteToLog(msg, 1);
                }

                if (FilesDownloaded > 0)
                {
                    WriteToLog("Number of items to download from S3: " + FilesDownloaded.ToString("N0") + " (" + FormatByteSize(TotalBytesToDownload) + ")", 1);
                }
                if (FilesRemoteRenamed > 0)
                {
                    WriteToLog("Number of items to rename or move on S3: " + FilesRemoteRenamed.ToString("N0"), 1);
                }
                if (FilesToDeleteRemote > 0)
                {
                    WriteToLog("Number of items to delete on S3: " + FilesToDeleteRemote.ToString("N0"), 1);
                }
                if (FilesUploaded > 0)
                {
                    WriteToLog("Number of items to upload from local: " + FilesUploaded.ToString("N0") + " (" + FormatByteSize(TotalBytesToUpload) + ")", 1);
                }
                if (FilesLocalRenamed > 0)
                {
                    WriteToLog("Number of items to rename or move on local: " + FilesLocalRenamed.ToString("N0"), 1);
                }
                if (FilesToDeleteLocal > 0)
                {
                    WriteToLog("Number of items to delete on local: " + FilesToDeleteLocal.ToString("N0"), 1);
                }
            }

            //**************************************************************
            // Make copies of the input lists so they can be compared after the actions have been performed
            //**************************************************************
            CurrentStateLocalDictionary = new SortedDictionary<String, Object>(IncludedLocalSortedDictionary, StringComparer.Ordinal);
            // Snapshots of the included lists as they stood before any action, taken whether or
            // not the run has failed. Only the outer dictionaries are copied; the item
            // dictionaries are shared with the included lists.
            CurrentStateRemoteDictionary = new SortedDictionary<String, Object>(IncludedRemoteSortedDictionary, StringComparer.Ordinal);

            // Execution order is case-only local folder renames, local deletes, S3 renames, local
            // renames, transfers including conflict copies, then S3 deletes. Each step repeats the
            // ExitCode and LogOnlyMode test, so a failure in one step skips all that follow and
            // LogOnlyMode stops after the listing.
            if (ExitCode != -1 && !LogOnlyMode)
            {
                if (FilesUploaded > 0 | FilesDownloaded > 0 | FilesRemoteRenamed > 0 | FilesLocalRenamed > 0 | FilesToDeleteRemote > 0 | FilesToDeleteLocal > 0)
                {
                    WriteToLog("", 1);
                }
                // Rename the local folders that have a case-only change in the name
                RenameCapsLocalFolder(ref RenameFoldersCaps, ref LocalItemsToDelete);
            }
            //*********************************************
            // PROCESS DELETE OPERATIONS
            //*********************************************
            if (ExitCode != -1 && !LogOnlyMode)
            {
                // LocalItemsToDelete is also passed by reference to the case-rename step before
                // this and the local rename step after it, so all three work on the same
                // dictionary.
                DeleteLocalItemsFunction(ref LocalItemsToDelete);
            }

            //*********************************************
            // PROCESS RENAME OPERATIONS
            //*********************************************
            if (ExitCode != -1 && !LogOnlyMode)
            {
                RenameRemoteItemsFunction(ref RenameRemote);
            }
            if (ExitCode != -1 && !LogOnlyMode)
            {
                RenameLocalItems(ref RenameLocal, ref LocalItemsToDelete);
            }

            //*********************************************
            // PROCESS UPLOAD AND DOWNLOAD OPERATIONS
            //*********************************************
            if (ExitCode != -1 && !LogOnlyMode)
            {
                ProcessUploadsAndDownloads(ref Uploads, ref Downloads, ref LocalFilesToRename, ref RemoteFilesToRename);
            }

            //*********************************************
            // PROCESS REMOTE DELETE OPERATIONS
            //*********************************************
            if (ExitCode != -1 && !LogOnlyMode)
            {
                DeleteRemoteItems(ref RemoteItemsToDelete);
            }

            // One-way runs save the remote cache after the actions when CacheRemoteTimestamps is
            // on; this save does not test LogOnlyMode.
            if (SyncDirection != "bidirectional" && ExitCode != -1)
            {
                //Save the cache file only if the user has specified true for CacheRemoteTimestamps and SyncDirection is not bidirectional
                if (CacheRemoteTimestamps)
                {
                    CacheSaveRemote();
                }
            }

            //*********************************************
            // SAVE REMOTE AND LOCAL CACHE FILES
            //*********************************************
            if (SyncDirection == "bidirectional" && ExitCode != -1 && LogOnlyMode == false && VerifyCacheOnExit == false)
            {
                //CacheRemoteTimestamps is ignored for bidirectional sync
                CacheSaveLocal();
                // Without verification both caches are written at once, local first then remote.
                // Neither is written in LogOnlyMode, and the existing cache files were not deleted
                // in that mode either, so a dry run leaves them in place.
                CacheSaveRemote();
            }
            else if (SyncDirection == "bidirectional" && ExitCode != -1 && LogOnlyMode == false && VerifyCacheOnExit == true)
            {
                //*********************************************
                // Post Enumerate
                //*********************************************
                SortedDictionary<String, Object> PostFullRemoteSortedDictionary = new SortedDictionary<String, Object>(StringComparer.Ordinal);
                // Verification repeats the listing and S3 filtering into separate Post
                // dictionaries, using the same two-worker polling pattern as before the actions;
                // local filters are again applied by the lister itself.
                SortedDictionary<String, Object> PostIncludedRemoteSortedDictionary = new SortedDictionary<String, Object>(StringComparer.Ordinal);
                SortedDictionary<String, Object> PostExcludedRemoteSortedDictionary = new SortedDictionary<String, Object>(StringComparer.Ordinal);
                SortedDictionary<String, Object> PostFullLocalSortedDictionary = new SortedDictionary<String, Object>(StringComparer.Ordinal);
                SortedDictionary<String, Object> PostIncludedLocalSortedDictionary = new SortedDictionary<String, Object>(StringComparer.Ordinal);
                SortedDictionary<String, Object> PostExcludedLocalSortedDictionary = new SortedDictionary<String, Object>(StringComparer.Ordinal);
                if (ExitCode != -1)
                {
                    WriteToLog("", 1);
                    WriteToLog("Post enumerating S3 and local files.", 1);

                    //Get S3 and local items in parallel using BackgroundWorker
                    BackgroundWorker S3ListWorker = new BackgroundWorker();
                    BackgroundWorker LocalListWorker = new BackgroundWorker();
                    int WorkersCompleted = 0;

                    S3ListWorker.RunWorkerCompleted += (object sender, RunWorkerCompletedEventArgs e) =>
                    {
                        if (e.Error != null)
                        {
                            WriteToLogForConsole("***Error, listing S3 items failed.", 1);
                            WriteToLogForConsole(e.Error.Message, 1);
                            WriteToLogForConsole("Canceling sync.", 1);
                            ExitCode = -1;
                        }
                        Interlocked.Increment(ref WorkersCompleted);
                    };
                    S3ListWorker.DoWork += (object sender, DoWorkEventArgs e) =>
                    {
                        GetFullRemoteSortedDictionary(ref PostFullRemoteSortedDictionary);
                    };
                    LocalListWorker.RunWorkerCompleted += (object sender, RunWorkerCompletedEventArgs e) =>
                    {
                        if (e.Error != null)
                        {
                            WriteToLogForConsole("***Error, listing local items failed.", 1);
                            WriteToLogForConsole(e.Error.Message, 1);
                            WriteToLogForConsole("Canceling sync.", 1);
                            ExitCode = -1;
                        }
                        Interlocked.Increment(ref WorkersCompleted);
                    };
                    LocalListWorker.DoWork += (object sender, DoWorkEventArgs e) =>
                    {
                        GetFullLocalSortedDictionary(LocalFolderPath, LocalFolderPath, ref PostFullLocalSortedDictionary, ref PostIncludedLocalSortedDictionary, ref PostExcludedLocalSortedDictionary);
                    };
                    S3ListWorker.RunWorkerAsync();
                    LocalListWorker.RunWorkerAsync();
                    while (WorkersCompleted < 2)
                    {
                        // Update progress
                        if (ShowTransferProgress)
                        {
                            ProgressLineCount = 2;
                            Console.WriteLine("S3 item count = " + PostFullRemoteSortedDictionary.Count.ToString("N0") + "   In progress = " + S3ListWorker.IsBusy.ToString());
                            Console.WriteLine("Local item count = " + PostFullLocalSortedDictionary.Count.ToString("N0") + "   In progress = " + LocalListWorker.IsBusy.ToString());
                            // Save position
                            Console.SetCursorPosition(0, Console.CursorTop - ProgressLineCount);
                        }

                        Thread.Sleep(500);
                    }
                }

                //******************************************************************************************************
                //Apply include/exclude rules
                //******************************************************************************************************
                if (ExitCode != -1)
                {
                    if (ExitCode != -1)
                    {
                        if (IncludeOnlyS3FilesRegularExpression == "" && IncludeOnlyS3FoldersRegularExpression == "" && ExcludeS3FilesRegularExpression == "" && ExcludeS3FoldersRegularExpression == "")
                        {
                            //Use the full dictionary as the included dictionary when there are no rules
                            PostIncludedRemoteSortedDictionary = PostFullRemoteSortedDictionary;
                        }
                        else
                        {
                            ApplyRemoteExcludeRules(ref PostFullRemoteSortedDictionary, ref PostIncludedRemoteSortedDictionary, ref PostExcludedRemoteSortedDictionary);
                        }
                    }
                }

                // An ExitCode of -2 here skips saving the caches; since the loaded cache files
                // were deleted earlier, the next bidirectional run starts as a first-time sync.
                if (ExitCode == -2) //Warning file not saving
                {
                    WriteToLog("A warning was detected. The cache files will not be saved.", 1);
                }
                else if (ExitCode != -1)
                {
                    //*************************************************************************
                    //COMPARE CURRENT STATE TO POST DICTIONARIES
                    //
                    //If files were changed outside of the program while it was running, the cache files can't be trusted
                    //*************************************************************************

                    SortedDictionary<String, Object> PostCurrentStateLocalDictionary = new SortedDictionary<string, Object>(CurrentStateLocalDictionary, StringComparer.Ordinal);
                    // The comparison is by key only: every snapshot key must be in the fresh
                    // listing and every listed key in the snapshot. For this to pass after any
                    // upload, download, rename or delete, CurrentStateLocalDictionary and
                    // CurrentStateRemoteDictionary must by now hold the post-action key sets; they
                    // are copied so the loops work on fixed copies. A file created locally during
                    // the run appears only in the fresh listing and fails the check.
                    SortedDictionary<String, Object> PostCurrentStateRemoteDictionary = new SortedDictionary<string, Object>(CurrentStateRemoteDictionary, StringComparer.Ordinal);

                    bool dictionaryCheckFailed = false;

                    foreach (KeyValuePair<string, Object> pair in PostCurrentStateLocalDictionary)
                    {
                        if (PostIncludedLocalSortedDictionary.ContainsKey(pair.Key) == false)
                        {
                            WriteToLog("Inconsistency  PostCurrentStateLocalDictionary true   PostIncludedLocalSortedDictionary flase   Key=" + pair.Key, 1);
                            dictionaryCheckFailed = true;
                        }
                    }
                    foreach (KeyValuePair<string, Object> pair in PostIncludedLocalSortedDictionary)
                    {
                        if (PostCurrentStateLocalDictionary.ContainsKey(pair.Key) == false)
                        {
                            WriteToLog("Inconsistency  PostIncludedLocalSortedDictionary true   PostCurrentStateLocalDictionary flase   Key=" + pair.Key, 1);
                            dictionaryCheckFailed = true;
                        }
                    }
                    foreach (KeyValuePair<string, Object> pair in PostCurrentStateRemoteDictionary)
                    {
                        if (PostIncludedRemoteSortedDictionary.ContainsKey(pair.Key) == false)
                        {
                            WriteToLog("Inconsistency  PostCurrentStateRemoteDictionary true   PostIncludedRemoteSortedDictionary flase   Key=" + pair.Key, 1);
                            dictionaryCheckFailed = true;
                        }
                    }
                    foreach (KeyValuePair<string, Object> pair in PostIncludedRemoteSortedDictionary)
                    {
                        if (PostCurrentStateRemoteDictionary.ContainsKey(pair.Key) == false)
                        {
                            WriteToLog("Inconsistency  PostIncludedRemoteSortedDictionary true   PostCurrentStateRemoteDictionary flase   Key=" + pair.Key, 1);
                            dictionaryCheckFailed = true;
                        }
                    }

                    //If the dictionary check failed, the cache files are not saved and the next sync runs as a first time sync
                    if (dictionaryCheckFailed == true)
                    {
                        WriteToLog("***Error, the cache file does not match what is on S3 or locally. Either files have been changed outside of S3 Sync while it was running or there is a problem with the application. The cache file will not be saved since it is invalid. The next sync will be run as a first time sync. If another program was modifying files while S3 Sync was running and the cache file is valid, you can skip this check by setting the VerifyCacheOnExit parameter to false.", 1);
                        WriteToLog("Canceling sync.", 1);
                        ExitCode = -1;
                    }
                    else
                    {
                        // Only matching listings let the caches be saved, local first then remote,
                        // which gives the next run a pair written by the same run.
                        CacheSaveLocal();
                        CacheSaveRemote();
                    }
                }
            }

            //**************************************************************
            // Stop
            //**************************************************************
            WriteToLog("", 1);
            // Maps ExitCode to a hint in the log: 0 is success, -1 points to '***Error' lines, -2
            // to '***Warning' lines; any other value is logged with no hint.
            string strExitReason = "ExitCode=" + ExitCode;
            if (ExitCode == 0)
            {
                strExitReason = strExitReason + "   The program completed successfully.";
            }
            else if (ExitCode == -1)
            {
                strExitReason = strExitReason + "   Search for '***Error' in the log above for error details.";
            }
            else if (ExitCode == -2)
            {
                strExitReason = strExitReason + "   Search for '***Warning' in the log above for warning details.";
            }
            WriteToLog(strExitReason, 1);

            // Email the log file
            SendEmailLog();

            //Set the exit code
            Environment.ExitCode = ExitCode;

            // Written after SendEmailLog has run and Environment.ExitCode has been set; the
            // closing timestamp is added only at output level 1.
            msg = "Program complete.";
            if (OutputLevel == 1)
            {
                msg += "   " + DateTime.Now;
            }
            WriteToLog(msg, 1);
        }
    }
}
