using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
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
            Work = Path.Combine(s3.Root, Guid.NewGuid().ToString("N"));
            Local = Path.Combine(Work, "local") + "/";
            Cache = Path.Combine(Work, "cache");
            LogFile = Path.Combine(Work, "sync.log");
            Directory.CreateDirectory(Local);
            Directory.CreateDirectory(Cache);
        }

        // The same -Name value arguments a user types, pointed at the stand-in; returns the exit code, the log is in Log.
        protected int Sync(string bucket, params string[] arguments)
        {
            List<string> args = new List<string> { "-BucketName", bucket, "-LocalFolderPath", Local, "-RequestEndpoint", S3.Endpoint, "-UseSSL", "false", "-ShowTransferProgress", "false", "-AWSAccessKeyId", S3StandIn.AccessKey, "-AWSSecretAccessKey", S3StandIn.SecretKey, "-CachePath", Cache, "-LogFilePath", LogFile };
            args.InsertRange(0, arguments);
            Program.InitializeParameters(args.ToArray());
            Program.RunSync();
            int exitCode = Environment.ExitCode;
            Environment.ExitCode = 0;
            return exitCode;
        }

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
            Environment.ExitCode = 0;
        }
    }
}
