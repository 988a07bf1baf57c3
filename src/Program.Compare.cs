/*
 * Works out which files to upload, download, rename or delete so that a local folder and an S3
 * bucket prefix match, by comparing per-item property dictionaries keyed by local path or S3 key
 * name. The three first-time compare methods walk the included local and remote listings, map
 * paths to key names and back, fill the sorted action dictionaries with items found on one side
 * only, and hand items found on both sides to CompareFiles. CompareFiles chooses actions from
 * CompareFilesBy, ConflictWinner, ConflictHandling and NoTimestampConflictWinner. The cache
 * methods tag items as added, changed or deleted against earlier listings, and the Populate
 * methods copy LocalDateModified, MultipartETag and ETag into the current listings for
 * CompareFiles to read. Property dictionaries are shared by reference and gain "DiffReason" or
 * "UpdateAction" entries in place, and ExitCode set to -1 is shared state that stops further
 * queueing.
 */
namespace S3Sync
{
    using Microsoft.Win32;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Security.Cryptography;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Web;

    internal partial class Program
    {
        /// <summary>
        /// Two-way merge with nothing deleted: local-only items are queued for upload, remote-only
        /// items for download, and items on both sides are passed to CompareFiles. Remote existence
        /// is tested without regard to letter case, so a file whose key differs from an S3 key only
        /// in case is compared rather than uploaded as new.
        /// </summary>
        private static void CompareForFirstTimeMerge(ref Dictionary<string, object> IncludedLocalDictionary, ref Dictionary<string, object> IncludedRemoteDictionary, ref SortedDictionary<string, object> UploadSortedDictionary, ref SortedDictionary<string, object> DownloadSortedDictionary, ref SortedDictionary<string, object> RenameLocalSortedDictionary, ref SortedDictionary<string, object> RenameRemoteSortedDictionary, ref SortedDictionary<string, object> DeleteLocalSortedDictionary, ref SortedDictionary<string, object> DeleteRemoteSortedDictionary)
        {
            string localPath, keyName;
            Dictionary<string, object> localPropertiesDictionary, remotePropertiesDictionary;
            // The copy uses OrdinalIgnoreCase whatever comparer the caller gave
            // IncludedRemoteDictionary, so "docs/A.txt" and "docs/a.txt" count as the same key in
            // the lookup below.
            Dictionary<string, object> includedRemoteDictionaryCopy = new Dictionary<string, object>(IncludedRemoteDictionary, StringComparer.OrdinalIgnoreCase);

            // Check list of local files.
            // Upload new files when not found in remote.
            foreach (KeyValuePair<string, object> localKeyValuePair in IncludedLocalDictionary)
            {
                // Each value must be a Dictionary<string, object>; any other value type makes the
                // cast throw InvalidCastException.
                localPath = localKeyValuePair.Key;
                localPropertiesDictionary = (Dictionary<string, object>)localKeyValuePair.Value;

                // Key name derivation, with illustrative settings LocalFolderPath "C:\Data\",
                // LocalFolderDelimiter "\", S3FolderDelimiter "/" and S3FolderKeyName "backup/":
                // "C:\Data\docs\a.txt" becomes "docs\a.txt", then "docs/a.txt", then
                // "backup/docs/a.txt". Substring requires every local path to be at least as long
                // as LocalFolderPath; a shorter one throws ArgumentOutOfRangeException.
                keyName = localPath;
                keyName = keyName.Substring(LocalFolderPath.Length);
                keyName = keyName.Replace(LocalFolderDelimiter, S3FolderDelimiter);
                keyName = S3FolderKeyName + keyName;

                // Matches ignoring case through the copy; the exact-case key is recovered below
                // before the original dictionary is indexed.
                if (includedRemoteDictionaryCopy.ContainsKey(keyName))
                {
                    // File exists locally and remote.
                    // Compare files for new, changed or conflicts.

                    // Ignore directories.
                    if (!localPath.EndsWith(LocalFolderDelimiter))
                    {
                        // Check for correct keyname.  Could have uppercase letters.
                        if (!IncludedRemoteDictionary.ContainsKey(keyName))
                        {
                            // Linear scan over every remote entry to find the key that equals
                            // keyName ignoring case; when several keys match, the last one met in
                            // enumeration order is kept.
                            foreach (KeyValuePair<string, object> remotePropertiesKeyValuePair in IncludedRemoteDictionary)
                            {
                                if (keyName.ToLower() == remotePropertiesKeyValuePair.Key.ToLower())
                                {
                                    // keyName now carries the remote key's own letter case, which
                                    // CompareFiles relies on to detect that the two names differ
                                    // only by case.
                                    keyName = remotePropertiesKeyValuePair.Key;
                                }
                            }
                        }

                        // Indexed with the exact-case key found above; if neither the direct
                        // lookup nor the scan matched, this indexer throws KeyNotFoundException.
                        remotePropertiesDictionary = (Dictionary<string, object>)IncludedRemoteDictionary[keyName];

                        // Directory entries (paths ending in LocalFolderDelimiter) never reach
                        // this call; present on both sides, they need no action.
                        CompareFiles(localPath, localPropertiesDictionary, keyName, remotePropertiesDictionary, ref UploadSortedDictionary, ref DownloadSortedDictionary, ref RenameLocalSortedDictionary, ref RenameRemoteSortedDictionary, ref DeleteLocalSortedDictionary, ref DeleteRemoteSortedDictionary);
                    }
                }
                else
                {
                    // File exists locally but not remote.
                    localPropertiesDictionary.Add("DiffReason", "not exists");
                    // Both Add calls throw ArgumentException on a duplicate, so a property
                    // dictionary can be tagged only once and a path queued only once per run.
                    UploadSortedDictionary.Add(localPath, localPropertiesDictionary);
                }
            }

            // Check list of remote files.
            // Download new files when not found locally.
            Dictionary<string, object> includedLocalDictionaryCopy = new Dictionary<string, object>(IncludedLocalDictionary, StringComparer.OrdinalIgnoreCase);
            // Second pass only looks for remote items with no local counterpart; items present on
            // both sides were already handled in the first pass.
            foreach (KeyValuePair<string, object> remoteKeyValuePair in IncludedRemoteDictionary)
            {
                keyName = remoteKeyValuePair.Key;
                remotePropertiesDictionary = (Dictionary<string, object>)remoteKeyValuePair.Value;

                // The returned local path is looked up in a case-insensitive copy, so a local file
                // differing only in letter case counts as present and is not downloaded again.
                localPath = ConvertKeyNameToLocalPath(keyName);

                if (!includedLocalDictionaryCopy.ContainsKey(localPath))
                {
                    // File exists remote but not locally.
                    remotePropertiesDictionary.Add("DiffReason", "not exists");
                    // Downloads are keyed by S3 key name, whereas uploads above are keyed by local
                    // path.
                    DownloadSortedDictionary.Add(keyName, remotePropertiesDictionary);
                }
            }
        }

