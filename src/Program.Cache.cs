/*
 * Saves and reloads snapshots of the remote S3 folder and the local folder as JSON cache files
 * under the user's local application data. It also reads object metadata from S3 with HEAD
 * requests. Each cache file name comes from the bucket and prefix, or from the local path:
 * characters that are illegal in file names become underscores, and the name is trimmed from the
 * left so the full path stays within 259 characters. The save methods wrap the current item
 * dictionary with settings and timestamps, then write formatted JSON. The load methods parse it
 * back, drop per-run keys and return false on any parse failure. The name builders read the
 * CachePath field, so it must be set before any save or load.
 */
using SprightlySoftAWS;
using ServiceStack.Text;
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Globalization;
using System.Web;
using System.Web.UI;
using System.Web.Script.Serialization;
using System.Security.Cryptography;
using System.Web.UI.WebControls;
using System.Xml.Linq;
using System.Linq;
using Alphaleonis.Win32.Filesystem;


namespace S3Sync
{
    partial class Program
    {
        static string ReadFileData(string FileName)
        {
            // A missing file yields an empty string, which the load methods pass straight to the
            // JSON parser; any exception there marks the cache invalid.
            string FileData = "";
            if (System.IO.File.Exists(FileName))
            {
                // OpenText detects the byte order mark, so the UTF-16 text that WriteFileData
                // writes is read back correctly.
                StreamReader file = System.IO.File.OpenText(FileName);
                FileData = file.ReadToEnd();
                file.Close();
            }
            return FileData;
        }

        static void WriteFileData(string FileName, string FileData)
        {
            // Creates the cache folder on first use, since StreamWriter cannot create missing
            // parent directories.
            string Directory = System.IO.Path.GetDirectoryName(FileName);
            if (!System.IO.Directory.Exists(Directory))
            {
                System.IO.Directory.CreateDirectory(Directory);
            }
            // false means overwrite, not append, so each save replaces the whole file;
            // Encoding.Unicode writes UTF-16LE with a byte order mark.
            StreamWriter file = new StreamWriter(FileName, false, Encoding.Unicode);
            file.WriteLine(FileData);
            file.Close();
        }

        //Get the path to the folder where our CacheFileName will be written.
        //    This path is dependant on the user's personal profile.
        static string CacheGetFolderPath()
        {
            // LocalApplicationData is per user, so each Windows account keeps its own caches.
            string CachePath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData);
            CachePath = System.IO.Path.Combine(CachePath, "SprightlySoft");
            CachePath = System.IO.Path.Combine(CachePath, "S3Sync");
            return CachePath;
        }

        //    This path is dependant on the user's profile path, and cannot be hardcoded.
        static string CacheGetFullRemoteFilePath()
        {
            // Swaps every character that is illegal in a Windows file name for an underscore, so
            // the whole prefix becomes one file name; bucket "b" with prefix "photos/2020/" gives
            // "b_photos_2020_.cache".
            string S3FolderPathSimple = S3FolderKeyName;
            S3FolderPathSimple = S3FolderPathSimple.Replace("/", "_");
            S3FolderPathSimple = S3FolderPathSimple.Replace("\\", "_");
            S3FolderPathSimple = S3FolderPathSimple.Replace(":", "_");
            S3FolderPathSimple = S3FolderPathSimple.Replace("*", "_");
            S3FolderPathSimple = S3FolderPathSimple.Replace("?", "_");
            S3FolderPathSimple = S3FolderPathSimple.Replace("\"", "_");
            S3FolderPathSimple = S3FolderPathSimple.Replace(">", "_");
            S3FolderPathSimple = S3FolderPathSimple.Replace("<", "_");
            S3FolderPathSimple = S3FolderPathSimple.Replace("|", "_");
            string CacheFileName = BucketName + "_" + S3FolderPathSimple;
            CacheFileName += ".cache";

            //Combine is limited to 260 characters Win32 path length.
            //If this current length is too long, truncate from the left keeping the last maximum allowed characters.
            //There will be potential collisions, but this is very unlikely.
            string CacheRootPath = CachePath;
            string FullFilePathName = System.IO.Path.Combine(CacheRootPath, CacheFileName);
            // The full length is root + 1 separator + bucket + 1 underscore + prefix + 6 for
            // ".cache", which is where the 8 below comes from.
            if (FullFilePathName.Length > 259)
            {
                // Drops the excess from the front of the prefix only, keeping the bucket name; for
                // example root 40, bucket 10 and prefix 220 give 278 characters, so 19 are cut and
                // the path becomes exactly 259.
                CacheFileName = BucketName + "_" + S3FolderPathSimple.Substring((CacheRootPath.Length + BucketName.Length + S3FolderPathSimple.Length + 8) - 259) + ".cache";
                FullFilePathName = System.IO.Path.Combine(CacheRootPath, CacheFileName);
            }
            return FullFilePathName;
        }

