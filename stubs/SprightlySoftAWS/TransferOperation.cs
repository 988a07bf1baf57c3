// Stand-in for SprightlySoft's AWS component (which cannot be had here), written from the callers in src/.
// TransferOperation: what uploads and downloads share — settings, state and its event, progress events, the
// speed limit, the no-progress watchdog and the answer of the last request.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;

namespace SprightlySoftAWS.S3
{
    public abstract class TransferOperation
    {
        public enum StateEnum { None, Transferring, Complete, Failed, Aborted }

        public delegate void ProgressUpdateEventEventHandler();
        public delegate void StateChangedEventEventHandler();

        // Raised at most every ProgressUpdateMilliseconds while bytes move, and once when the transfer ends.
        public event ProgressUpdateEventEventHandler ProgressUpdateEvent;
        public event StateChangedEventEventHandler StateChangedEvent;

        public IWebProxy Proxy { get; set; }
        public bool IgnoreSSLCertificateErrors { get; set; }
        public int ProgressUpdateMilliseconds { get; set; } = 500;
        public int AbortIfNoProgressChangedSeconds { get; set; } = 300;
        public double LimitKBpsSpeed { get; set; }

        public long BytesTransfered { get; private set; }
        public long BytesTotal { get; protected set; }
        public double CurrentKBpsSpeed { get; protected set; }
        public StateEnum State { get; private set; }

        // The answer to the last transfer, as in REST.
        public Dictionary<string, string> RequestHeaders { get { return Exchange.RequestHeaders; } }
        public int ResponseStatusCode { get { return Exchange.ResponseStatusCode; } }
        public string ResponseStatusDescription { get { return Exchange.ResponseStatusDescription; } }
        public Dictionary<string, string> ResponseHeaders { get { return Exchange.ResponseHeaders; } }
        public string ResponseString { get { return Exchange.ResponseString; } }
        public string ResponseStringFormatted { get { return Exchange.ResponseStringFormatted; } }
        public int ErrorNumber { get { return Exchange.ErrorNumber; } }
        public string ErrorDescription { get { return Exchange.ErrorDescription; } }

        HttpExchange Exchange = new HttpExchange();
        readonly Stopwatch Clock = new Stopwatch();
        long LastMovedTicks;
        long LastProgressTicks;
        volatile bool StalledAbort;

        public string GetS3AuthorizationValueByParts(string BucketName, string AbsolutePath, string Query, string Method, Dictionary<string, string> Headers, string AccessKeyId, string SecretAccessKey)
        {
            string StringToSign;
            return S3Signer.SignV2(BucketName, AbsolutePath, Query, Method, Headers, AccessKeyId, SecretAccessKey, out StringToSign);
        }

        // Time since the current transfer started.
        protected TimeSpan Elapsed { get { return Clock.Elapsed; } }

        // Smaller chunks under a speed limit keep the pace even.
        protected int ChunkSize
        {
            get { return LimitKBpsSpeed > 0 ? (int)Math.Max(1024, Math.Min(65536, LimitKBpsSpeed * 256)) : 65536; }
        }

        // Starts a new transfer: clears the counters and the last answer; BytesTotal is the body length when sending one.
        void Begin(Dictionary<string, string> Headers, long BodyLength)
        {
            // The watchdog acts first; the request's own timeouts are a backstop a little later.
            int NoProgressMilliseconds = AbortIfNoProgressChangedSeconds > 0 ? (AbortIfNoProgressChangedSeconds + 5) * 1000 : Timeout.Infinite;
            Exchange = new HttpExchange
            {
                Proxy = Proxy,
                IgnoreSSLCertificateErrors = IgnoreSSLCertificateErrors,
                TimeoutMilliseconds = NoProgressMilliseconds,
                ReadWriteTimeoutMilliseconds = NoProgressMilliseconds,
                RequestHeaders = new Dictionary<string, string>(Headers ?? new Dictionary<string, string>())
            };
            BytesTransfered = 0;
            BytesTotal = Math.Max(BodyLength, 0);
            CurrentKBpsSpeed = 0;
            StalledAbort = false;
            Clock.Restart();
            Interlocked.Exchange(ref LastMovedTicks, 0);
            LastProgressTicks = 0;
        }