        /// <summary>
        /// One-way push from local to S3: local-only items are uploaded, items on both sides go to
        /// CompareFiles, and remote items with no local counterpart are queued for remote deletion.
        /// Unlike the merge, no case-insensitive copies are made, so case matching depends on the
        /// comparers the caller gave both dictionaries.
        /// </summary>
        private static void CompareForFirstTimeUpload(ref Dictionary<string, object> IncludedLocalDictionary, ref Dictionary<string, object> IncludedRemoteDictionary, ref SortedDictionary<string, object> UploadSortedDictionary, ref SortedDictionary<string, object> DownloadSortedDictionary, ref SortedDictionary<string, object> RenameLocalSortedDictionary, ref SortedDictionary<string, object> RenameRemoteSortedDictionary, ref SortedDictionary<string, object> DeleteLocalSortedDictionary, ref SortedDictionary<string, object> DeleteRemoteSortedDictionary)
        {
            string localPath, keyName;
            Dictionary<string, object> localPropertiesDictionary, remotePropertiesDictionary;

            // Check list of local files.
            // Upload new files when not found in remote.
            foreach (KeyValuePair<string, object> localKeyValuePair in IncludedLocalDictionary)
            {
                localPath = localKeyValuePair.Key;
                localPropertiesDictionary = (Dictionary<string, object>)localKeyValuePair.Value;

                keyName = localPath;
                // Same derivation as in the merge: strip LocalFolderPath, switch delimiters,
                // prefix S3FolderKeyName.
                keyName = keyName.Substring(LocalFolderPath.Length);
                keyName = keyName.Replace(LocalFolderDelimiter, S3FolderDelimiter);
                keyName = S3FolderKeyName + keyName;

                // Exact lookup with IncludedRemoteDictionary's own comparer; with a case-sensitive
                // comparer, a key differing only in case is treated as missing and the file is
                // uploaded as new.
                if (IncludedRemoteDictionary.ContainsKey(keyName))
                {
                    // File exists locally and remote.
                    // Compare files for new, changed or conflicts.
                    // Ignore directories.
                    if (!localPath.EndsWith(LocalFolderDelimiter))
                    {
                        // Safe to index directly because ContainsKey just succeeded with the same
                        // key and comparer.
                        remotePropertiesDictionary = (Dictionary<string, object>)IncludedRemoteDictionary[keyName];

                        CompareFiles(localPath, localPropertiesDictionary, keyName, remotePropertiesDictionary, ref UploadSortedDictionary, ref DownloadSortedDictionary, ref RenameLocalSortedDictionary, ref RenameRemoteSortedDictionary, ref DeleteLocalSortedDictionary, ref DeleteRemoteSortedDictionary);
                    }
                }
                else
                {
                    // File exists locally but not remote.
                    localPropertiesDictionary.Add("DiffReason", "not exists");
                    UploadSortedDictionary.Add(localPath, localPropertiesDictionary);
                }
            }

            // Check list of remote files.
            // Delete remote files when not found locally.
            foreach (KeyValuePair<string, object> remoteKeyValuePair in IncludedRemoteDictionary)
            {
                keyName = remoteKeyValuePair.Key;
                remotePropertiesDictionary = (Dictionary<string, object>)remoteKeyValuePair.Value;

                // Keys that ConvertKeyNameToLocalPath maps to null are skipped below, so they are
                // neither compared nor deleted.
                localPath = ConvertKeyNameToLocalPath(keyName);

                if (localPath != null)
                {
                    // A remote key whose local path is absent from the included local set is
                    // treated as removed locally.
                    if (!IncludedLocalDictionary.ContainsKey(localPath))
                    {
                        // File exists remote but not locally.
                        remotePropertiesDictionary.Add("DiffReason", "not exists");
                        // Queued by S3 key name for remote deletion; the property dictionary
                        // carries DiffReason "not exists" for later logging.
                        DeleteRemoteSortedDictionary.Add(keyName, remotePropertiesDictionary);
                    }
                }
            }
        }

        /// <summary>
        /// One-way pull from S3 to local, mirroring the upload method: remote-only items are
        /// downloaded, items on both sides go to CompareFiles, and local items with no remote key
        /// are queued for local deletion. Remote items drive the first pass here, so CompareFiles
        /// is reached from the remote side.
        /// </summary>
        private static void CompareForFirstTimeDownload(ref Dictionary<string, object> IncludedLocalDictionary, ref Dictionary<string, object> IncludedRemoteDictionary, ref SortedDictionary<string, object> UploadSortedDictionary, ref SortedDictionary<string, object> DownloadSortedDictionary, ref SortedDictionary<string, object> RenameLocalSortedDictionary, ref SortedDictionary<string, object> RenameRemoteSortedDictionary, ref SortedDictionary<string, object> DeleteLocalSortedDictionary, ref SortedDictionary<string, object> DeleteRemoteSortedDictionary)
        {
            string localPath, keyName;
            Dictionary<string, object> localPropertiesDictionary, remotePropertiesDictionary;

            // Check list of remote files.
            // Download new files when not found locally.
            foreach (KeyValuePair<string, object> remoteKeyValuePair in IncludedRemoteDictionary)
            {
                keyName = remoteKeyValuePair.Key;
                remotePropertiesDictionary = (Dictionary<string, object>)remoteKeyValuePair.Value;

                // The path is passed straight to ContainsKey below without a null check, unlike
                // the upload method.
                localPath = ConvertKeyNameToLocalPath(keyName);

                if (IncludedLocalDictionary.ContainsKey(localPath))
                {
                    // File exists locally and remote.
                    // Compare files for new, changed or conflicts.
                    // Ignore directories.
                    if (!localPath.EndsWith(LocalFolderDelimiter))
                    {
                        localPropertiesDictionary = (Dictionary<string, object>)IncludedLocalDictionary[localPath];

                        CompareFiles(localPath, localPropertiesDictionary, keyName, remotePropertiesDictionary, ref UploadSortedDictionary, ref DownloadSortedDictionary, ref RenameLocalSortedDictionary, ref RenameRemoteSortedDictionary, ref DeleteLocalSortedDictionary, ref DeleteRemoteSortedDictionary);
                    }
                }
                else
                {
                    // File exists remote but not locally.
                    remotePropertiesDictionary.Add("DiffReason", "not exists");
                    DownloadSortedDictionary.Add(keyName, remotePropertiesDictionary);
                }
            }

            // Check list of local files.
            // Delte local files when not found in remote.
            foreach (KeyValuePair<string, object> localKeyValuePair in IncludedLocalDictionary)
            {
                localPath = localKeyValuePair.Key;
                localPropertiesDictionary = (Dictionary<string, object>)localKeyValuePair.Value;

                // Uses ConvertLocalPathToKeyName for the reverse mapping instead of the inline
                // Substring/Replace steps used in the other two methods.
                keyName = ConvertLocalPathToKeyName(localPath);

                if (!IncludedRemoteDictionary.ContainsKey(keyName))
                {
                    // File exists locally but not remote.
                    localPropertiesDictionary.Add("DiffReason", "not exists");
                    // Queued by local path for local deletion, tagged "not exists".
                    DeleteLocalSortedDictionary.Add(localPath, localPropertiesDictionary);
                }
            }
        }

