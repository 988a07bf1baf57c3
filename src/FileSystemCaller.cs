/*
 * Routes each file and directory operation to either the AlphaFS library
 * (Alphaleonis.Win32.Filesystem) or System.IO, choosing anew on every call. Every public method
 * applies the same test: AlphaFS is used only when the constructor enabled it and a path
 * argument's length reaches MaxPath; otherwise the System.IO equivalent runs with the same
 * arguments. The class keeps no state beyond those two fields, so calls need no particular order
 * and each one queries the filesystem afresh. The two recycle-bin deletes go through
 * Microsoft.VisualBasic.FileIO in both branches and differ only in whether the path is shortened
 * first.
 */
using Alphaleonis.Win32.Filesystem;

namespace S3Sync
{
    /// <summary>
    /// Both fields are fixed once constructed: UseWin32 is written only by the constructor and
    /// MaxPath is never written.
    /// </summary>
    public class FileSystemCaller
    {

        /// <summary>
        /// When false, every method takes the System.IO branch whatever the path length.
        /// </summary>
        private bool UseWin32 = false;
        /// <summary>
        /// Threshold in characters, compared with &gt;=: with the flag on, a 247-character path
        /// still uses System.IO while a 248-character one switches to AlphaFS. Length is measured
        /// on the string exactly as passed, so a short relative path that expands to a long
        /// absolute one stays on System.IO.
        /// </summary>
        private short MaxPath = 248;

        /// <summary>
        /// The flag is the only setting callers control; the threshold cannot be changed from
        /// outside.
        /// </summary>
        public FileSystemCaller(bool AllowWin32)
        {
            UseWin32 = AllowWin32;
        }

        public System.Boolean FileExists(System.String path)
        {
            // The non-short-circuit & reads path.Length even when UseWin32 is false, so a null
            // path throws NullReferenceException here before either library is reached; every
            // method below behaves the same way.
            if (path.Length >= MaxPath & UseWin32)
            {
                return Alphaleonis.Win32.Filesystem.File.Exists(path);
            }
            else
            {
                return System.IO.File.Exists(path);
            }
        }

        public bool DirectoryExists(System.String path)
        {
            if (path.Length >= MaxPath & UseWin32)
            {
                return Alphaleonis.Win32.Filesystem.Directory.Exists(path);
            }
            else
            {
                return System.IO.Directory.Exists(path);
            }
        }

        /// <summary>
        /// On the System.IO branch, missing parent directories are created as well, and an existing
        /// directory is left as it is without error.
        /// </summary>
        public void CreateDirectory(System.String path)
        {
            if (path.Length >= MaxPath & UseWin32)
            {
                Alphaleonis.Win32.Filesystem.Directory.CreateDirectory(path);
            }
            else
            {
                System.IO.Directory.CreateDirectory(path);
            }
        }

        /// <summary>
        /// Returns only the root portion, such as the drive, of the path rather than its immediate
        /// parent.
        /// </summary>
        public System.String GetDirectoryRoot(System.String path)
        {
            if (path.Length >= MaxPath & UseWin32)
            {
                return Alphaleonis.Win32.Filesystem.Directory.GetDirectoryRoot(path);
            }
            else
            {
                return System.IO.Directory.GetDirectoryRoot(path);
            }
        }

        /// <summary>
        /// A new DirectoryInfo is built per call; a relative path is resolved against the process's
        /// current directory, and the directory need not exist for a name to be returned.
        /// </summary>
        public string DirectoryInfoFullName(string path)
        {
            if (path.Length >= MaxPath & UseWin32)
            {
                Alphaleonis.Win32.Filesystem.DirectoryInfo _DirInfo = new Alphaleonis.Win32.Filesystem.DirectoryInfo(path);
                return _DirInfo.FullName;
            }
            else
            {
                System.IO.DirectoryInfo _DirInfo = new System.IO.DirectoryInfo(path);
                return _DirInfo.FullName;
            }
        }

       /// <summary>
       /// On the System.IO branch a relative path yields an empty root, so callers should not
       /// assume a drive is present.
       /// </summary>
       public System.String GetPathRoot(System.String path)
        {
            if (path.Length >= MaxPath & UseWin32)
            {
                return Alphaleonis.Win32.Filesystem.Path.GetPathRoot(path);
            }
            else
            {
                return System.IO.Path.GetPathRoot(path);
            }
        }

        /// <summary>
        /// For a path that is itself a root, System.IO returns null here rather than an empty
        /// string.
        /// </summary>
        public System.String GetDirectoryName(System.String path)
        {
            if (path.Length >= MaxPath & UseWin32)
            {
                return Alphaleonis.Win32.Filesystem.Path.GetDirectoryName(path);
            }
            else
            {
                return System.IO.Path.GetDirectoryName(path);
            }
        }

