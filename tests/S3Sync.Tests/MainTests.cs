using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace S3Sync.Tests
{
    // Main itself: the parameter checks, the license check and the emailed log.
    public class MainTests : SyncTest
    {
        public MainTests(S3StandIn s3) : base(s3)
        {
        }

        /// <summary>
        /// The extra arguments go in front of the defaults, so a repeated name such as -BucketName
        /// takes the caller's value.
        /// </summary>
        string[] Arguments(params string[] more)
        {
            string[] all = { "-SyncDirection", "upload", "-LocalFolderPath", Local, "-BucketName", "upload", "-RequestEndpoint", S3.Endpoint, "-UseSSL", "false", "-ShowTransferProgress", "false", "-AWSAccessKeyId", S3StandIn.AccessKey, "-AWSSecretAccessKey", S3StandIn.SecretKey, "-CachePath", Cache, "-LogFilePath", LogFile, "-LicenseKey", "TRIAL-0000-1111" };
            string[] result = new string[more.Length + all.Length];
            more.CopyTo(result, 0);
            all.CopyTo(result, more.Length);
            return result;
        }

        [Fact]
        public void ChecksTheParametersThenTheLicenseKey()
        {
            // An empty BucketName is reported before the license is checked.
            Assert.Equal(-1, RunMain(Arguments("-BucketName", "")));
            Assert.Contains("***Error, the BucketName is empty.", Log);
            Assert.DoesNotContain("LicenseKey is not valid", Log);

            // With valid parameters, the refused license key stops the run before any enumeration.
            Assert.Equal(-1, RunMain(Arguments()));
            Assert.Contains("***Error, the LicenseKey is not valid.", Log);
            Assert.DoesNotContain("Enumerating S3 and local files.", Log);
        }

        [Fact]
        public void EmailsTheLogWhenTheRunFails()
        {
            // Port 0 lets the system pick a free port, which is read back from LocalEndpoint once
            // the listener has started.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            StringBuilder received = new StringBuilder();
            // Serves one client. It sends a 220 greeting, then answers 250 to each command and 354
            // to DATA. It records message lines until the lone "." that ends the message, and
            // answers 221 to QUIT.
            Thread smtp = new Thread(() =>
            {
                using (TcpClient client = listener.AcceptTcpClient())
                {
                    NetworkStream stream = client.GetStream();
                    StreamReader reader = new StreamReader(stream, Encoding.ASCII);
                    StreamWriter writer = new StreamWriter(stream, Encoding.ASCII) { AutoFlush = true, NewLine = "\r\n" };
                    writer.WriteLine("220 localhost test SMTP");
                    bool data = false;
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        // Inside DATA every line is recorded, including the closing ".", and no
                        // reply is sent until that line arrives.
                        if (data)
                        {
                            received.AppendLine(line);
                            if (line == ".")
                            {
                                data = false;
                                writer.WriteLine("250 queued");
                            }
                        }
                        else if (line.StartsWith("DATA"))
                        {
                            data = true;
                            writer.WriteLine("354 go ahead");
                        }
                        else if (line.StartsWith("QUIT"))
                        {
                            writer.WriteLine("221 bye");
                            break;
                        }
                        else
                        {
                            writer.WriteLine("250 ok");
                        }
                    }
                }
            });
            smtp.Start();

            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            // With EmailLogCondition 1 the log of this failed run is mailed. The subject tokens
            // <ExecuteResult> and <BucketName> become Failed and upload.
            Assert.Equal(-1, RunMain(Arguments("-EmailLogCondition", "1", "-EmailSmtpHost", "127.0.0.1", "-EmailSmtpPort", port.ToString(), "-EmailFromAddress", "sync@example.com", "-EmailRecipients", "admin@example.com", "-EmailSubject", "S3 Sync <ExecuteResult> <BucketName>")));
            // Waits at most 10 seconds for the mail exchange, and only then reads received, which
            // the SMTP thread wrote.
            smtp.Join(10000);
            listener.Stop();
            Assert.Contains("Subject: S3 Sync Failed upload", received.ToString());
            Assert.Contains("***Error, the LicenseKey is not valid.", received.ToString());
        }
    }
}