        /// <summary>
        /// Decides what to do with one item present both locally and in S3. It flags a name that
        /// differs only in letter case, picks a compare mode (etag, timestamp or size) with
        /// fallbacks, and sets sameFile and diffReason. Then, from ConflictWinner, ConflictHandling
        /// and NoTimestampConflictWinner, it chooses a local and a remote action and adds each
        /// property dictionary to at most one action list per side. When the settings cannot
        /// resolve a difference, it logs an error, sets ExitCode to -1 and queues nothing.
        /// </summary>
        private static void CompareFiles(string LocalPath, Dictionary<string, object> LocalPropertiesDictionary, string KeyName, Dictionary<string, object> RemotePropertiesDictionary, ref SortedDictionary<string, object> UploadSortedDictionary, ref SortedDictionary<string, object> DownloadSortedDictionary, ref SortedDictionary<string, object> RenameLocalSortedDictionary, ref SortedDictionary<string, object> RenameRemoteSortedDictionary, ref SortedDictionary<string, object> DeleteLocalSortedDictionary, ref SortedDictionary<string, object> DeleteRemoteSortedDictionary)
        {
            string errorString;

            // Check for correct local path letters.  Substring check is case-sensitive.
            bool upperCaseLetterInPath = false;
            // Example: the local path maps to "backup/Report.txt" while KeyName is
            // "backup/report.txt"; the lowercase forms are equal but the exact strings differ, so
            // the flag is set. Names that differ by more than case leave the flag false.
            string testLocalPath = ConvertLocalPathToKeyName(LocalPath);
            if (testLocalPath.ToLower() == KeyName.ToLower())
            {
                if (testLocalPath != KeyName)
                {
                    upperCaseLetterInPath = true;
                }
            }

            string remoteChecksum;
            // A MultipartETag, copied from the cache by PopulateRemotePropertiesFromCache, takes
            // priority over the listed ETag; when it is absent, the remote dictionary must contain
            // "ETag" or the indexer throws.
            if (RemotePropertiesDictionary.ContainsKey("MultipartETag"))
            {
                remoteChecksum = (string)RemotePropertiesDictionary["MultipartETag"];
            }
            else
            {
                remoteChecksum = (string)RemotePropertiesDictionary["ETag"];
            }

            // Default to timestamp compare for multipart etags.
            string compareFilesByLocal = CompareFilesBy;
            if (compareFilesByLocal == "etag")
            {
                // S3 gives objects uploaded in parts an ETag of the form hash-partcount, which is
                // not the MD5 of the whole file, so such an ETag cannot be compared with a
                // whole-file hash.
                if (remoteChecksum.Contains("-"))
                {
                    compareFilesByLocal = "timestamp";
                }
            }

            if (compareFilesByLocal == "timestamp")
            {
                // Timestamp compare needs a stored LocalDateModified of zero or more; a missing
                // value or one of the negative codes written by PopulateRemoteTimestampProperty
                // (-1 to -4) drops the compare to size only. The chain can therefore go etag, then
                // timestamp, then size in one call.
                if (!RemotePropertiesDictionary.ContainsKey("LocalDateModified"))
                {
                    compareFilesByLocal = "size";
                }
                else if (Convert.ToInt64(RemotePropertiesDictionary["LocalDateModified"]) < 0)
                {
                    compareFilesByLocal = "size";
                }
            }

            // Assume files are same.
            bool sameFile = true;
            // Stays empty when the files compare equal; the conflict branches below append
            // settings to it either way.
            string diffReason = "";

            long localTimestamp;
            // A compare mode other than these three matches no case and leaves sameFile true.
            switch (compareFilesByLocal)
            {
                case "etag":
                    // Check etag properties.
                    string localEtag = ((string)LocalPropertiesDictionary["ETag"]);
                    // Compared against remoteChecksum, so a MultipartETag from the cache is used
                    // when present; the local dictionary must contain "ETag".
                    if (localEtag != remoteChecksum)
                    {
                        sameFile = false;
                        diffReason = "ETag, Local=" + localEtag + ", Remote=" + remoteChecksum;
                    }
                    else if (Convert.ToInt64(LocalPropertiesDictionary["Size"]) != Convert.ToInt64(RemotePropertiesDictionary["Size"]))
                    {
                        sameFile = false;
                        diffReason = "Size, Local=" + LocalPropertiesDictionary["Size"] + ", Remote=" + RemotePropertiesDictionary["Size"];
                    }
                    break;

                case "timestamp":
                    // Check timestamp properties.
                    localTimestamp = Convert.ToInt64(LocalPropertiesDictionary["Modified"]);
                    // Both values are Windows FILETIME ticks, as their conversion through
                    // DateTime.FromFileTime in the message shows; equality must be exact, so even
                    // a one-tick difference counts as a change.
                    if (localTimestamp != Convert.ToInt64(RemotePropertiesDictionary["LocalDateModified"]))
                    {
                        sameFile = false;
                        // DateTime.FromFileTime converts to local time, only for the readable
                        // message.
                        diffReason = "Timestamp, Local=" + DateTime.FromFileTime(localTimestamp) + ", Remote=" + DateTime.FromFileTime(Convert.ToInt64(RemotePropertiesDictionary["LocalDateModified"]));
                    }
                    else if (Convert.ToInt64(LocalPropertiesDictionary["Size"]) != Convert.ToInt64(RemotePropertiesDictionary["Size"]))
                    {
                        sameFile = false;
                        diffReason = "Size, Local=" + LocalPropertiesDictionary["Size"] + ", Remote=" + RemotePropertiesDictionary["Size"];
                    }
                    break;

                case "size":
                    // Check size properties.
                    if (Convert.ToInt64(LocalPropertiesDictionary["Size"]) != Convert.ToInt64(RemotePropertiesDictionary["Size"]))
                    {
                        sameFile = false;
                        diffReason = "Size, Local=" + LocalPropertiesDictionary["Size"] + ", Remote=" + RemotePropertiesDictionary["Size"];
                    }
                    break;
            }

            // An empty localAction after the branches below means nothing is queued for this item.
            string localAction = "";
            string remoteAction = "";
            // Case-only rename branch: same content but names differing in letter case. The
            // non-short-circuit & evaluates both bools, which has no side effect here. If the case
            // differs and the content also differs, the !sameFile branch handles the item instead.
            if (upperCaseLetterInPath & sameFile)
            {
                // Rename files with different case path.
                if (ConflictWinner == "latesttimestamp")
                {
                    // With identical content there is no newer copy to prefer, so in
                    // latesttimestamp mode NoTimestampConflictWinner decides.
                    diffReason = diffReason + ", NoTimestampConflictWinner=" + NoTimestampConflictWinner;
                    if (NoTimestampConflictWinner == "local")
                    {
                        if (ConflictHandling == "rename")
                        {
                            localAction = "upload";
                            remoteAction = "rename";
                        }
                        else if (ConflictHandling == "overwrite")
                        {
                            localAction = "upload";
                            // Here overwrite deletes the remote object rather than doing nothing,
                            // because the upload goes to the key with the local letter case; S3
                            // keys are case-sensitive, so the old-case key would otherwise remain
                            // beside it.
                            remoteAction = "delete";
                        }
                        else
                        {
                            // No action is set on this path, so the queueing step at the end skips
                            // the item; ExitCode -1 also stops queueing for every later item.
                            errorString = "***Error, a conflict exists. Use the ConflictHandling parameter to determine how to resolve the conflict." + "  LocalFile=" + LocalPath + "  RemoteFile=" + KeyName + "  DiffReason=" + diffReason;
                            WriteToLog(errorString, MinVerbosity: 1);
                            WriteToLog("Canceling sync.", MinVerbosity: 1);
                            ExitCode = -1;
                        }
                    }
                    else if (NoTimestampConflictWinner == "s3")
                    {
                        if (ConflictHandling == "rename")
                        {
                            localAction = "rename";
                            // S3 wins: the object is downloaded under its own key while the local
                            // file with the other letter case is renamed or deleted.
                            remoteAction = "download";
                        }
                        else if (ConflictHandling == "overwrite")
                        {
                            localAction = "delete";
                            remoteAction = "download";
                        }
                        else
                        {
                            errorString = "***Error, a conflict exists. Use the ConflictHandling parameter to determine how to resolve the conflict." + "  LocalFile=" + LocalPath + "  RemoteFile=" + KeyName + "  DiffReason=" + diffReason;
                            WriteToLog(errorString, MinVerbosity: 1);
                            WriteToLog("Canceling sync.", MinVerbosity: 1);
                            ExitCode = -1;
                        }
                    }
                    else
                    {
                        errorString = "***Error, a conflict exists. Use the NoTimestampConflictWinner parameter to determine how to resolve the conflict." + "  LocalFile=" + LocalPath + "  RemoteFile=" + KeyName + "  DiffReason=" + diffReason;
                        WriteToLog(errorString, MinVerbosity: 1);
                        WriteToLog("Canceling sync.", MinVerbosity: 1);
                        ExitCode = -1;
                    }
                }
                else if (ConflictWinner == "local")
                {
                    // A fixed winner ignores timestamps; only the value of ConflictWinner is
                    // appended to the reason.
                    diffReason = diffReason + ", ConflictWinner=" + ConflictWinner;
                    if (ConflictHandling == "rename")
                    {
                        localAction = "upload";
                        remoteAction = "rename";
                    }
                    else if (ConflictHandling == "overwrite")
                    {
                        localAction = "upload";
                        remoteAction = "delete";
                    }
                    else
                    {
                        errorString = "***Error, a conflict exists. Use the ConflictHandling parameter to determine how to resolve the conflict." + "  LocalFile=" + LocalPath + "  RemoteFile=" + KeyName + "  DiffReason=" + diffReason;
                        WriteToLog(errorString, MinVerbosity: 1);
                        WriteToLog("Canceling sync.", MinVerbosity: 1);
                        ExitCode = -1;
                    }
                }
                else if (ConflictWinner == "s3")
                {
                    // A ConflictWinner other than latesttimestamp, local or s3 sets no action and
                    // logs no error, so such an item is silently left alone.
                    diffReason = diffReason + ", ConflictWinner=" + ConflictWinner;
                    if (ConflictHandling == "rename")
                    {
                        localAction = "rename";
                        remoteAction = "download";
                    }
                    else if (ConflictHandling == "overwrite")
                    {
                        localAction = "delete";
                        remoteAction = "download";
                    }
                    else
                    {
                        errorString = "***Error, a conflict exists. Use the ConflictHandling parameter to determine how to resolve the conflict." + "  LocalFile=" + LocalPath + "  RemoteFile=" + KeyName + "  DiffReason=" + diffReason;
                        WriteToLog(errorString, MinVerbosity: 1);
                        WriteToLog("Canceling sync.", MinVerbosity: 1);
                        ExitCode = -1;
                    }
                }
            }
            else if (!sameFile)
            {
                // Upload, download or conflict.
                if (ConflictWinner == "latesttimestamp")
                {
                    // Re-fetches the timestamp when it is missing or below -1 (request failed -2,
                    // ETag changed -3, folder -4); -1 and 0 are kept as they are. Only a positive
                    // result from GetLocalDateModified is stored.
                    if (!RemotePropertiesDictionary.ContainsKey("LocalDateModified") || Convert.ToInt64(RemotePropertiesDictionary["LocalDateModified"]) < -1)
                    {
                        long s3DateModified = GetLocalDateModified(KeyName);
                        if (s3DateModified > 0)
                        {
                            // The indexer adds or replaces, so this works whether or not the key
                            // was already present.
                            RemotePropertiesDictionary["LocalDateModified"] = s3DateModified;
                        }
                    }
                    if (RemotePropertiesDictionary.ContainsKey("LocalDateModified"))
                    {
                        // Only a positive timestamp counts as usable; 0 and the negative codes go
                        // to the NoTimestampConflictWinner branch.
                        if (Convert.ToInt64(RemotePropertiesDictionary["LocalDateModified"]) > 0)
                        {
                            localTimestamp = Convert.ToInt64(LocalPropertiesDictionary["Modified"]);
                            diffReason = diffReason + ", ConflictWinner=" + ConflictWinner + ", LocalDateTime=" + DateTime.FromFileTime(localTimestamp) + ", RemoteDateTime=" + DateTime.FromFileTime(Convert.ToInt64(RemotePropertiesDictionary["LocalDateModified"]));
                            // Strictly newer local wins; equal timestamps fall to S3. Example:
                            // local 200 against remote 100 gives an upload; 150 against 150,
                            // possible when ETag or size differed, gives a download.
                            if (localTimestamp > Convert.ToInt64(RemotePropertiesDictionary["LocalDateModified"]))
                            {
                                if (ConflictHandling == "rename")
                                {
                                    localAction = "upload";
                                    remoteAction = "rename";
                                }
                                else if (ConflictHandling == "overwrite")
                                {
                                    localAction = "upload";
                                    // Remote overwrite queues nothing on the S3 side; the upload
                                    // to the same key replaces the object.
                                    remoteAction = "overwrite";
                                }
                                else
                                {
                                    errorString = "***Error, a conflict exists. Use the ConflictHandling parameter to determine how to resolve the conflict." + "  LocalFile=" + LocalPath + "  RemoteFile=" + KeyName + "  DiffReason=" + diffReason;
                                    WriteToLog(errorString, MinVerbosity: 1);
                                    WriteToLog("Canceling sync.", MinVerbosity: 1);
                                    ExitCode = -1;
                                }
                            }
                            else
                            {
                                if (ConflictHandling == "rename")
                                {
                                    localAction = "rename";
                                    remoteAction = "download";
                                }
                                else if (ConflictHandling == "overwrite")
                                {
                                    // Local overwrite queues nothing locally; the download
                                    // replaces the local file in place.
                                    localAction = "overwrite";
                                    remoteAction = "download";
                                }
                                else
                                {
                                    errorString = "***Error, a conflict exists. Use the ConflictHandling parameter to determine how to resolve the conflict." + "  LocalFile=" + LocalPath + "  RemoteFile=" + KeyName + "  DiffReason=" + diffReason;
                                    WriteToLog(errorString, MinVerbosity: 1);
                                    WriteToLog("Canceling sync.", MinVerbosity: 1);
                                    ExitCode = -1;
                                }
                            }
                        }
                        else
                        {
                            // The timestamp exists but is not positive, so the same winner setting
                            // used for case-only renames decides.
                            diffReason = diffReason + ", NoTimestampConflictWinner=" + NoTimestampConflictWinner;
                            if (NoTimestampConflictWinner == "local")
                            {
                                if (ConflictHandling == "rename")
                                {
                                    localAction = "upload";
                                    remoteAction = "rename";
                                }
                                else if (ConflictHandling == "overwrite")
                                {
                                    localAction = "upload";
                                    remoteAction = "overwrite";
                                }
                                else
                                {
                                    errorString = "***Error, a conflict exists. Use the ConflictHandling parameter to determine how to resolve the conflict." + "  LocalFile=" + LocalPath + "  RemoteFile=" + KeyName + "  DiffReason=" + diffReason;
                                    WriteToLog(errorString, MinVerbosity: 1);
                                    WriteToLog("Canceling sync.", MinVerbosity: 1);
                                    ExitCode = -1;
                                }
                            }
                            else if (NoTimestampConflictWinner == "s3")
                            {
                                if (ConflictHandling == "rename")
                                {
                                    localAction = "rename";
                                    remoteAction = "download";
                                }
                                else if (ConflictHandling == "overwrite")
                                {
                                    localAction = "overwrite";
                                    remoteAction = "download";
                                }
                                else
                                {
                                    errorString = "***Error, a conflict exists. Use the ConflictHandling parameter to determine how to resolve the conflict." + "  LocalFile=" + LocalPath + "  RemoteFile=" + KeyName + "  DiffReason=" + diffReason;
                                    WriteToLog(errorString, MinVerbosity: 1);
                                    WriteToLog("Canceling sync.", MinVerbosity: 1);
                                    ExitCode = -1;
                                }
                            }
                            else
                            {
                                errorString = "***Error, a conflict exists. Use the NoTimestampConflictWinner parameter to determine how to resolve the conflict." + "  LocalFile=" + LocalPath + "  RemoteFile=" + KeyName + "  DiffReason=" + diffReason;
                                WriteToLog(errorString, MinVerbosity: 1);
                                WriteToLog("Canceling sync.", MinVerbosity: 1);
                                ExitCode = -1;
                            }
                        }
                    }
                    else
                    {
                        // No LocalDateModified at all, even after the re-fetch above, so the
                        // timestamp rule cannot apply.
                        diffReason = diffReason + ", NoTimestampConflictWinner=" + NoTimestampConflictWinner;
                        if (NoTimestampConflictWinner == "local")
                        {
                            if (ConflictHandling == "rename")
                            {
                                localAction = "upload";
                                remoteAction = "rename";
                            }
                            else if (ConflictHandling == "overwrite")
                            {
                                localAction = "upload";
                                remoteAction = "overwrite";
                            }
                            else
                            {
                                errorString = "***Error, a conflict exists. Use the ConflictHandling parameter to determine how to resolve the conflict." + "  LocalFile=" + LocalPath + "  RemoteFile=" + KeyName + "  DiffReason=" + diffReason;
                                WriteToLog(errorString, MinVerbosity: 1);
                                WriteToLog("Canceling sync.", MinVerbosity: 1);
                                ExitCode = -1;
                            }
                        }
                        else if (NoTimestampConflictWinner == "s3")
                        {
                            if (ConflictHandling == "rename")
                            {
                                localAction = "rename";
                                remoteAction = "download";
                            }
                            else if (ConflictHandling == "overwrite")
                            {
                                localAction = "overwrite";
                                remoteAction = "download";
                            }
                            else
                            {
                                errorString = "***Error, a conflict exists. Use the ConflictHandling parameter to determine how to resolve the conflict." + "  LocalFile=" + LocalPath + "  RemoteFile=" + KeyName + "  DiffReason=" + diffReason;
                                WriteToLog(errorString, MinVerbosity: 1);
                                WriteToLog("Canceling sync.", MinVerbosity: 1);
                                ExitCode = -1;
                            }
                        }
                        else
                        {
                            errorString = "***Error, a conflict exists. Use the NoTimestampConflictWinner parameter to determine how to resolve the conflict." + "  LocalFile=" + LocalPath + "  RemoteFile=" + KeyName + "  DiffReason=" + diffReason;
                            WriteToLog(errorString, MinVerbosity: 1);
                            WriteToLog("Canceling sync.", MinVerbosity: 1);
                            ExitCode = -1;
                        }
                    }
                }
                else if (ConflictWinner == "local")
                {
                    // The local copy always wins whatever the timestamps; with overwrite, the
                    // upload replaces the S3 object at the same key.
                    diffReason = diffReason + ", ConflictWinner=" + ConflictWinner;
                    if (ConflictHandling == "rename")
                    {
                        localAction = "upload";
                        remoteAction = "rename";
                    }
                    else if (ConflictHandling == "overwrite")
                    {
                        localAction = "upload";
                        remoteAction = "overwrite";
                    }
                    else
                    {
                        errorString = "***Error, a conflict exists. Use the ConflictHandling parameter to determine how to resolve the conflict." + "  LocalFile=" + LocalPath + "  RemoteFile=" + KeyName + "  DiffReason=" + diffReason;
                        WriteToLog(errorString, MinVerbosity: 1);
                        WriteToLog("Canceling sync.", MinVerbosity: 1);
                        ExitCode = -1;
                    }
                }
                else if (ConflictWinner == "s3")
                {
                    // S3 always wins; with overwrite, the download replaces the local file.
                    diffReason = diffReason + ", ConflictWinner=" + ConflictWinner;
                    if (ConflictHandling == "rename")
                    {
                        localAction = "rename";
                        remoteAction = "download";
                    }
                    else if (ConflictHandling == "overwrite")
                    {
                        localAction = "overwrite";
                        remoteAction = "download";
                    }
                    else
                    {
                        errorString = "***Error, a conflict exists. Use the ConflictHandling parameter to determine how to resolve the conflict." + "  LocalFile=" + LocalPath + "  RemoteFile=" + KeyName + "  DiffReason=" + diffReason;
                        WriteToLog(errorString, MinVerbosity: 1);
                        WriteToLog("Canceling sync.", MinVerbosity: 1);
                        ExitCode = -1;
                    }
                }
            }

            // Every branch that sets localAction also sets remoteAction, so both switches below
            // receive a value.
            if (localAction != "")
            {
                // ExitCode is shared static state; once any earlier call or the timestamp fetch
                // has set it to -1, this and every later item queue nothing.
                if (ExitCode != -1)
                {
                    // Both Adds throw ArgumentException if the dictionary already has a
                    // DiffReason, so each property dictionary may pass through here only once.
                    // Both sides record the same reason text.
                    LocalPropertiesDictionary.Add("DiffReason", diffReason);
                    RemotePropertiesDictionary.Add("DiffReason", diffReason);
                    switch (localAction)
                    {
                        case "upload":
                            // Keyed by local path; SortedDictionary.Add throws if the same path is
                            // queued twice.
                            UploadSortedDictionary.Add(LocalPath, LocalPropertiesDictionary);
                            break;

                        case "rename":
                            RenameLocalSortedDictionary.Add(LocalPath, LocalPropertiesDictionary);
                            break;

                        case "overwrite":
                            // Overwrite means the remote download replaces the file, so no local
                            // list entry is needed.
                            break;

                        case "delete":
                            DeleteLocalSortedDictionary.Add(LocalPath, LocalPropertiesDictionary);
                            break;

                        default:
                            // Each branch above sets only values handled here, so this throw is
                            // reached only if an action string is added above without a matching
                            // case.
                            throw new Exception("Invalid LocalAction.  LocalAction=" + localAction);
                    }
                    switch (remoteAction)
                    {
                        case "download":
                            // Keyed by S3 key name, with the key's own letter case.
                            DownloadSortedDictionary.Add(KeyName, RemotePropertiesDictionary);
                            break;

                        case "rename":
                            RenameRemoteSortedDictionary.Add(KeyName, RemotePropertiesDictionary);
                            break;

                        case "overwrite":
                            // Overwrite means the local upload replaces the object, so no remote
                            // list entry is needed.
                            break;

                        case "delete":
                            DeleteRemoteSortedDictionary.Add(KeyName, RemotePropertiesDictionary);
                            break;

                        default:
                            throw new Exception("Invalid RemoteAction.  RemoteAction=" + remoteAction);
                    }
                }
            }
        }

