// Stand-in for SprightlySoft's AWS component (which cannot be had here), written from the callers in src/.
// REST: builds S3 request URLs, signs requests (AWS signature versions 2 and 4) and makes small requests whose
// body and answer are strings.
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;

namespace SprightlySoftAWS
{
    public class REST
    {
        HttpExchange Exchange = new HttpExchange();

        public IWebProxy Proxy { get; set; }
        public bool IgnoreSSLCertificateErrors { get; set; }
        public int TimeoutSeconds { get; set; } = 100;
        public int ReadWriteTimeoutSeconds { get; set; } = 300;

        // The answer to the last MakeRequest.
        public Dictionary<string, string> RequestHeaders { get { return Exchange.RequestHeaders; } }
        public int ResponseStatusCode { get { return Exchange.ResponseStatusCode; } }
        public string ResponseStatusDescription { get { return Exchange.ResponseStatusDescription; } }
        public Dictionary<string, string> ResponseHeaders { get { return Exchange.ResponseHeaders; } }
        public string ResponseString { get { return Exchange.ResponseString; } }
        public string ResponseStringFormatted { get { return Exchange.ResponseStringFormatted; } }
        public int ErrorNumber { get { return Exchange.ErrorNumber; } }
        public string ErrorDescription { get { return Exchange.ErrorDescription; } }

        // Path-style URL: http(s)://endpoint/bucket/key + QueryString, each key segment percent-encoded.
        public string BuildS3RequestURL(bool UseSSL, string RequestEndpoint, string BucketName, string KeyName, string QueryString)
        {
            string Key = string.Join("/", (KeyName ?? "").Split('/').Select(Segment => S3Signer.AwsEncode(Segment)));
            string Path = string.Join("/", new[] { BucketName ?? "", Key }.Where(Part => Part != ""));
            return (UseSSL ? "https://" : "http://") + RequestEndpoint + "/" + Path + (QueryString ?? "");
        }

        public string GetS3AuthorizationValueByParts(string BucketName, string AbsolutePath, string Query, string Method, Dictionary<string, string> Headers, string AccessKeyId, string SecretAccessKey, ref string StringThatWasSigned)
        {
            return S3Signer.SignV2(BucketName, AbsolutePath, Query, Method, Headers, AccessKeyId, SecretAccessKey, out StringThatWasSigned);
        }

        public string GetAWSSignatureVersion4Value(Dictionary<string, string> Headers, string RequestURL, string ServiceName, string Region, string Method, string HashedPayload, string AccessKeyId, string SecretAccessKey, ref string Signature, ref string StringToSign)
        {
            return S3Signer.SignV4(Headers, RequestURL, ServiceName, Region, Method, HashedPayload, AccessKeyId, SecretAccessKey, out Signature, out StringToSign);
        }

        // Sends SendData (UTF-8) as the body when there is any; true for a 2xx answer.
        public bool MakeRequest(string RequestURL, string Method, Dictionary<string, string> Headers, string SendData)
        {
            Exchange = new HttpExchange
            {
                Proxy = Proxy,
                IgnoreSSLCertificateErrors = IgnoreSSLCertificateErrors,
                TimeoutMilliseconds = TimeoutSeconds * 1000,
                ReadWriteTimeoutMilliseconds = ReadWriteTimeoutSeconds * 1000
            };
            byte[] Data = Encoding.UTF8.GetBytes(SendData ?? "");
            bool HasBody = Data.Length > 0 || Method == "PUT" || Method == "POST";
            return Exchange.Send(RequestURL, Method, Headers, HasBody ? Data.Length : -1, Body => Body.Write(Data, 0, Data.Length), null);
        }
    }
}