        //    This path is dependant on the user's profile path, and cannot be hardcoded.
        static string CacheGetFullLocalFilePath()
        {
            // Built from the local folder path alone, so two runs against the same folder share
            // one cache file even if their remote targets differ.
            string CacheFileName;
            CacheFileName = LocalFolderPath;
            // Colons and both slash kinds become underscores, so "C:\Data\Docs" becomes
            // "C__Data_Docs.cache".
            CacheFileName = CacheFileName.Replace(":", "_");
            CacheFileName = CacheFileName.Replace("\\", "_");
            CacheFileName = CacheFileName.Replace("/", "_");
            CacheFileName += ".cache";
            string CacheRootPath = CachePath;
            string FullFilePathName = System.IO.Path.Combine(CacheRootPath, CacheFileName);
            //Combine is limited to 260 characters Win32 path length.
            //If this current length is too long, truncate from the left keeping the last maximum allowed characters.
            //There will be potential collisions, but this is very unlikely.
            if (FullFilePathName.Length > 259)
            {
                // Here the excess is root + 1 separator + file name - 259, and it is cut from the
                // front of the whole file name, ".cache" included in the count but kept at the
                // end.
                CacheFileName = CacheFileName.Substring((CacheRootPath.Length + CacheFileName.Length) + 1 - 259);
                FullFilePathName = System.IO.Path.Combine(CacheRootPath, CacheFileName);
            }
            return FullFilePathName;
        }

        static void CacheSaveRemote()
        {
            // An ordinal comparer gives a fixed, culture-independent key order, so the serialized
            // JSON is laid out the same way on every save.
            SortedDictionary<string, object> CacheSortedDictionary = new SortedDictionary<string, object>(StringComparer.Ordinal);
            CacheSortedDictionary.Add("BucketName", BucketName);
            CacheSortedDictionary.Add("S3FolderKeyName", S3FolderKeyName);
            CacheSortedDictionary.Add("CompareFilesBy", CompareFilesBy.ToLower());
            // Windows file time in UTC ticks; it is stored as a number here, while CacheSaveLocal
            // stores it as a string.
            CacheSortedDictionary.Add("SaveDateTime", DateTime.Now.ToFileTimeUtc());
            CacheSortedDictionary.Add("ProgramExecuteDateTime", ProgramExecuteDateTime.ToFileTimeUtc().ToString());
            // The load methods do not check this version value; they only parse the file.
            CacheSortedDictionary.Add("CacheVersion", "1");
            //CurrentState's fields must all be of type object like string in order to use the Add command.
            CacheSortedDictionary.Add("ItemList", CurrentStateRemoteDictionary);
            //Convert the SortedDictionary<string, object> to a JSON string.
            //The return JSON is not formatted to human readable, so JsvFormatter is used to format the string.
            string CacheFileData = ServiceStack.Text.JsonSerializer.SerializeToString(CacheSortedDictionary);
            // JsvFormatter indents the compact JSON; the load path parses the indented text
            // without needing to undo this.
            CacheFileData = JsvFormatter.Format(CacheFileData);
            //Write the JSON to the CacheFile
            string CacheFileFullName = CacheGetFullRemoteFilePath();
            WriteFileData(CacheFileFullName, CacheFileData);
            // Only set after the write returns; if WriteFileData throws, the previous timestamp
            // stays in place.
            CurrentStateRemoteLastWrittenDateTime = System.DateTime.Now;
        }