        public void FileDelete(System.String path)
        {
            if (path.Length >= MaxPath & UseWin32)
            {
                 Alphaleonis.Win32.Filesystem.File.Delete(path);
            }
            else
            {
                 System.IO.File.Delete(path);
            }

        }


        public void FileMove(System.String sourcepath, System.String destinationpath)
        {
            // The switch happens when either path is long, so a 100-character source moved to a
            // 300-character destination still goes through AlphaFS. The | also reads both lengths,
            // so a null in either argument throws.
            if ((sourcepath.Length >= MaxPath | destinationpath.Length >= MaxPath) & UseWin32)
            {
                Alphaleonis.Win32.Filesystem.File.Move(sourcepath, destinationpath);
            }
            else
            {
                System.IO.File.Move(sourcepath, destinationpath);
            }
        }

        /// <summary>
        /// The returned extension includes its leading period and is empty when the name has none.
        /// </summary>
        public System.String GetExtension(System.String path)
        {
            if (path.Length >= MaxPath & UseWin32)
            {
                return Alphaleonis.Win32.Filesystem.Path.GetExtension(path);
            }
            else
            {
                return System.IO.Path.GetExtension(path);
            }
        }

        /// <summary>
        /// Each call builds a fresh FileInfo, so the length reflects the file at this moment; on
        /// the System.IO branch a missing file makes Length throw FileNotFoundException.
        /// </summary>
        public System.Int64  FileInfoLength(System.String path)
        {
            if (path.Length >= MaxPath & UseWin32)
            {
                Alphaleonis.Win32.Filesystem.FileInfo fileInfo = new Alphaleonis.Win32.Filesystem.FileInfo(path);
                return fileInfo.Length;
            }
            else
            {
                System.IO.FileInfo fileInfo = new System.IO.FileInfo(path);
                return fileInfo.Length;
            }
        }

       /// <summary>
       /// LastWriteTime is in local time, not UTC, on both branches.
       /// </summary>
       public System.DateTime FileInfoLastWriteTime(System.String path)
        {
            if (path.Length >= MaxPath & UseWin32)
            {
                Alphaleonis.Win32.Filesystem.FileInfo fileInfo = new Alphaleonis.Win32.Filesystem.FileInfo(path);
                return fileInfo.LastWriteTime;
            }
            else
            {
                System.IO.FileInfo fileInfo = new System.IO.FileInfo(path);
                return fileInfo.LastWriteTime;
            }
        }

        public System.DateTime  FileInfoCreationTime(System.String path)
        {
            if (path.Length >= MaxPath & UseWin32)
            {
                Alphaleonis.Win32.Filesystem.FileInfo fileInfo = new Alphaleonis.Win32.Filesystem.FileInfo(path);
                return fileInfo.CreationTime;
            }
            else
            {
                System.IO.FileInfo fileInfo = new System.IO.FileInfo(path);
                return fileInfo.CreationTime;
            }
        }

       /// <summary>
       /// Writes the timestamp straight to the file on disk through a throwaway FileInfo; the value
       /// is interpreted as local time.
       /// </summary>
       public void FileInfoSetLastWriteTime(System.String path, System.DateTime LastWriteTime)
        {
            if (path.Length >= MaxPath & UseWin32)
            {
                Alphaleonis.Win32.Filesystem.FileInfo fileInfo = new Alphaleonis.Win32.Filesystem.FileInfo(path);
                fileInfo.LastWriteTime = LastWriteTime;
            }
            else
            {
                System.IO.FileInfo fileInfo = new System.IO.FileInfo(path);
                fileInfo.LastWriteTime = LastWriteTime;
            }
        }

       /// <summary>
       /// Same pattern as the write-time setter, applied to the creation time.
       /// </summary>
       public void FileInfoSetCreationTime(System.String path, System.DateTime CreationTime)
        {
            if (path.Length >= MaxPath & UseWin32)
            {
                Alphaleonis.Win32.Filesystem.FileInfo fileInfo = new Alphaleonis.Win32.Filesystem.FileInfo(path);
                fileInfo.CreationTime = CreationTime;
            }
            else
            {
                System.IO.FileInfo fileInfo = new System.IO.FileInfo(path);
                fileInfo.CreationTime = CreationTime;
            }
        }

        /// <summary>
        /// Returns full paths of the files directly inside the directory; subdirectories are not
        /// searched.
        /// </summary>
        public System.String[] GetFiles(System.String path)
        {
            if (path.Length >= MaxPath & UseWin32)
            {
                return Alphaleonis.Win32.Filesystem.Directory.GetFiles(path);
            }
            else
            {
                return System.IO.Directory.GetFiles(path);
            }
        }

