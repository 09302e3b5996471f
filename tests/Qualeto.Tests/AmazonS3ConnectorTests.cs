using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Qualeto.Connector;
using Qualeto.Connector.AmazonS3;
using Qualeto.Connector.AmazonS3.Models;
using Qualeto.Connectors;
using Qualeto.Question.Models;
using Xunit;

namespace Qualeto.Tests
{
    /// <summary>Starts the S3 stand-in server (stubs/S3Server) on a free port of this machine.</summary>
    public sealed class S3Server : IDisposable
    {
        /// <summary>
        /// The only access key the server is started with. Connector uses it by default, and the
        /// access-denied test passes a different one.
        /// </summary>
        public const string AccessKey = "AKIAQUALETOTEST";
        private readonly Process _process;

        public S3Server()
        {
            // A fresh folder per fixture. Its docs subfolder is the bucket the settings name, so
            // an object with key k lands at Data/docs/k.
            Data = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "s3-" + Guid.NewGuid())).FullName;
            Directory.CreateDirectory(Path.Combine(Data, "docs"));
            var root = new DirectoryInfo(Directory.GetCurrentDirectory());
            // Walks up from the working folder to the first ancestor that holds stubs/S3Server, so
            // the tests must run from somewhere beneath such a folder.
            while (!Directory.Exists(Path.Combine(root.FullName, "stubs", "S3Server")))
                root = root.Parent;
            var script = Path.Combine(root.FullName, "stubs", "S3Server", "s3server.py");
            _process = Process.Start(new ProcessStartInfo("python3", $"\"{script}\" --data \"{Data}\" --access-key {AccessKey}")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            // Blocks until the server prints its first line and takes the last space-separated
            // word of it as the endpoint URL.
            Url = _process.StandardOutput.ReadLine().Split(' ').Last();
        }

        public string Data { get; }
        public string Url { get; }