        /// <summary>
        /// Compares the current remote listing with the cached one and fills
        /// RemoteUpdatesDictionary with each differing item, its property dictionary tagged
        /// UpdateAction "added", "changed" or "deleted". A change is detected by LastModified
        /// alone, compared as text. Folders present in both are skipped, while new or vanished
        /// folders are still reported.
        /// </summary>
        private static void CompareRemoteListToRemoteCache(ref Dictionary<string, object> IncludedRemoteDictionary, ref SortedDictionary<string, object> CacheRemoteItemsSortedDictionary, ref Dictionary<string, object> RemoteUpdatesDictionary, ref Dictionary<string, object> IncludedLocalDictionary)
        {
            Dictionary<string, object> remoteListPropertiesDictionary;
            Dictionary<string, object> remoteCachePropertiesDictionary;
            foreach (KeyValuePair<string, object> remoteListKeyValuePair in IncludedRemoteDictionary)
            {
                remoteListPropertiesDictionary = (Dictionary<string, object>)remoteListKeyValuePair.Value;
                if (CacheRemoteItemsSortedDictionary.ContainsKey(remoteListKeyValuePair.Key))
                {
                    // Skip directories.
                    if (!remoteListKeyValuePair.Key.EndsWith(S3FolderDelimiter))
                    {
                        remoteCachePropertiesDictionary = (Dictionary<string, object>)CacheRemoteItemsSortedDictionary[remoteListKeyValuePair.Key];
                        // Compares textual forms, so the cached and listed values need only render
                        // identically. FixCacheValues copies the listed LastModified into cache
                        // entries with a matching ETag and Size, so such an entry compares equal
                        // here.
                        if (remoteListPropertiesDictionary["LastModified"].ToString() == remoteCachePropertiesDictionary["LastModified"].ToString())
                        {
                            // Ignore files with same last modified date.
                        }
                        else
                        {
                            // The UpdateAction tag is added to the live listing dictionary, which
                            // is also what RemoteUpdatesDictionary stores.
                            remoteListPropertiesDictionary.Add("UpdateAction", "changed");
                            RemoteUpdatesDictionary.Add(remoteListKeyValuePair.Key, remoteListPropertiesDictionary);
                        }
                    }
                }
                else
                {
                    remoteListPropertiesDictionary.Add("UpdateAction", "added");
                    RemoteUpdatesDictionary.Add(remoteListKeyValuePair.Key, remoteListPropertiesDictionary);
                }
            }
            // Keys found in the cache but not in the listing are reported as deleted, with the
            // cached properties. They cannot clash with entries added by the first loop, because
            // those keys are all in the listing.
            foreach (KeyValuePair<string, object> remoteCacheKeyValuePair in CacheRemoteItemsSortedDictionary)
            {
                remoteCachePropertiesDictionary = (Dictionary<string, object>)remoteCacheKeyValuePair.Value;
                if (!IncludedRemoteDictionary.ContainsKey(remoteCacheKeyValuePair.Key))
                {
                    remoteCachePropertiesDictionary.Add("UpdateAction", "deleted");
                    RemoteUpdatesDictionary.Add(remoteCacheKeyValuePair.Key, remoteCachePropertiesDictionary);
                }
            }
        }

