using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace S3Sync.Tests
{
    // Starts stubs/s3server.py on a free 127.0.0.1 port for the whole test run, and stops it at the end.
    public sealed class S3StandIn : IDisposable
    {
        public const string AccessKey = "AKIDEXAMPLE";
        public const string SecretKey = "wJalrXUtnFEMIK7MDENGbPxRfiCYEXAMPLEKEY00";
        public static readonly string[] Buckets = { "upload", "download", "bidirectional", "large", "glacier", "dryrun", "rules", "conflicts", "compare", "signatures", "logfile" };

        public readonly string Root;
        public readonly string Endpoint;
        /// <summary>
        /// Collects the server's standard error lines, which LargeFileTests search for part
        /// uploads. It is locked because the lines arrive on another thread.
        /// </summary>
        public readonly StringBuilder RequestLog = new StringBuilder();
        readonly Process Server;

        public S3StandIn()
        {
            string repo = AppDomain.CurrentDomain.BaseDirectory;
            // Walks up from the test binaries' folder until a folder holding stubs/s3server.py is
            // found. TrimEnd is needed because GetDirectoryName of a path ending in a slash
            // returns that same folder.
            while (!File.Exists(Path.Combine(repo, "stubs", "s3server.py")))
            {
                repo = Path.GetDirectoryName(repo.TrimEnd('/'));
            }
            // A fresh folder per test run; each test's Work folder is also made under it, so
            // Dispose removes everything.
            Root = Path.Combine(Path.GetTempPath(), "s3sync-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Root);
            // --port 0 lets the server choose a free port and report it on its first output line.
            string arguments = "\"" + Path.Combine(repo, "stubs", "s3server.py") + "\" --port 0 --root \"" + Path.Combine(Root, "s3") + "\" --access-key " + AccessKey + " --secret-key " + SecretKey + " --restore-seconds 1";
            foreach (string bucket in Buckets)
            {
                arguments += " --bucket " + bucket;
            }
            ProcessStartInfo info = new ProcessStartInfo("python3", arguments);
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            info.RedirectStandardError = true;
            Server = Process.Start(info);
            Server.ErrorDataReceived += (sender, e) => { lock (RequestLog) { RequestLog.AppendLine(e.Data); } };
            Server.BeginErrorReadLine();
            // The first output line must be "listening on " followed by the endpoint; anything
            // else, or no output at all, makes the fixture fail.
            string line = Server.StandardOutput.ReadLine();
            if (line == null || !line.StartsWith("listening on "))
            {
                throw new Exception("The S3 stand-in did not start: " + line);
            }
            Endpoint = line.Substring("listening on ".Length).Trim();
        }

        // The bytes of key K in bucket B, as the stand-in keeps them on disk.
        public string ObjectPath(string bucket, string key)
        {
            // A folder key ends in a slash, which cannot name a file, so it is stored as key plus
            // ".folder".
            return Path.Combine(Root, "s3", bucket, key.EndsWith("/") ? key + ".folder" : key);
        }

        public bool ObjectExists(string bucket, string key)
        {
            // An object exists when its .meta.json side file exists.
            return File.Exists(ObjectPath(bucket, key) + ".meta.json");
        }

        // The stand-in's side file of the key: Size, ETag, StorageClass, Meta (the x-amz-meta-* headers) ...
        public Dictionary<string, object> Metadata(string bucket, string key)
        {
            return (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(File.ReadAllText(ObjectPath(bucket, key) + ".meta.json"));
        }

        public string MetaHeader(string bucket, string key, string name)
        {
            Dictionary<string, object> meta = (Dictionary<string, object>)Metadata(bucket, key)["Meta"];
            // Returns null when the object has no such header.
            return meta.ContainsKey(name) ? (string)meta[name] : null;
        }

        public void Dispose()
        {
            // Kills the server if it is still running and waits for it to exit before deleting
            // Root and every test folder under it.
            if (!Server.HasExited)
            {
                Server.Kill();
            }
            Server.WaitForExit();
            Directory.Delete(Root, true);
        }
    }

    [CollectionDefinition("S3")]
    public class S3Collection : ICollectionFixture<S3StandIn>
    {
    }
}