        static void CacheSaveLocal()
        {

            SortedDictionary<string, object> CacheSortedDictionary = new SortedDictionary<string, object>(StringComparer.Ordinal);
            // GetPathRoot equals the path only for a bare root such as "C:\". GetDirectoryName
            // returns null for a root, so calling ToLower on it would throw; that is why roots
            // store an empty string.
            if (System.IO.Path.GetPathRoot(LocalFolderPath) == LocalFolderPath)
            {
                CacheSortedDictionary.Add("LocalFolderPath", "");
            }
            else
            {
                // Stores the parent of the local folder in lower case; "C:\Data\Photos" stores
                // "c:\data".
                CacheSortedDictionary.Add("LocalFolderPath", System.IO.Path.GetDirectoryName(LocalFolderPath).ToLower());
            }
            CacheSortedDictionary.Add("CompareFilesBy", CompareFilesBy.ToLower());
            CacheSortedDictionary.Add("IncludeLocalSubFolders", IncludeLocalSubFolders.ToString());
            CacheSortedDictionary.Add("IncludeOnlyLocalFoldersRegularExpression", IncludeOnlyLocalFoldersRegularExpression.ToLower());
            CacheSortedDictionary.Add("ExcludeLocalFolders", ExcludeLocalFolders.ToLower());
            CacheSortedDictionary.Add("ExcludeLocalFoldersRegularExpression", ExcludeLocalFoldersRegularExpression.ToLower());
            CacheSortedDictionary.Add("SaveDateTime", DateTime.Now.ToFileTimeUtc().ToString());
            CacheSortedDictionary.Add("ProgramExecuteDateTime", ProgramExecuteDateTime.ToFileTimeUtc().ToString());
            CacheSortedDictionary.Add("CacheVersion", "1");
            CacheSortedDictionary.Add("ItemList", CurrentStateLocalDictionary);
            //Convert the SortedDictionary<string, object> to a JSON string.
            //The return JSON is not formatted to human readable, so JsvFormatter is used to format the string.
            string CacheFileData = ServiceStack.Text.JsonSerializer.SerializeToString(CacheSortedDictionary);
            CacheFileData = JsvFormatter.Format(CacheFileData);
            //Write the JSON to the CacheFile
            string CacheFileFullName = CacheGetFullLocalFilePath();
            WriteFileData(CacheFileFullName, CacheFileData);
            CurrentStateLocalLastWrittenDateTime = DateTime.Now;
        }

        /// <summary>
        /// Fills both ref outputs from the remote cache file and returns true, or logs and returns
        /// false on any exception. CacheRemoteItemsSortedDictionary is assigned before the item
        /// loop, so after a failure it may hold only part of the items; the returned flag is what
        /// signals validity.
        /// </summary>
        static bool CacheLoadRemote(ref Dictionary<string, object> SettingsDictionary, ref SortedDictionary<string, object> CacheRemoteItemsSortedDictionary)
        {

            bool CacheFileValid = true;
            string CacheFileFullName = CacheGetFullRemoteFilePath();
            string CacheFileData = ReadFileData(CacheFileFullName);
			// The raw file is logged at verbosity 3 before parsing, so a corrupt cache can be
			// inspected in the log.
			WriteToLog("Remote cache file:", 3);
			WriteToLog(CacheFileData, 3);
			JavaScriptSerializer js = new JavaScriptSerializer();
            try
            {
                //Parse it all out into a single dictionary.
                JsonObject CacheJsonItem = JsonObject.Parse(CacheFileData);
                // ServiceStack's JsonObject derives from Dictionary<string,string>, so each value
                // is still raw JSON text; ItemList's value is the nested object's source.
                Dictionary<string, string> CacheSettingsDictionary = CacheJsonItem;
                JsonObject ItemListJsonObject = JsonObject.Parse(CacheSettingsDictionary["ItemList"]);
                Dictionary<string, string> ItemListDictionary = ItemListJsonObject;
                CacheRemoteItemsSortedDictionary = new SortedDictionary<string, object>(StringComparer.Ordinal);
                string KeyName;
                Dictionary <string, object> PropertiesDictionary;
                foreach (KeyValuePair<string, string> ItemValue in ItemListDictionary)
                {
                    // Each item's value is itself a JSON object, parsed here into a dictionary;
                    // any other shape fails the cast, and the catch below handles it.
                    PropertiesDictionary = (Dictionary<string, object>)js.DeserializeObject(ItemValue.Value);
                    //Remove the keys so that it does not hit disk and the next save and load keeps the same.
                    if (PropertiesDictionary.ContainsKey("DiffReason"))
                    {
                        PropertiesDictionary.Remove("DiffReason");
                    }
                    if (PropertiesDictionary.ContainsKey("UpdateAction"))
                    {
                        PropertiesDictionary.Remove("UpdateAction");
                    }
                    if (PropertiesDictionary.ContainsKey("MovedFinal"))
                    {
                        PropertiesDictionary.Remove("MovedFinal");
                    }
                    KeyName = ItemValue.Key;
                    //Get rid of any spurious carriage return, line feeds, etc.
                    KeyName = KeyName.Replace("\r\n","");
                    KeyName = KeyName.Replace("\t", "");
                    // Add throws on a duplicate key; if two keys become equal after cleanup, the
                    // whole cache is treated as invalid.
                    CacheRemoteItemsSortedDictionary.Add(KeyName, PropertiesDictionary);
                }
                // A second full parse gives typed setting values; removing ItemList leaves only
                // the scalar settings such as BucketName and CacheVersion.
                SettingsDictionary = JsonSerializer.DeserializeFromString<Dictionary<string, object>>(CacheFileData);
                SettingsDictionary.Remove("ItemList");
            }
            catch (Exception e)
            {
                WriteToLog("The S3 cache is not valid. This sync run as a first time sync. Message=" + e.Message, 1);
                CacheFileValid = false;
            }
            return CacheFileValid;
        }

