// Stand-in for SprightlySoft's AWS component (which cannot be had here), written from the callers in src/.
// Uploads: UploadOperation opens the local file or part, Upload streams it as the request body,
// UploadEstimate measures the current speed.
using System;
using System.Collections.Generic;
using System.IO;

namespace SprightlySoftAWS.S3
{
    public abstract class UploadOperation : TransferOperation
    {
        // Opens LocalFile at OffsetStart; Length is the size of the inclusive range OffsetStart..OffsetEnd, or of the whole file for -1, -1.
        protected static FileStream OpenLocalFile(string LocalFile, long OffsetStart, long OffsetEnd, out long Length)
        {
            FileStream File = new FileStream(LocalFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            try
            {
                if (OffsetStart < 0 || OffsetEnd < 0)
                {
                    Length = File.Length;
                    return File;
                }
                if (OffsetEnd < OffsetStart || OffsetEnd >= File.Length) throw new IOException("The range " + OffsetStart + "-" + OffsetEnd + " is outside the file's " + File.Length + " bytes.");
                File.Seek(OffsetStart, SeekOrigin.Begin);
                Length = OffsetEnd - OffsetStart + 1;
                return File;
            }
            catch
            {
                File.Dispose();
                throw;
            }
        }
    }

    public class Upload : UploadOperation
    {
        // Sends LocalFile, or its inclusive byte range OffsetStart..OffsetEnd (-1, -1 for the whole file), as the body; true for a 2xx answer.
        public bool UploadFile(string RequestURL, string Method, Dictionary<string, string> Headers, string LocalFile, long OffsetStart, long OffsetEnd)
        {
            FileStream File;
            long Length;
            try
            {
                File = OpenLocalFile(LocalFile, OffsetStart, OffsetEnd, out Length);
            }
            catch (Exception ex)
            {
                return FailBeforeRequest(Headers, 1123, "The local file could not be opened for the upload. LocalFile=" + LocalFile + " " + ex.Message);
            }
            using (File)
            {
                return Transfer(RequestURL, Method, Headers, Length, Body => SendBody(File, Body, Length), null);
            }
        }

        void SendBody(FileStream File, Stream Body, long Length)
        {
            byte[] Buffer = new byte[ChunkSize];
            long Remaining = Length;
            while (Remaining > 0)
            {
                int Read;
                try
                {
                    Read = File.Read(Buffer, 0, (int)Math.Min(Buffer.Length, Remaining));
                }
                catch (IOException ex)
                {
                    throw new LocalFileException("The local file could not be read during the upload.", ex);
                }
                if (Read == 0) throw new LocalFileException("The local file became shorter during the upload.", null);
                Body.Write(Buffer, 0, Read);
                Remaining -= Read;
                Moved(Read);
            }
        }
    }

    public class UploadEstimate : Upload
    {
        readonly SpeedWindow Window = new SpeedWindow();

        // The speed over the last few seconds rather than since the start.
        protected override void MeasureSpeed()
        {
            CurrentKBpsSpeed = Window.Add(Elapsed.TotalSeconds, BytesTransfered);
        }
    }
}