        /// <summary>
        /// Local counterpart of the remote cache compare: a file counts as changed by ETag when
        /// CompareFilesBy is "etag", and by Modified ticks in every other mode. Size is not
        /// compared here, and entries missing from the listing are reported as deleted with their
        /// cached properties.
        /// </summary>
        private static void CompareLocalListToLocalCache(ref Dictionary<string, object> IncludedLocalDictionary, ref SortedDictionary<string, object> CacheLocalItemsSortedDictionary, ref Dictionary<string, object> LocalUpdatesDictionary, ref Dictionary<string, object> IncludedRemoteDictionary)
        {
            Dictionary<string, object> localListPropertiesDictionary;
            Dictionary<string, object> localCachePropertiesDictionary;
            foreach (KeyValuePair<string, object> localListKeyValuePair in IncludedLocalDictionary)
            {
                localListPropertiesDictionary = (Dictionary<string, object>)localListKeyValuePair.Value;
                if (CacheLocalItemsSortedDictionary.ContainsKey(localListKeyValuePair.Key))
                {
                    // Skip directories.
                    if (!localListKeyValuePair.Key.EndsWith(LocalFolderDelimiter))
                    {
                        localCachePropertiesDictionary = (Dictionary<string, object>)CacheLocalItemsSortedDictionary[localListKeyValuePair.Key];
                        if (CompareFilesBy == "etag")
                        {
                            // Convert.ToString renders a null value as an empty string, so two
                            // null ETags compare equal; a missing key still throws.
                            if (Convert.ToString(localListPropertiesDictionary["ETag"]) == Convert.ToString(localCachePropertiesDictionary["ETag"]))
                            {
                                // Ignore files with same ETag.
                            }
                            else
                            {
                                localListPropertiesDictionary.Add("UpdateAction", "changed");
                                LocalUpdatesDictionary.Add(localListKeyValuePair.Key, localListPropertiesDictionary);
                            }
                        }
                        else
                        {
                            // Any non-etag mode, including size, uses the FILETIME Modified value,
                            // so a file rewritten with identical content still counts as changed.
                            if (Convert.ToInt64(localListPropertiesDictionary["Modified"]) == Convert.ToInt64(localCachePropertiesDictionary["Modified"]))
                            {
                                // Ignore files with same Local DateModified.
                            }
                            else
                            {
                                localListPropertiesDictionary.Add("UpdateAction", "changed");
                                LocalUpdatesDictionary.Add(localListKeyValuePair.Key, localListPropertiesDictionary);
                            }
                        }
                    }
                }
                else
                {
                    localListPropertiesDictionary.Add("UpdateAction", "added");
                    LocalUpdatesDictionary.Add(localListKeyValuePair.Key, localListPropertiesDictionary);
                }
            }
            // Deleted items carry the cached property dictionary, which gains the UpdateAction tag
            // in place.
            foreach (KeyValuePair<string, object> localCacheKeyValuePair in CacheLocalItemsSortedDictionary)
            {
                localCachePropertiesDictionary = (Dictionary<string, object>)localCacheKeyValuePair.Value;
                if (!IncludedLocalDictionary.ContainsKey(localCacheKeyValuePair.Key))
                {
                    localCachePropertiesDictionary.Add("UpdateAction", "deleted");
                    LocalUpdatesDictionary.Add(localCacheKeyValuePair.Key, localCachePropertiesDictionary);
                }
            }
        }