        /// <summary>
        /// Same flow as CacheLoadRemote but for the local cache, with extra key repair for Windows
        /// paths.
        /// </summary>
        static bool CacheLoadLocal(ref Dictionary<string, object> SettingsDictionary, ref SortedDictionary<string, object> CacheLocalItemsSortedDictionary)
        {

            bool CacheFileValid = true;
            string CacheFileFullName = CacheGetFullLocalFilePath();
            string CacheFileData = ReadFileData(CacheFileFullName);
			WriteToLog("Local cache file:", 3);
			WriteToLog(CacheFileData, 3);
			JavaScriptSerializer js = new JavaScriptSerializer();
            try
            {
                //Parse it all out into a single dictionary.
                JsonObject CacheJsonItem = JsonObject.Parse(CacheFileData);
                Dictionary<string, string> CacheSettingsDictionary = CacheJsonItem;
                JsonObject ItemListJsonObject = JsonObject.Parse(CacheSettingsDictionary["ItemList"]);
                Dictionary<string, string> ItemListDictionary = ItemListJsonObject;
                CacheLocalItemsSortedDictionary = new SortedDictionary<string, object>(StringComparer.Ordinal);
                string KeyName;
                Dictionary<string, object> PropertiesDictionary;
                foreach (KeyValuePair<string, string> ItemValue in ItemListDictionary)
                {
                    PropertiesDictionary = (Dictionary<string, object>)js.DeserializeObject(ItemValue.Value);
                    //Remove the keys so that it does not hit disk and the next save and load keeps the same.
                    if (PropertiesDictionary.ContainsKey("DiffReason"))
                    {
                        PropertiesDictionary.Remove("DiffReason");
                    }
                    if (PropertiesDictionary.ContainsKey("UpdateAction"))
                    {
                        PropertiesDictionary.Remove("UpdateAction");
                    }
                    if (PropertiesDictionary.ContainsKey("MovedFinal"))
                    {
                        PropertiesDictionary.Remove("MovedFinal");
                    }
                    KeyName = ItemValue.Key;
                    //Deal with situations where the cache file has both the old quoted keyname, and new keyname side by side. Seems to occur 1% of the time. An enigma
                    KeyName = KeyName.Replace(": \\", ":\\");
                    KeyName = KeyName.Replace("\\\\", "\\");
                    //Keep the leading double backslash of a network share path
                    if (LocalFolderPath.StartsWith("\\\\") && !KeyName.StartsWith("\\\\"))
                    {
                        // Restores the second leading backslash only when the configured folder is
                        // itself a share, giving back "\\srv\share\a.txt".
                        KeyName = "\\" + KeyName;
                    }
                    //Get rid of any spurious carriage return, line feeds, etc.
                    KeyName = KeyName.Replace("\r\n", "");
                    KeyName = KeyName.Replace("\t", "");
                    CacheLocalItemsSortedDictionary.Add(KeyName, PropertiesDictionary);
                }
                SettingsDictionary = JsonSerializer.DeserializeFromString<Dictionary<string, object>>(CacheFileData);
                SettingsDictionary.Remove("ItemList");
            }
            catch (Exception e)
            {
                WriteToLog("The local cache is not valid. This sync run as a first time sync. Message=" + e.Message, 1);
                CacheFileValid = false;
            }
            return CacheFileValid;
        }

        /// <summary>
        /// Cuts the prefix off by its length, so KeyName must start with S3FolderKeyName. With
        /// prefix "backup/", key "backup/docs/a.txt" and delimiters "/" and "\", the result is
        /// "docs\a.txt" joined onto LocalFolderPath.
        /// </summary>
        static string ConvertKeyNameToLocalPath(string KeyName)
        {
            string LocalPath;
            LocalPath = KeyName;
            LocalPath = LocalPath.Substring(S3FolderKeyName.Length);
            LocalPath = LocalPath.Replace(S3FolderDelimiter, LocalFolderDelimiter);
            LocalPath = MyFileSystemCaller.PathCombine(LocalFolderPath, LocalPath);
            return LocalPath;
        }

