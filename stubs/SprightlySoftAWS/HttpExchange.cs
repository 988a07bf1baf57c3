// Stand-in for SprightlySoft's AWS component (which cannot be had here), written from the callers in src/.
// One HTTP request and its answer over HttpWebRequest, shared by REST and the transfer classes: applies the
// headers, sends the body, reads the answer and turns every failure into an ErrorNumber and ErrorDescription.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Xml;

namespace SprightlySoftAWS
{
    // A local file could not be opened, read or written; it becomes ErrorNumber 1123.
    internal class LocalFileException : Exception
    {
        public LocalFileException(string Message, Exception Inner) : base(Message, Inner) { }
    }

    internal class HttpExchange
    {
        static readonly MethodInfo AddWithoutValidate = typeof(WebHeaderCollection).GetMethod("AddWithoutValidate", BindingFlags.Instance | BindingFlags.NonPublic, null, new[] { typeof(string), typeof(string) }, null);

        public IWebProxy Proxy;
        public bool IgnoreSSLCertificateErrors;
        public int TimeoutMilliseconds = 100000;
        public int ReadWriteTimeoutMilliseconds = 300000;

        public Dictionary<string, string> RequestHeaders = new Dictionary<string, string>();
        public int ResponseStatusCode;
        public string ResponseStatusDescription = "";
        public Dictionary<string, string> ResponseHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public string ResponseString = "";
        public string ResponseStringFormatted = "";
        public int ErrorNumber;
        public string ErrorDescription = "";

        volatile HttpWebRequest Current;

        // Cuts the request in flight, if any; the pending call then fails.
        public void Abort()
        {
            HttpWebRequest Request = Current;
            if (Request != null) Request.Abort();
        }

        public void Fail(int Number, string Description)
        {
            ErrorNumber = Number;
            ErrorDescription = Description;
        }

        // Sends the request; BodyLength < 0 sends no body, otherwise WriteBody must write exactly BodyLength bytes.
        // ReadBody gets the body of a 2xx answer and its Content-Length (-1 when unknown); without it the body goes to ResponseString.
        public bool Send(string RequestURL, string Method, Dictionary<string, string> Headers, long BodyLength, Action<Stream> WriteBody, Action<Stream, long> ReadBody)
        {
            if (Headers != null) RequestHeaders = new Dictionary<string, string>(Headers);
            HttpWebResponse Response = null;
            try
            {
                HttpWebRequest Request = (HttpWebRequest)WebRequest.Create(RequestURL);
                Current = Request;
                Request.Method = Method;
                Request.Proxy = Proxy;
                Request.Timeout = TimeoutMilliseconds;
                Request.ReadWriteTimeout = ReadWriteTimeoutMilliseconds;
                Request.AllowAutoRedirect = false;
                Request.KeepAlive = true;
                Request.ServicePoint.Expect100Continue = false;
                // .NET and Mono allow 2 connections per host by default; the caller's parallel transfers would queue (and time out) behind them.
                if (Request.ServicePoint.ConnectionLimit < 50) Request.ServicePoint.ConnectionLimit = 50;
                if (IgnoreSSLCertificateErrors) Request.ServerCertificateValidationCallback = (Sender, Certificate, Chain, Errors) => true;
                foreach (KeyValuePair<string, string> Header in RequestHeaders) Apply(Request, Header.Key.Trim(), Header.Value ?? "");

                if (BodyLength >= 0)
                {
                    Request.AllowWriteStreamBuffering = false;
                    Request.ContentLength = BodyLength;
                    try
                    {
                        using (Stream Body = Request.GetRequestStream())
                        {
                            if (BodyLength > 0) WriteBody(Body);
                        }
                    }
                    catch (Exception ex) when (ex is IOException || ex is WebException)
                    {
                        // The server may have answered early (say 403) and closed the connection: keep its answer if there is one.
                        Response = AnswerOf(Request);
                        if (Response == null || (int)Response.StatusCode < 300) throw;
                    }
                }

                if (Response == null)
                {
                    try
                    {
                        Response = (HttpWebResponse)Request.GetResponse();
                    }
                    catch (WebException ex) when (ex.Response is HttpWebResponse)
                    {
                        Response = (HttpWebResponse)ex.Response;
                    }
                }

                ResponseStatusCode = (int)Response.StatusCode;
                ResponseStatusDescription = Response.StatusDescription ?? "";
                foreach (string Name in Response.Headers.AllKeys) ResponseHeaders[Name] = Response.Headers[Name];
                bool Success = ResponseStatusCode >= 200 && ResponseStatusCode < 300;

                if (Success && ReadBody != null)
                {
                    using (Stream Body = Response.GetResponseStream()) ReadBody(Body, Response.ContentLength);
                }
                else if (Method != "HEAD")
                {
                    using (Stream Body = Response.GetResponseStream())
                    using (MemoryStream Data = new MemoryStream())
                    {
                        Body.CopyTo(Data);
                        ResponseString = Encoding.UTF8.GetString(Data.ToArray());
                        ResponseStringFormatted = FormatXml(ResponseString);
                        if (Response.ContentLength >= 0 && Data.Length < Response.ContentLength)
                        {
                            throw new IOException("The connection closed after " + Data.Length + " of " + Response.ContentLength + " bytes.");
                        }
                    }
                }

                if (!Success) Fail(1001, "The remote server returned an error: (" + ResponseStatusCode + ") " + ResponseStatusDescription + ".");
                return Success;
            }
            catch (LocalFileException ex)
            {
                Abort();  // a half-sent request must not be finished or reused
                Fail(1123, ex.Message + (ex.InnerException == null ? "" : " " + ex.InnerException.Message));
            }
            catch (WebException ex)
            {
                Fail(Classify(ex.Status), ex.Message);
            }
            catch (IOException ex)
            {
                // The connection broke while the body was moving.
                Fail(1004, ex.Message);
            }
            catch (Exception ex)
            {
                Fail(1002, ex.GetType().Name + ": " + ex.Message);
            }
            finally
            {
                if (Response != null) Response.Close();
                Current = null;
            }
            return false;
        }