        /// <summary>
        /// Fills LocalDateModified on every remote entry that lacks it, sending a HEAD request per
        /// file to read the x-amz-meta-local-date-modified header. Entries that cannot supply a
        /// real value get a code instead: -1 header missing, -2 request failed, -3 ETag changed
        /// since listing, -4 folder. CompareFiles treats any value below zero as having no
        /// timestamp. TimestampsRetrieved counts the HEAD requests and is reset at the start.
        /// </summary>
        private static void PopulateRemoteTimestampProperty(ref SortedDictionary<string, object> IncludedRemoteSortedDictionary)
        {
            TimestampsRetrieved = 0;
            CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();
            ParallelOptions parallelOptions = new ParallelOptions();
            parallelOptions.CancellationToken = cancellationTokenSource.Token;
            // At most eight HEAD requests run at once.
            parallelOptions.MaxDegreeOfParallelism = 8;
            // Each iteration writes only to its own item's property dictionary; the sorted
            // dictionary itself is only enumerated, never changed.
            Parallel.ForEach(IncludedRemoteSortedDictionary, parallelOptions, (MyKeyValuePair, MyParallelLoopState) =>
            {
                Dictionary<string, object> remoteFilePropertyDictionary = (Dictionary<string, object>)MyKeyValuePair.Value;
                if (!remoteFilePropertyDictionary.ContainsKey("LocalDateModified"))
                {
                    long localDateModifiedInAWS;
                    if (MyKeyValuePair.Key.EndsWith(S3FolderDelimiter))
                    {
                        // Folder keys get -4 without a request.
                        localDateModifiedInAWS = -4; // folder.
                    }
                    else
                    {
                        // Interlocked keeps the shared counter correct across concurrent
                        // iterations.
                        Interlocked.Increment(ref TimestampsRetrieved);

                        WriteToLog("   Getting timestamp for S3 file.   KeyName=" + MyKeyValuePair.Key, MinVerbosity: 2);

                        SprightlySoftAWS.REST RESTForAWS = new SprightlySoftAWS.REST();

                        // Head bucket object request to retrieve timestamp.
                        string AWSRequestURL;
                        string AWSRequestMethod;
                        bool Success;
                        int ErrorNumber = 0;
                        string ErrorDescription = "";
                        string LogData = "";
                        Dictionary<string, string> tempUploadHeadersDictionary = new Dictionary<string, string>();
                        int ResponseStatusCode = 0;
                        string ResponseStatusDescription = "";
                        Dictionary<string, string> ResponseHeadersDictionary = new Dictionary<string, string>();
                        string ResponseString = "";

                        AWSRequestURL = RESTForAWS.BuildS3RequestURL(UseSSL, RequestEndpoint, BucketName, MyKeyValuePair.Key, "");
                        AWSRequestMethod = "HEAD";
                        // Only the SSE-C headers are copied from the upload headers, because S3
                        // needs the customer-provided key headers to answer a HEAD on an object
                        // encrypted with such a key.
                        foreach (KeyValuePair<string, string> headerKeyValuePair in UploadHeadersDictionary)
                        {
                            if (headerKeyValuePair.Key.StartsWith("x-amz-server-side-encryption-customer"))
                            {
                                tempUploadHeadersDictionary.Add(headerKeyValuePair.Key, headerKeyValuePair.Value);
                            }
                        }
                        // The same headers dictionary is passed as the request headers and as a
                        // ref argument; the response status, headers and body come back through
                        // the ref parameters, and LogData is written only at verbosity 3.
                        Success = MakeS3Request(AWSAccessKeyId, AWSSecretAccessKey, BucketName, AWSRequestURL, AWSRequestMethod, tempUploadHeadersDictionary, "", S3ErrorRetries, ref ErrorNumber, ref ErrorDescription, ref LogData, ref tempUploadHeadersDictionary, ref ResponseStatusCode, ref ResponseStatusDescription, ref ResponseHeadersDictionary, ref ResponseString);
                        WriteToLog(LogData, MinVerbosity: 3);

                        if (Success)
                        {
                            // Check for property.  KeyName might be a directory.
                            if (ResponseHeadersDictionary.ContainsKey("x-amz-meta-local-date-modified"))
                            {
                                // S3 returns the ETag header wrapped in double quotes, so they are
                                // stripped before comparing with the listed ETag. A mismatch means
                                // the object was replaced after the listing, so its header may not
                                // match the listed content.
                                if (ResponseHeadersDictionary["ETag"].Replace("\"", "") == (string)remoteFilePropertyDictionary["ETag"])
                                {
                                    // File modified datetime.
                                    localDateModifiedInAWS = Convert.ToInt64(ResponseHeadersDictionary["x-amz-meta-local-date-modified"]);
                                }
                                else
                                {
                                    // File ETag has changed.
                                    localDateModifiedInAWS = -3;
                                }
                            }
                            else
                            {
                                // Header not found.
                                localDateModifiedInAWS = -1;
                            }
                        }
                        else
                        {
                            // Unknown error.
                            localDateModifiedInAWS = -2;
                            // Failure is logged, ExitCode is set to -1 and the loop is broken; -2
                            // is still stored for this item at the end of the body.
                            WriteToLog("***Error, getting timestamp for S3 file failed.   KeyName=" + MyKeyValuePair.Key, MinVerbosity: 1);
                            string errorString = FormatErrorData(AWSRequestURL, AWSRequestMethod, tempUploadHeadersDictionary, ResponseStatusCode, ResponseStatusDescription, ResponseHeadersDictionary, ResponseString, ErrorNumber, ErrorDescription);
                            WriteToLog(errorString, MinVerbosity: 1);
                            WriteToLog("Canceling sync.", MinVerbosity: 1);
                            ExitCode = -1;

                            // Break stops new iterations beyond this one from starting, but
                            // iterations already running, and those with lower indexes, still
                            // complete.
                            MyParallelLoopState.Break();
                        }
                    }
                    // Written once per item, and only where the key was absent at the check above.
                    remoteFilePropertyDictionary.Add("LocalDateModified", localDateModifiedInAWS);
                }
            });
        }