        /// <summary>
        /// Inverse of ConvertKeyNameToLocalPath. With LocalFolderPath "C:\Data\" and prefix
        /// "backup/", "C:\Data\docs\a.txt" becomes "docs\a.txt", then "docs/a.txt", then
        /// "backup/docs/a.txt".
        /// </summary>
        static string ConvertLocalPathToKeyName(string LocalPath)
        {
            string S3Key;
            S3Key = LocalPath;
            S3Key = S3Key.Substring(LocalFolderPath.Length);
            S3Key = S3Key.Replace(LocalFolderDelimiter, S3FolderDelimiter);
            S3Key = S3FolderKeyName + S3Key;
            return S3Key;
        }

        /// <summary>
        /// Returns the local modification time stored in the object's metadata. It returns -1 when
        /// that header is absent, and -2 when the HEAD request fails; a failure also sets ExitCode
        /// to -1.
        /// </summary>
        static Int64 GetLocalDateModified(string KeyName)
        {
            Int64 LocalDateModified;
            //Initialize the REST object.
            REST MyREST = new REST();
            //Build the REST request string 
            string RequestURL;
            RequestURL = MyREST.BuildS3RequestURL(UseSSL, RequestEndpoint, BucketName, KeyName, "");
            //Send an HTTP HEADER to S3 to get x-amz-meta-local-date-modified and convert it to a LastModifiedFileTimeLong.
            string RequestMethod = "HEAD";
            Dictionary<string, string> UploadHeadersDictionaryHEAD = new Dictionary<string, string>();
            // Only the customer-provided encryption headers are copied, because S3 requires them
            // to read metadata of objects encrypted with a customer key; other upload headers have
            // no place on a HEAD.
            foreach (KeyValuePair<string, string> UploadHeader in UploadHeadersDictionary)
            {
                if (UploadHeader.Key.StartsWith("x-amz-server-side-encryption-customer"))
                {
                    UploadHeadersDictionaryHEAD.Add(UploadHeader.Key, UploadHeader.Value);
                }
            }
            int ErrorNumber = 0;
            string ErrorDescription = "";
            string LogData = "";
            int ResponseStatusCode = 0;
            string ResponseStatusDescription = "";
            Dictionary<string, string> ResponseHttpHeadersDictionary = new Dictionary<string, string>();
            string ResponseString = "";
            bool bRequestSuccess;
            // The header dictionary is also passed by ref, so the error formatting below logs it
            // as it stands after the call.
            bRequestSuccess = MakeS3Request(AWSAccessKeyId, AWSSecretAccessKey, BucketName, RequestURL, RequestMethod, UploadHeadersDictionaryHEAD, "", S3ErrorRetries, ref ErrorNumber, ref ErrorDescription, ref LogData, ref UploadHeadersDictionaryHEAD, ref ResponseStatusCode, ref ResponseStatusDescription, ref ResponseHttpHeadersDictionary, ref ResponseString);
            WriteToLog(LogData, 3);
            if (bRequestSuccess)
            {
                if (ResponseHttpHeadersDictionary.ContainsKey("x-amz-meta-local-date-modified"))
                {
                    // Convert.ToInt64 throws on a non-numeric header value; nothing here catches
                    // that.
                    LocalDateModified = Convert.ToInt64(ResponseHttpHeadersDictionary["x-amz-meta-local-date-modified"]);
                }
                else
                {
                    LocalDateModified = -1;
                }
            }
            else
            {
                LocalDateModified = -2;
                WriteToLog("***Error, getting LocalDateModified for S3 file failed.   KeyName=" + KeyName, 1);
                string FormattedErrorData = FormatErrorData(RequestURL, RequestMethod, UploadHeadersDictionaryHEAD, ResponseStatusCode, ResponseStatusDescription, ResponseHttpHeadersDictionary, ResponseString, ErrorNumber, ErrorDescription);
                WriteToLog(FormattedErrorData, 1);
                WriteToLog("Canceling sync.", 1);
                // Setting ExitCode is how the failure reaches the rest of the program; the -2
                // return value alone does not stop the sync.
                Program.ExitCode = -1;
            }
            return LocalDateModified;
        }