       /// <summary>
       /// Lists immediate subdirectories only, as full paths.
       /// </summary>
       public System.String[] GetDirectories(System.String path)
        {
            if (path.Length >= MaxPath & UseWin32)
            {
                return Alphaleonis.Win32.Filesystem.Directory.GetDirectories(path);
            }
            else
            {
                return System.IO.Directory.GetDirectories(path);
            }
        }

       public System.String PathCombine(System.String path1, System.String path2)
        {
            // Either argument being long selects AlphaFS. If path2 is rooted, the combined result
            // is just path2.
            if ((path1.Length >= MaxPath | path2.Length >= MaxPath) & UseWin32)
            {
                return Alphaleonis.Win32.Filesystem.Path.Combine(path1, path2);
            }
            else
            {
                return System.IO.Path.Combine(path1, path2);
            }
        }

       public System.DateTime DirectoryInfoLastWriteTime(System.String path)
        {
            if (path.Length >= MaxPath & UseWin32)
            {
                Alphaleonis.Win32.Filesystem.DirectoryInfo fileInfo = new Alphaleonis.Win32.Filesystem.DirectoryInfo(path);
                return fileInfo.LastWriteTime;
            }
            else
            {
                System.IO.DirectoryInfo fileInfo = new System.IO.DirectoryInfo(path);
                return fileInfo.LastWriteTime;
            }
        }

        public System.DateTime DirectoryInfoCreationTime(System.String path)
        {
            if (path.Length >= MaxPath & UseWin32)
            {
                Alphaleonis.Win32.Filesystem.DirectoryInfo fileInfo = new Alphaleonis.Win32.Filesystem.DirectoryInfo(path);
                return fileInfo.CreationTime;
            }
            else
            {
                System.IO.DirectoryInfo fileInfo = new System.IO.DirectoryInfo(path);
                return fileInfo.CreationTime;
            }
        }

       /// <summary>
       /// Non-recursive: on the System.IO branch a directory that still holds entries makes this
       /// throw IOException.
       /// </summary>
       public void DirectoryDelete(System.String path)
        {
            if (path.Length >= MaxPath & UseWin32)
            {
                Alphaleonis.Win32.Filesystem.Directory.Delete(path);
            }
            else
            {
                System.IO.Directory.Delete(path);
            }
        }

       public void DirectoryMove(System.String sourcepath, System.String destinationpath)
        {
            // Uses the same either-path-long rule as FileMove.
            if ((sourcepath.Length >= MaxPath | destinationpath.Length >= MaxPath) & UseWin32)
            {
                Alphaleonis.Win32.Filesystem.Directory.Move(sourcepath, destinationpath);
            }
            else
            {
                System.IO.Directory.Move(sourcepath, destinationpath);
            }
        }

       /// <summary>
       /// GetParent returns null for a root directory, so reading FullName then throws
       /// NullReferenceException instead of returning an empty string.
       /// </summary>
       public System.String GetParentFullName(System.String path)
        {
            if (path.Length >= MaxPath & UseWin32)
            {
                return Alphaleonis.Win32.Filesystem.Directory.GetParent(path).FullName;
            }
            else
            {
                return System.IO.Directory.GetParent(path).FullName;
            }
        }

        public void FileDeleteToRecycle(System.String path)
        {
            if (path.Length >= MaxPath & UseWin32)
            {
                // GetShort83Path turns the long path into its 8.3 short form, and only that
                // shorter string is handed to DeleteFile. OnlyErrorDialogs means a failure can
                // show a dialog to the user.
                Microsoft.VisualBasic.FileIO.FileSystem.DeleteFile(Alphaleonis.Win32.Filesystem.Path.GetShort83Path(path), Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs, Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin);
            }
            else
            {
                Microsoft.VisualBasic.FileIO.FileSystem.DeleteFile(path, Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs, Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin);
            }

        }

        /// <summary>
        /// Mirrors FileDeleteToRecycle for directories: the long-path branch also passes the 8.3
        /// short form, and the file goes to the recycle bin rather than being removed outright.
        /// </summary>
        public void DirectoryDeleteToRecycle(System.String path)
        {
            if (path.Length >= MaxPath & UseWin32)
            {
                Microsoft.VisualBasic.FileIO.FileSystem.DeleteDirectory(Alphaleonis.Win32.Filesystem.Path.GetShort83Path(path), Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs, Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin);
            }
            else
            {
                Microsoft.VisualBasic.FileIO.FileSystem.DeleteDirectory(path, Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs, Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin);
            }
        }

    }

}