        /// <summary>
        /// Reuses cached remote properties for listed objects that have not changed since caching,
        /// judged by exact string equality of both LastModified and ETag. Only positive
        /// LocalDateModified values and any MultipartETag are copied, so items with cached error
        /// codes still get a fresh HEAD in PopulateRemoteTimestampProperty, which skips entries
        /// that already have LocalDateModified. The loop variable walks the current listing, not
        /// the cache.
        /// </summary>
        private static void PopulateRemotePropertiesFromCache(ref SortedDictionary<string, object> CacheRemoteItemsSortedDictionary, ref SortedDictionary<string, object> IncludedRemoteSortedDictionary)
        {
            Dictionary<string, object> remoteCachePropertiesDictionary;
            Dictionary<string, object> remoteFilePropertiesDictionary;
            foreach (KeyValuePair<string, object> remoteCacheKeyValuePair in IncludedRemoteSortedDictionary)
            {
                if (CacheRemoteItemsSortedDictionary.ContainsKey(remoteCacheKeyValuePair.Key))
                {
                    remoteCachePropertiesDictionary = (Dictionary<string, object>)CacheRemoteItemsSortedDictionary[remoteCacheKeyValuePair.Key];
                    remoteFilePropertiesDictionary = (Dictionary<string, object>)remoteCacheKeyValuePair.Value;
                    // Both values are cast to string, so each must be a string or null in both
                    // dictionaries for the cast to succeed.
                    if ((string)remoteCachePropertiesDictionary["LastModified"] == (string)remoteFilePropertiesDictionary["LastModified"] && (string)remoteCachePropertiesDictionary["ETag"] == (string)remoteFilePropertiesDictionary["ETag"])
                    {
                        if (remoteCachePropertiesDictionary.ContainsKey("LocalDateModified"))
                        {
                            if (Convert.ToInt64(remoteCachePropertiesDictionary["LocalDateModified"]) > 0)
                            {
                                // Add throws if the listing entry already has LocalDateModified,
                                // so this is expected to run before the timestamp fetch fills it.
                                remoteFilePropertiesDictionary.Add("LocalDateModified", remoteCachePropertiesDictionary["LocalDateModified"]);
                            }
                        }
                        if (remoteCachePropertiesDictionary.ContainsKey("MultipartETag"))
                        {
                            // Carried over so CompareFiles can detect a multipart upload even
                            // though the listed ETag alone does not say so.
                            remoteFilePropertiesDictionary.Add("MultipartETag", remoteCachePropertiesDictionary["MultipartETag"]);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Lets an unchanged local file keep its cached ETag: when Modified ticks and Size both
        /// equal the cached values, the cached ETag is copied in, but only if the listed entry has
        /// none. Directories and files not in the cache are left alone.
        /// </summary>
        private static void PopulateLocalPropertiesFromCache(ref SortedDictionary<string, object> CacheLocalItemsSortedDictionary, ref SortedDictionary<string, object> IncludedLocalSortedDictionary)
        {
            Dictionary<string, object> localCachePropertiesDictionary;
            Dictionary<string, object> localFilePropertiesDictionary;
            foreach (KeyValuePair<string, object> localFileKeyValuePair in IncludedLocalSortedDictionary)
            {
                // Ignore directories.
                if (!localFileKeyValuePair.Key.EndsWith(LocalFolderDelimiter))
                {
                    if (CacheLocalItemsSortedDictionary.ContainsKey(localFileKeyValuePair.Key))
                    {
                        localCachePropertiesDictionary = (Dictionary<string, object>)CacheLocalItemsSortedDictionary[localFileKeyValuePair.Key];
                        localFilePropertiesDictionary = (Dictionary<string, object>)localFileKeyValuePair.Value;
                        // Both Modified and Size must match; a file touched without a content
                        // change still loses its cached ETag.
                        if (Convert.ToInt64(localCachePropertiesDictionary["Modified"]) == Convert.ToInt64(localFilePropertiesDictionary["Modified"]) && Convert.ToInt64(localCachePropertiesDictionary["Size"]) == Convert.ToInt64(localFilePropertiesDictionary["Size"]))
                        {
                            if (localCachePropertiesDictionary.ContainsKey("ETag") && !localFilePropertiesDictionary.ContainsKey("ETag"))
                            {
                                localFilePropertiesDictionary.Add("ETag", localCachePropertiesDictionary["ETag"]);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Only cache entries that carry both ETag and Size, and whose values equal the listed ETag
        /// and Size, are updated; the two local dictionaries are not read or changed here.
        /// </summary>
        private static void FixCacheValues(ref SortedDictionary<string, object> CacheRemoteItemsSortedDictionary, ref SortedDictionary<string, object> IncludedRemoteSortedDictionary, ref SortedDictionary<string, object> CacheLocalItemsSortedDictionary, ref SortedDictionary<string, object> IncludedLocalSortedDictionary)
        {
            // The cache holds the LastModified of the upload answer for items this program uploaded, S3 lists its own.
            // Take the listed LastModified when the object is the same, so it is not seen as changed.
            Dictionary<string, object> remoteCachePropertiesDictionary;
            Dictionary<string, object> remoteListPropertiesDictionary;
            foreach (KeyValuePair<string, object> remoteCacheKeyValuePair in CacheRemoteItemsSortedDictionary)
            {
                if (IncludedRemoteSortedDictionary.ContainsKey(remoteCacheKeyValuePair.Key))
                {
                    remoteCachePropertiesDictionary = (Dictionary<string, object>)remoteCacheKeyValuePair.Value;
                    remoteListPropertiesDictionary = (Dictionary<string, object>)IncludedRemoteSortedDictionary[remoteCacheKeyValuePair.Key];
                    if (remoteCachePropertiesDictionary.ContainsKey("ETag") && remoteCachePropertiesDictionary.ContainsKey("Size") &&
                        Convert.ToString(remoteCachePropertiesDictionary["ETag"]) == Convert.ToString(remoteListPropertiesDictionary["ETag"]) &&
                        Convert.ToInt64(remoteCachePropertiesDictionary["Size"]) == Convert.ToInt64(remoteListPropertiesDictionary["Size"]))
                    {
                        // Replaces the value inside the shared cache dictionary in place, so
                        // callers holding the cache see the listed LastModified.
                        remoteCachePropertiesDictionary["LastModified"] = remoteListPropertiesDictionary["LastModified"];
                    }
                }
            }
        }
    }
}