        /// <summary>
        /// Always replaces the caller's dictionary with a new one, so after a failed request the
        /// caller gets an empty dictionary and ExitCode is -1.
        /// </summary>
        static void PopulateRemotePropertiesDictionary(string KeyName, ref Dictionary<string, object> PropertiesDictionary)
        {
            PropertiesDictionary = new Dictionary<string, object>();
            //Initialize the REST object.
            REST MyREST = new REST();
            //Build the REST request string 
            string RequestURL;
            RequestURL = MyREST.BuildS3RequestURL(UseSSL, RequestEndpoint, BucketName, KeyName, "");
            //Get the file properties from S3.
            string RequestMethod = "HEAD";
            Dictionary<string, string> UploadHeadersDictionaryHEAD = new Dictionary<string, string>();
            foreach (KeyValuePair<string, string> UploadHeader in UploadHeadersDictionary)
            {
                if (UploadHeader.Key.StartsWith("x-amz-server-side-encryption-customer"))
                {
                    UploadHeadersDictionaryHEAD.Add(UploadHeader.Key, UploadHeader.Value);
                }
            }
            int ErrorNumber = 0;
            string ErrorDescription = "";
            string LogData = "";
            int ResponseStatusCode = 0;
            string ResponseStatusDescription = "";
            Dictionary<string, string> ResponseHttpHeadersDictionary = new Dictionary<string, string>();
            string ResponseString = "";
            bool bRequestSuccess;
            bRequestSuccess = MakeS3Request(AWSAccessKeyId, AWSSecretAccessKey, BucketName, RequestURL, RequestMethod, UploadHeadersDictionaryHEAD, "", S3ErrorRetries, ref ErrorNumber, ref ErrorDescription, ref LogData, ref UploadHeadersDictionaryHEAD, ref ResponseStatusCode, ref ResponseStatusDescription, ref ResponseHttpHeadersDictionary, ref ResponseString);
            WriteToLog(LogData, 3);
            if (bRequestSuccess)
            {
                //Convert the Amazon S3 LastModified to Universal Sortable format.
                DateTime LocalDate;
                // Parses with a fixed en-US format so the HTTP date in Last-Modified reads the
                // same on any machine locale.
                DateTimeFormatInfo LocalDateTimeFormat = new CultureInfo("en-US", false).DateTimeFormat;
                // A missing Last-Modified, ETag or Content-Length header throws
                // KeyNotFoundException, which is not caught in this method.
                LocalDate = Convert.ToDateTime(ResponseHttpHeadersDictionary["Last-Modified"], LocalDateTimeFormat);
                // Converted to UTC before formatting, so cached remote times are comparable with
                // each other no matter the machine's time zone.
                PropertiesDictionary["LastModified"] = FormatDateISO8601(LocalDate.ToUniversalTime());
                // S3 returns the ETag wrapped in double quotes; stripping them lets it be compared
                // with bare hash strings.
                PropertiesDictionary["ETag"] = ResponseHttpHeadersDictionary["ETag"].Replace("\"", "");
                PropertiesDictionary["Size"] = Convert.ToInt64(ResponseHttpHeadersDictionary["Content-Length"]);
                // Kept only when present, so items without it have no MultipartETag key rather
                // than an empty one.
                if (ResponseHttpHeadersDictionary.ContainsKey("x-amz-meta-multipart-etag")) PropertiesDictionary["MultipartETag"] = ResponseHttpHeadersDictionary["x-amz-meta-multipart-etag"];
                if (ResponseHttpHeadersDictionary.ContainsKey("x-amz-meta-local-date-modified"))
                {
                    // Add cannot hit a duplicate here because the dictionary was created fresh at
                    // the top of the method.
                    PropertiesDictionary.Add("LocalDateModified", Convert.ToInt64(ResponseHttpHeadersDictionary["x-amz-meta-local-date-modified"]));
                }
            }
            //This should not happen unless the file was deleted after we got the initial listing.
            else
            {
                // A failure is logged with the full request and response details before the sync
                // is flagged to stop.
                WriteToLog("***Error, getting properties for S3 file failed.   KeyName=" + KeyName, 1);
                string FormattedErrorData = FormatErrorData(RequestURL, RequestMethod, UploadHeadersDictionaryHEAD, ResponseStatusCode, ResponseStatusDescription, ResponseHttpHeadersDictionary, ResponseString, ErrorNumber, ErrorDescription);
                WriteToLog(FormattedErrorData, 1);
                WriteToLog("Canceling sync.", 1);
                Program.ExitCode = -1;
            }
        }
    }
}