        // Fails without making a request (for example when the local file cannot be opened).
        protected bool FailBeforeRequest(Dictionary<string, string> Headers, int Number, string Description)
        {
            Begin(Headers, 0);
            Exchange.Fail(Number, Description);
            SetState(StateEnum.Failed);
            return false;
        }

        // Runs one request with the watchdog, then sets the final state; true for a 2xx answer.
        protected bool Transfer(string RequestURL, string Method, Dictionary<string, string> Headers, long BodyLength, Action<Stream> WriteBody, Action<Stream, long> ReadBody)
        {
            Begin(Headers, BodyLength);
            SetState(StateEnum.Transferring);
            bool Success;
            using (Timer Watchdog = new Timer(CheckProgress, null, 1000, 1000))
            {
                Success = Exchange.Send(RequestURL, Method, Headers, BodyLength, WriteBody, ReadBody);
            }
            if (!Success && ErrorNumber == 1003 && Stalled()) StalledAbort = true;
            if (StalledAbort)
            {
                Success = false;
                Exchange.Fail(1003, "The transfer was aborted because no data moved for " + AbortIfNoProgressChangedSeconds + " seconds.");
            }
            Clock.Stop();
            MeasureSpeed();
            RaiseProgress();
            SetState(Success ? StateEnum.Complete : StalledAbort ? StateEnum.Aborted : StateEnum.Failed);
            return Success;
        }

        void CheckProgress(object Unused)
        {
            if (!StalledAbort && Stalled())
            {
                StalledAbort = true;
                Exchange.Abort();
            }
        }

        bool Stalled()
        {
            return AbortIfNoProgressChangedSeconds > 0 && Clock.Elapsed.Ticks - Interlocked.Read(ref LastMovedTicks) >= TimeSpan.FromSeconds(AbortIfNoProgressChangedSeconds).Ticks;
        }

        // Called by the body loops after each chunk: counts it, keeps to the speed limit and raises progress.
        protected void Moved(int Count)
        {
            BytesTransfered += Count;
            Interlocked.Exchange(ref LastMovedTicks, Clock.Elapsed.Ticks);
            if (LimitKBpsSpeed > 0)
            {
                double Ahead = BytesTransfered / (LimitKBpsSpeed * 1024) - Clock.Elapsed.TotalSeconds;
                if (Ahead > 0) Thread.Sleep(TimeSpan.FromSeconds(Ahead));
                Interlocked.Exchange(ref LastMovedTicks, Clock.Elapsed.Ticks);
            }
            MeasureSpeed();
            if (Clock.Elapsed.Ticks - LastProgressTicks >= TimeSpan.FromMilliseconds(ProgressUpdateMilliseconds).Ticks)
            {
                LastProgressTicks = Clock.Elapsed.Ticks;
                RaiseProgress();
            }
        }

        // The average speed since the start; the Estimate classes measure over the last few seconds instead.
        protected virtual void MeasureSpeed()
        {
            CurrentKBpsSpeed = BytesTransfered / 1024.0 / Math.Max(Clock.Elapsed.TotalSeconds, 0.001);
        }

        void RaiseProgress()
        {
            ProgressUpdateEventEventHandler Handler = ProgressUpdateEvent;
            if (Handler != null) Handler();
        }

        void SetState(StateEnum NewState)
        {
            State = NewState;
            StateChangedEventEventHandler Handler = StateChangedEvent;
            if (Handler != null) Handler();
        }
    }

    // Speed over a sliding window of recent samples, used by UploadEstimate and DownloadEstimate.
    internal class SpeedWindow
    {
        const double WindowSeconds = 5;
        readonly Queue<KeyValuePair<double, long>> Samples = new Queue<KeyValuePair<double, long>>();
        double LastSeconds;

        public double Add(double Seconds, long Bytes)
        {
            if (Seconds < LastSeconds) Samples.Clear();  // a new transfer began
            LastSeconds = Seconds;
            Samples.Enqueue(new KeyValuePair<double, long>(Seconds, Bytes));
            while (Samples.Count > 2 && Seconds - Samples.Peek().Key > WindowSeconds) Samples.Dequeue();
            KeyValuePair<double, long> First = Samples.Peek();
            double Span = Seconds - First.Key;
            return Span > 0.05 ? (Bytes - First.Value) / 1024.0 / Span : Bytes / 1024.0 / Math.Max(Seconds, 0.001);
        }
    }
}
