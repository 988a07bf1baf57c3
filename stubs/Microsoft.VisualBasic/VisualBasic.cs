// Stand-in for the parts of Microsoft.VisualBasic.dll that S3 Sync calls. Debian's Mono ships no
// run-time Microsoft.VisualBasic assembly and no registry serves one, so this small assembly takes
// its place. On this platform the recycle bin is the freedesktop.org Trash:
// $XDG_DATA_HOME/Trash (by default ~/.local/share/Trash), with the item under files/ and
// info/NAME.trashinfo holding its original Path and DeletionDate.
using System;
using System.IO;

namespace Microsoft.VisualBasic
{
    public enum DateInterval
    {
        Day
    }

    public static class DateAndTime
    {
        // Number of whole days from Date1 to Date2.
        public static long DateDiff(DateInterval Interval, DateTime Date1, DateTime Date2)
        {
            return (long)(Date2 - Date1).TotalDays;
        }
    }
}

namespace Microsoft.VisualBasic.FileIO
{
    public enum UIOption
    {
        OnlyErrorDialogs
    }

    public enum RecycleOption
    {
        SendToRecycleBin
    }

    public static class FileSystem
    {
        public static void DeleteFile(string file, UIOption showUI, RecycleOption recycle)
        {
            if (!File.Exists(file))
            {
                throw new FileNotFoundException("Could not find file '" + file + "'.", file);
            }
            MoveToTrash(Path.GetFullPath(file), false);
        }

        public static void DeleteDirectory(string directory, UIOption showUI, RecycleOption recycle)
        {
            if (!Directory.Exists(directory))
            {
                throw new DirectoryNotFoundException("Could not find a part of the path '" + directory + "'.");
            }
            MoveToTrash(Path.GetFullPath(directory).TrimEnd('/'), true);
        }

        static void MoveToTrash(string path, bool isDirectory)
        {
            string dataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            if (string.IsNullOrEmpty(dataHome))
            {
                dataHome = Path.Combine(Environment.GetEnvironmentVariable("HOME") ?? "", ".local/share");
            }
            string trash = Path.Combine(dataHome, "Trash");
            string filesFolder = Path.Combine(trash, "files");
            string infoFolder = Path.Combine(trash, "info");
            Directory.CreateDirectory(filesFolder);
            Directory.CreateDirectory(infoFolder);

            // A name not yet used in files/ or info/, with ".2", ".3" ... appended when needed.
            string baseName = Path.GetFileName(path);
            string name = baseName;
            for (int counter = 2; File.Exists(Path.Combine(filesFolder, name)) || Directory.Exists(Path.Combine(filesFolder, name)) || File.Exists(Path.Combine(infoFolder, name + ".trashinfo")); counter++)
            {
                name = baseName + "." + counter;
            }
            File.WriteAllText(Path.Combine(infoFolder, name + ".trashinfo"), "[Trash Info]\nPath=" + Uri.EscapeUriString(path) + "\nDeletionDate=" + DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss") + "\n");

            try
            {
                if (isDirectory)
                {
                    Directory.Move(path, Path.Combine(filesFolder, name));
                }
                else
                {
                    File.Move(path, Path.Combine(filesFolder, name));
                }
            }
            catch
            {
                File.Delete(Path.Combine(infoFolder, name + ".trashinfo"));
                throw;
            }
        }
    }
}