        /// <summary>
        /// The process is stopped and waited for before its data folder is removed recursively, so
        /// the deletion does not race the server's own writes.
        /// </summary>
        public void Dispose()
        {
            _process.Kill();
            _process.WaitForExit();
            Directory.Delete(Data, true);
        }
    }

    public class AmazonS3ConnectorTests : IClassFixture<S3Server>
    {
        private readonly S3Server _server;
        private readonly List<string> _log = new List<string>();
        /// <summary>
        /// xUnit makes a new instance per test, and each one rewrites this same path with new
        /// content (a fresh GUID), so comparisons would catch a stale object left by an earlier
        /// test.
        /// </summary>
        private readonly string _document = Path.Combine(Path.GetTempPath(), "invoice.pdf");

        public AmazonS3ConnectorTests(S3Server server)
        {
            _server = server;
            File.WriteAllText(_document, "pdf " + Guid.NewGuid());
        }

        /// <summary>
        /// The defaults give a working connection. A null secretKey drops the SecretKey line
        /// entirely, and configure runs after the defaults so a test can override any of them,
        /// BucketName included.
        /// </summary>
        private IQualetoConnector Connector(Action<AmazonS3ConnectorSettings> configure, string secretKey = "secret", string accessKey = S3Server.AccessKey)
        {
            // The section name s3 and the name= value are the ones ConnectionId and Connection are
            // set to below.
            var connections = $"[s3]\nname=Local S3\nAccessKey={accessKey}\nRegionalEndPoint={_server.Url}\n" + (secretKey == null ? "" : $"SecretKey={secretKey}\n");
            var connector = ConnectorHost.Program.Compose(typeof(AmazonS3Connector).Assembly.Location, Hosts.Connections(connections));
            var settings = new AmazonS3ConnectorSettings(null) { ConnectionId = "s3", Connection = "Local S3", BucketName = "docs" };
            // No test gives Batch in metadata, so wherever [Batch] appears it resolves to this
            // default, B1.
            settings.ConnectorQuestions.Add(new ConnectorQuestion { TagName = "Batch", Question = "Batch?", DefaultValue = "B1" });
            configure(settings);
            // The connector only sees the settings as XML, the same form the round-trip test reads
            // back.
            connector.Settings = settings.GetSettingsXml();
            // Messages are kept as "LogType: Message", the form the assertions compare.
            connector.LogMessageEvent += (s, e) => _log.Add(e.LogType + ": " + e.Message);
            return connector;
        }

        private string Stored(string key) => Path.Combine(_server.Data, "docs", key);

        [Fact]
        public void UploadPutsTheDocumentUnderFolderAndRefusesAnExistingKeyUnlessOverwrite()
        {
            // The doubled trailing slash is collapsed: Folder "in/2026//" plus invoice.pdf gives
            // the key in/2026/invoice.pdf, which Stored maps to Data/docs/in/2026/invoice.pdf.
            var connector = Connector(s => s.Folder = "in/2026//");
            connector.Upload(_document);
            Assert.Equal(File.ReadAllText(_document), File.ReadAllText(Stored("in/2026/invoice.pdf")));
            Assert.Contains("Info: Connection to Amazon successful", _log);
            Assert.Equal("Info: File sent successfully!", _log.Last());

            // The same connector uploading to the same key now fails, since
            // OverwriteFileIfItExists is off unless a test sets it.
            var refused = Assert.Throws<ConnectorException>(() => connector.Upload(_document));
            Assert.Equal("File with the same name already exists. File: in/2026/invoice.pdf", refused.Message);

            File.WriteAllText(_document, "second");
            // A new connector with overwrite on, and a Folder without slashes, reaches the same
            // key and replaces the content.
            Connector(s => { s.Folder = "in/2026"; s.OverwriteFileIfItExists = true; }).Upload(_document);
            Assert.Equal("second", File.ReadAllText(Stored("in/2026/invoice.pdf")));
        }

        [Fact]
        public void UploadExternalNamesTheKeyFromTheMetadataElseTheQuestions()
        {
            // Folder [Client] comes from the metadata (ACME). FileName [Client]-[Batch]/x.pdf
            // takes ACME from the metadata and B1 from the question default, and its slash becomes
            // '!' rather than a key separator, giving ACME/ACME-B1!x.pdf. The last argument plays
            // no part in the key.
            Connector(s => { s.Folder = "[Client]"; s.FileName = "[Client]-[Batch]/x.pdf"; })
                .UploadExternal(_document, new Dictionary<string, string> { { "Client", "ACME" } }, "invoice.pdf", "ignored");
            Assert.True(File.Exists(Stored("ACME/ACME-B1!x.pdf")));
        }

        [Fact]
        public void MissingBucketCredentialsOrAccessFailTheUpload()
        {
            // Each case builds a fresh connector. The three failures are a bucket the server
            // lacks, a connection without a SecretKey line, and an access key the server does not
            // know.
            var error = Assert.Throws<ConnectorException>(() => Connector(s => s.BucketName = "gone").Upload(_document));
            Assert.Equal("The bucket with the name 'gone' does not exist anymore", error.Message);
            error = Assert.Throws<ConnectorException>(() => Connector(s => { }, secretKey: null).Upload(_document));
            Assert.Equal("Credentials not found", error.Message);
            error = Assert.Throws<ConnectorException>(() => Connector(s => { }, accessKey: "AKIAOTHER").Upload(_document));
            Assert.Contains("access key", error.Message);
        }

        [Fact]
        public void SettingsSurviveARoundTripAndAreDescribed()
        {
            var connector = Connector(s => { s.Folder = "in"; s.FileName = "[Batch].pdf"; s.OverwriteFileIfItExists = true; });
            // Reading the XML back through the constructor must restore every property set here
            // and by Connector.
            var again = new AmazonS3ConnectorSettings(connector.Settings);
            Assert.Equal(("s3", "Local S3", "docs", "in", "[Batch].pdf", true), (again.ConnectionId, again.Connection, again.BucketName, again.Folder, again.FileName, again.OverwriteFileIfItExists));
            // GetTypes returns the connector questions, and Connector added only Batch.
            var question = Assert.Single((List<ConnectorQuestion>)connector.GetTypes());
            Assert.Equal(("Batch", "Batch?", "B1"), (question.TagName, question.Question, question.DefaultValue));
            // The connection properties the connector asks for, in this order.
            Assert.Equal(new[] { "AccessKey", "SecretKey", "RegionalEndPoint" },
                ((Connector.Connections.IQualetoConnections)connector).ConnectionPropertyDefinitions.Select(p => p.Name));
            // SettingsDescription pads each label to one column width before the colon.
            Assert.Contains("Bucket                   : docs", connector.SettingsDescription);
            Assert.Contains("Overwrite if file exists : Yes", connector.SettingsDescription);
            Assert.Contains("Batch                    : Batch?", connector.SettingsDescription);
        }
    }
}
