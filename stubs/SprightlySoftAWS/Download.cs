// Stand-in for SprightlySoft's AWS component (which cannot be had here), written from the callers in src/.
// Downloads: DownloadOperation opens and writes the local file, Download streams the answer's body into it,
// DownloadEstimate measures the current speed.
using System;
using System.Collections.Generic;
using System.IO;

namespace SprightlySoftAWS.S3
{
    public abstract class DownloadOperation : TransferOperation
    {
        // Creates (or truncates) LocalFile, or opens it for appending; failures become ErrorNumber 1123.
        protected static FileStream OpenLocalFile(string LocalFile, bool AppendToFile)
        {
            try
            {
                return new FileStream(LocalFile, AppendToFile ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.Read);
            }
            catch (Exception ex)
            {
                throw new LocalFileException("The local file could not be opened for the download. LocalFile=" + LocalFile, ex);
            }
        }

        protected static void WriteLocalFile(FileStream File, byte[] Buffer, int Count)
        {
            try
            {
                File.Write(Buffer, 0, Count);
            }
            catch (IOException ex)
            {
                throw new LocalFileException("The local file could not be written during the download. LocalFile=" + File.Name, ex);
            }
        }
    }

    public class Download : DownloadOperation
    {
        // On a 2xx answer writes the body to LocalFile (appended when AppendToFile); other answers leave the file alone.
        public bool DownloadFile(string RequestURL, string Method, Dictionary<string, string> Headers, string LocalFile, bool AppendToFile)
        {
            return Transfer(RequestURL, Method, Headers, -1, null, (Body, ContentLength) => ReceiveBody(Body, ContentLength, LocalFile, AppendToFile));
        }

        void ReceiveBody(Stream Body, long ContentLength, string LocalFile, bool AppendToFile)
        {
            if (ContentLength >= 0) BytesTotal = ContentLength;
            byte[] Buffer = new byte[ChunkSize];
            using (FileStream File = OpenLocalFile(LocalFile, AppendToFile))
            {
                int Read;
                while ((Read = Body.Read(Buffer, 0, Buffer.Length)) > 0)
                {
                    WriteLocalFile(File, Buffer, Read);
                    Moved(Read);
                }
            }
            if (ContentLength >= 0 && BytesTransfered < ContentLength)
            {
                throw new IOException("The connection closed after " + BytesTransfered + " of " + ContentLength + " bytes.");
            }
        }
    }

    public class DownloadEstimate : Download
    {
        readonly SpeedWindow Window = new SpeedWindow();

        // The speed over the last few seconds rather than since the start.
        protected override void MeasureSpeed()
        {
            CurrentKBpsSpeed = Window.Add(Elapsed.TotalSeconds, BytesTransfered);
        }
    }
}
