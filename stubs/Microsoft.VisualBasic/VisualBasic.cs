// Stand-in for the parts of Microsoft.VisualBasic.dll that S3 Sync calls. Debian's Mono ships no
// run-time Microsoft.VisualBasic assembly and no registry serves one, so this small assembly takes
// its place. On this platform the recycle bin is the freedesktop.org Trash:
// $XDG_DATA_HOME/Trash (by default ~/.local/share/Trash), with the item under files/ and
// info/NAME.trashinfo holding its original Path and DeletionDate.
using System;
using System.IO;
using System.Text;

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

            // Reserve a free name by creating its .trashinfo file first, as the specification asks.
            string baseName = Path.GetFileName(path);
            string name = baseName;
            FileStream info = null;
            for (int counter = 2; info == null; counter++)
            {
                try
                {
                    if (!File.Exists(Path.Combine(filesFolder, name)) && !Directory.Exists(Path.Combine(filesFolder, name)))
                    {
                        info = new FileStream(Path.Combine(infoFolder, name + ".trashinfo"), FileMode.CreateNew);
                    }
                }
                catch (IOException)
                {
                }
                if (info == null)
                {
                    name = baseName + "." + counter;
                }
            }
            string text = "[Trash Info]\nPath=" + Uri.EscapeUriString(path) + "\nDeletionDate=" + DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss") + "\n";
            byte[] data = Encoding.UTF8.GetBytes(text);
            info.Write(data, 0, data.Length);
            info.Close();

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
