using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using SprightlySoftAWS;
using SprightlySoftAWS.S3;
using Xunit;

namespace S3Sync.Tests
{
    // Runs the program as Main joins it, from behind the license check: InitializeParameters, then RunSync.
    [Collection("S3")]
    public abstract class SyncTest : IDisposable
    {
        protected readonly S3StandIn S3;
        protected readonly string Work;
        protected readonly string Local;
        protected readonly string Cache;
        protected readonly string LogFile;

        protected SyncTest(S3StandIn s3)
        {
            S3 = s3;
            // A folder of its own under the server's root for each test, so local files, cache and
            // log never carry over, and S3StandIn.Dispose removes them all.
            Work = Path.Combine(s3.Root, Guid.NewGuid().ToString("N"));
            // Local ends in /, so tests build paths by plain concatenation such as Local + "docs",
            // the same form the logs print.
            Local = Path.Combine(Work, "local") + "/";
            Cache = Path.Combine(Work, "cache");
            LogFile = Path.Combine(Work, "sync.log");
            Directory.CreateDirectory(Local);
            Directory.CreateDirectory(Cache);
            // Local items deleted to the recycle bin go to this test's own freedesktop.org Trash
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Work, "xdg"));
        }

        // The same -Name value arguments a user types, pointed at the stand-in; returns the exit code, the log is in Log.
        protected int Sync(string bucket, params string[] arguments)
        {
            List<string> args = new List<string> { "-BucketName", bucket, "-LocalFolderPath", Local, "-RequestEndpoint", S3.Endpoint, "-UseSSL", "false", "-ShowTransferProgress", "false", "-AWSAccessKeyId", S3StandIn.AccessKey, "-AWSSecretAccessKey", S3StandIn.SecretKey, "-CachePath", Cache, "-LogFilePath", LogFile };
            // The test's arguments go first; where a name repeats, the first value is used, which
            // lets a test override -BucketName or -LogFilePath.
            args.InsertRange(0, arguments);
            Program.InitializeParameters(args.ToArray());
            Program.RunSync();
            // A failure shows only as Environment.ExitCode, -1; it is reset to 0 so the next run
            // in this process starts from 0.
            int exitCode = Environment.ExitCode;
            Environment.ExitCode = 0;
            return exitCode;
        }

        // Main itself, with the user's arguments; a run ends at the license check.
        protected int RunMain(params string[] arguments)
        {
            // Main is not public, so it is called through reflection.
            typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { arguments });
            int exitCode = Environment.ExitCode;
            Environment.ExitCode = 0;
            return exitCode;
        }

        // A change made on S3 by someone else: a signed request straight to the stand-in.
        protected void S3Request(string method, string bucket, string key, string query, string body, params string[] headers)
        {
            // Signs with version 4 for us-east-1; x-amz-date and x-amz-content-sha256 must be in
            // the headers before signing, since the signature covers them.
            REST rest = new REST();
            string url = rest.BuildS3RequestURL(false, S3.Endpoint, bucket, key, query);
            Dictionary<string, string> requestHeaders = new Dictionary<string, string>();
            // headers come as name, value pairs; an odd count throws on headers[i + 1].
            for (int i = 0; i < headers.Length; i += 2)
            {
                requestHeaders.Add(headers[i], headers[i + 1]);
            }
            requestHeaders.Add("x-amz-date", DateTime.UtcNow.ToString("yyyyMMddTHHmmssZ", CultureInfo.InvariantCulture));
            requestHeaders.Add("x-amz-content-sha256", new CalculateHash().CalculateSHA256FromString(body));
            string signature = "", stringToSign = "";
            requestHeaders.Add("Authorization", rest.GetAWSSignatureVersion4Value(requestHeaders, url, "s3", "us-east-1", method, requestHeaders["x-amz-content-sha256"], S3StandIn.AccessKey, S3StandIn.SecretKey, ref signature, ref stringToSign));
            // A refused request fails the test with the server's response as the message.
            Assert.True(rest.MakeRequest(url, method, requestHeaders, body), rest.ResponseString);
            LastResponse = rest.ResponseString;
        }

        protected string LastResponse;

        protected string Log
        {
            get { return File.ReadAllText(LogFile); }
        }

        protected string WriteLocal(string name, string text)
        {
            string path = Path.Combine(Local, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        public void Dispose()
        {
            // A failed assert between a run and its reset leaves ExitCode set; cleared here so it
            // does not become the exit code of the test process.
            Environment.ExitCode = 0;
        }
    }
}
