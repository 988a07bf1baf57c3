/*
 * Holds the process-wide static state of Program: configuration values for sync direction, S3
 * access, file comparison, transfers, logging, email notice, include and exclude filters and
 * conflict handling, plus runtime queues, worker arrays, lookup dictionaries, counters and
 * timestamps. Since the class is partial, every field here is shared with all other parts of
 * Program, one copy per process, seen by every thread. Fields without an initializer start at
 * their type's default: null for strings, arrays and collections, zero for numbers and false for
 * flags.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography.X509Certificates;
using ServiceStack.Text;
using System.ComponentModel;
using System.Net.Mail;
using System.Net.Security;
using System.Net.Cache;
using System.Web.Script.Serialization;
using SprightlySoftAWS.S3;
using Alphaleonis.Win32.Filesystem;
using SprightlySoftAWS;
using FileAttributes = System.IO.FileAttributes;


namespace S3Sync
{
    internal partial class Program
    {
        private static String SyncDirection;
        private static String AWSAccessKeyId;
        private static String AWSSecretAccessKey;
        private static bool UseSSL;
        private static bool IgnoreSSLCertificateErrors;
        private static String RequestEndpoint;
        private static String BucketName;
        private static String S3FolderKeyName;
        private static Int32 S3ErrorRetries;
        private static String SignatureVersion;
        private static String Region;
        private static String CompareFilesBy;
        private static bool CacheRemoteTimestamps;
        private static bool SaveTimestampsInMetadata;
        private static Int32 MultipartThreads;
        /// <summary>
        /// Float, so a per-thread limit can be fractional, such as 0.5 KB per second.
        /// </summary>
        private static float ThreadUploadSpeedLimitKBps;
        private static float ThreadDownloadSpeedLimitKBps;
        private static bool ShowTransferProgress;
        private static Int32 ExitCode;
        private static Int32 OutputLevel;
        private static String LogFilePath;
        private static String LocalFolderPath;
        /// <summary>
        /// With no initializer this starts at DateTime.MinValue, so the time elapsed since it is
        /// enormous until it is first assigned.
        /// </summary>
        private static DateTime ProgressUpdateShown;
        private static String LogEncodingCodePage;
        private static Int32 UploadThreads;
        private static Int32 DownloadThreads;
        private static Int32 EmailLogCondition;
        private static String EmailSmtpHost;
        private static Int32 EmailSmtpPort;
        private static bool EmailSmtpEnableSsl;
        private static String EmailSmtpUserName;
        private static String EmailSmtpPassword;
        private static String EmailFromAddress;
        private static String EmailRecipients;
        private static String EmailSubject;
        private static bool SaveETagInMetadataForMultipart;
        private static bool UseMultipartUpload;
        /// <summary>
        /// Declared as long, so a part size above Int32's 2,147,483,647 bytes can be held.
        /// </summary>
        private static long MultipartPartSizeBytes;
        private static bool GetETagFromMetadataForMultipart;
        private static bool RestoreTimestampsFromMetadata;
        private static bool DeleteLocalItemsToRecycleBin;
        private static Int32 GlacierRecheckWaitSeconds;
        private static String IncludeOnlyS3FilesRegularExpression;
        private static String IncludeOnlyS3FoldersRegularExpression;
        private static String ExcludeS3FilesRegularExpression;
        private static String ExcludeS3FoldersRegularExpression;
        private static bool IncludeLocalSubFolders;
        private static String IncludeOnlyLocalFilesRegularExpression;
        private static String IncludeOnlyLocalFoldersRegularExpression;
        private static String ExcludeLocalFolders;
        /// <summary>
        /// A non-generic ArrayList stores items as object, so reading them needs a cast.
        /// </summary>
        private static ArrayList ExcludeLocalFoldersArrayList;
        private static String ExcludeLocalFoldersRegularExpression;
        private static String ExcludeLocalFilesRegularExpression;
        private static String FirstTimeBidirectionalSync;
        private static String ConflictWinner;
        private static String NoTimestampConflictWinner;
        private static String ConflictHandling;
        private static String CachePath;
        private static bool VerifyCacheOnExit;

        private static StreamWriter LogStreamWriter;

        /// <summary>
        /// Non-generic Queue instances are not synchronized by themselves.
        /// </summary>
        private static Queue ConsoleOutputQueue;
        private static TransferThreadObject[] ProgressTransferThreadsArray;
        private static TransferThreadObject[] UploadTransferThreadsArray;
        private static TransferThreadObject[] DownloadTransferThreadsArray;

        /// <summary>
        /// Each queue has its own cap in a separate field, both 500 as declared.
        /// </summary>
        private static Queue LogQueueHead;
        private static Queue LogQueueTail;

        /// <summary>
        /// Plain Object fields suit use as lock targets; they start null, and a lock statement on
        /// null throws ArgumentNullException.
        /// </summary>
        private static Object LogLockObject;
        private static Object UploadThreadsLockObject;

        private static BackgroundWorker[] UploadBackgroundWorkers;
        private static BackgroundWorker[] DownloadBackgroundWorkers;

        private static Dictionary<String, String> UploadHeadersDictionary;
        private static Dictionary<String, String> RequestHeadersDictionary;
        private static Dictionary<String, String> UserContentTypes;
        private static Dictionary<String, String> ContentTypesDictionary;
        /// <summary>
        /// SortedDictionary enumerates keys in order of the default string comparer, which is
        /// culture-aware and case-sensitive.
        /// </summary>
        private static SortedDictionary<String, Object> CurrentStateLocalDictionary;
        private static SortedDictionary<String, Object> CurrentStateRemoteDictionary;

        private static DateTime ProgramExecuteDateTime;
        private static String[] GlobalArgs;

        /// <summary>
        /// The S3 delimiter is a forward slash and the local one, after C# escaping, is a single
        /// backslash.
        /// </summary>
        private static String S3FolderDelimiter = "/";
        private static String LocalFolderDelimiter = "\\";
        private static bool AllowLongPaths = true;
        /// <summary>
        /// Static initializers run in textual order, so AllowLongPaths is already true when this is
        /// built; moving this line above it would pass false.
        /// </summary>
        private static FileSystemCaller MyFileSystemCaller = new FileSystemCaller(AllowLongPaths);
        private static Int32 ProgressLineCount;
        private static Int32 ETagsCalculated;
        private static Int32 TimestampsRetrieved;
        private static Int32 LogQueueHeadMaxLength = 500;
        private static Int32 LogQueueTailMaxLength = 500;
        /// <summary>
        /// These four timestamps, like ProgramExecuteDateTime, hold DateTime.MinValue until
        /// assigned.
        /// </summary>
        private static DateTime CurrentStateLocalLastUpdatedDateTime;
        private static DateTime CurrentStateLocalLastWrittenDateTime;
        private static DateTime CurrentStateRemoteLastUpdatedDateTime;
        private static DateTime CurrentStateRemoteLastWrittenDateTime;

        private static Boolean LogOnlyMode;
        private static String LicenseKey;
        private static String UploadHeaders;
        private static String RequestHeaders;
        private static String OverrideContentTypes;
        private static Boolean DeleteS3Items;
        private static Boolean DeleteLocalItems;
    }
}