        // The answer after the body could not be sent, also for a 4xx/5xx status; null when there is none.
        static HttpWebResponse AnswerOf(HttpWebRequest Request)
        {
            try
            {
                return (HttpWebResponse)Request.GetResponse();
            }
            catch (WebException ex)
            {
                return ex.Response as HttpWebResponse;
            }
        }

        static readonly WebExceptionStatus[] NoAnswer = { WebExceptionStatus.Timeout, WebExceptionStatus.NameResolutionFailure, WebExceptionStatus.ProxyNameResolutionFailure, WebExceptionStatus.ConnectFailure, WebExceptionStatus.RequestCanceled };
        static readonly WebExceptionStatus[] Broken = { WebExceptionStatus.ReceiveFailure, WebExceptionStatus.SendFailure, WebExceptionStatus.ConnectionClosed, WebExceptionStatus.KeepAliveFailure, WebExceptionStatus.PipelineFailure, WebExceptionStatus.SecureChannelFailure, WebExceptionStatus.ServerProtocolViolation };

        // 1003: no answer at all (timeout, name lookup, refused connection, aborted); 1004: the connection broke mid-way; 1002: anything else.
        static int Classify(WebExceptionStatus Status)
        {
            return Array.IndexOf(NoAnswer, Status) >= 0 ? 1003 : Array.IndexOf(Broken, Status) >= 0 ? 1004 : 1002;
        }

        // .NET refuses some headers in Request.Headers; those go through their own properties.
        static void Apply(HttpWebRequest Request, string Name, string Value)
        {
            switch (Name.ToLowerInvariant())
            {
                case "content-type": Request.ContentType = Value; break;
                case "content-length": Request.ContentLength = long.Parse(Value, CultureInfo.InvariantCulture); break;
                case "range": ApplyRange(Request, Value); break;
                case "date": Request.Date = ParseDate(Value); break;
                case "if-modified-since": Request.IfModifiedSince = ParseDate(Value); break;
                case "host": Request.Host = Value; break;
                case "expect": Request.Expect = Value; break;
                case "user-agent": Request.UserAgent = Value; break;
                case "accept": Request.Accept = Value; break;
                case "referer": Request.Referer = Value; break;
                case "connection":
                    if (Value.Equals("close", StringComparison.OrdinalIgnoreCase)) Request.KeepAlive = false;
                    else if (!Value.Equals("keep-alive", StringComparison.OrdinalIgnoreCase)) Request.Connection = Value;
                    break;
                default:
                    try
                    {
                        Request.Headers.Add(Name, Value);
                    }
                    catch (ArgumentException)
                    {
                        AddWithoutValidate.Invoke(Request.Headers, new object[] { Name, Value });
                    }
                    break;
            }
        }

        static DateTime ParseDate(string Value)
        {
            return DateTime.Parse(Value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
        }

        // "bytes=a-b", "bytes=a-" or "bytes=-n".
        static void ApplyRange(HttpWebRequest Request, string Value)
        {
            string[] Ends = Value.Substring(Value.IndexOf('=') + 1).Split('-');
            if (Ends[0].Trim() == "") Request.AddRange(-long.Parse(Ends[1], CultureInfo.InvariantCulture));
            else if (Ends.Length < 2 || Ends[1].Trim() == "") Request.AddRange(long.Parse(Ends[0], CultureInfo.InvariantCulture));
            else Request.AddRange(long.Parse(Ends[0], CultureInfo.InvariantCulture), long.Parse(Ends[1], CultureInfo.InvariantCulture));
        }

        // The text as indented XML when it parses as XML, else as it is.
        public static string FormatXml(string Text)
        {
            if (string.IsNullOrEmpty(Text) || !Text.TrimStart().StartsWith("<", StringComparison.Ordinal)) return Text ?? "";
            try
            {
                XmlDocument Document = new XmlDocument();
                Document.LoadXml(Text);
                // Keep the declaration as it came (the writer would call a string "utf-16").
                string Declaration = "";
                if (Document.FirstChild is XmlDeclaration)
                {
                    Declaration = Document.FirstChild.OuterXml + Environment.NewLine;
                    Document.RemoveChild(Document.FirstChild);
                }
                StringBuilder Result = new StringBuilder(Declaration);
                using (XmlWriter Xml = XmlWriter.Create(Result, new XmlWriterSettings { Indent = true, OmitXmlDeclaration = true })) Document.WriteTo(Xml);
                return Result.ToString();
            }
            catch (XmlException)
            {
                return Text;
            }
        }
    }
}
