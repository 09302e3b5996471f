using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Qualeto.Connector;
using Qualeto.Connector.GoogleDrive;
using Qualeto.Connector.GoogleDrive.Helpers;
using Qualeto.Connector.GoogleDrive.Model;
using Qualeto.Connectors;
using Qualeto.Question.Models;
using Xunit;

namespace Qualeto.Tests
{
    public class GoogleDriveConnectorTests
    {
        /// <summary>
        /// Created once, when the class is first used, and not deleted here. The constructor
        /// rewrites its token file for every test.
        /// </summary>
        private static readonly string Root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "drive-" + Guid.NewGuid())).FullName;
        /// <summary>
        /// A per-instance id, so each test writes under its own folder. It contains a slash and is
        /// used as a relative path under Root.
        /// </summary>
        private readonly string _folderId = "My Drive/" + Guid.NewGuid().ToString("N");
        private readonly string _document;
        private readonly List<string> _log = new List<string>();

        public GoogleDriveConnectorTests()
        {
            Environment.SetEnvironmentVariable("GOOGLE_DRIVE_STANDIN_ROOT", Root);
            // Lists token-1 as the valid token. A token missing from this file, such as "expired",
            // is refused.
            File.WriteAllText(Path.Combine(Root, "access-tokens"), "token-1 me@example.com\n");
            // Stored("") is the folder itself, which must exist before uploading. The subfolders
            // below it are left to the connector.
            Directory.CreateDirectory(Stored(""));
            // The document sits in a folder of its own, so its name can stay invoice.pdf without
            // clashing between tests.
            _document = Path.Combine(Directory.CreateDirectory(Path.Combine(Root, "documents", Guid.NewGuid().ToString("N"))).FullName, "invoice.pdf");
            File.WriteAllText(_document, "pdf " + Guid.NewGuid());
        }

        private string Stored(string path) => Path.Combine(Root, _folderId, path);

        /// <summary>
        /// A null token leaves the OAuth2 line out of the connection.
        /// </summary>
        private IQualetoConnector Connector(Action<GoogleDriveConnectorSettings> configure, string token = "token-1")
        {
            var connector = ConnectorHost.Program.Compose(typeof(GoogleDriveConnector).Assembly.Location,
                Hosts.Connections("[gd]\nname=My drive\n" + (token == null ? "" : "OAuth2=" + token + "\n")));
            // SubFolder uses a backslash and a [Batch] tag. FolderDisplay only feeds log messages,
            // as in \Test\in\B1.
            var settings = new GoogleDriveConnectorSettings(null, false) { ConnectionId = "gd", FolderId = _folderId, FolderDisplay = @"\Test\", SubFolder = @"in\[Batch]", Title = "[Client]-[Batch].pdf" };
            // Upload passes no metadata, so both tags then fall back to these defaults.
            settings.ConnectorQuestions.Add(new ConnectorQuestion { TagName = "Batch", Question = "Batch?", DefaultValue = "B1" });
            settings.ConnectorQuestions.Add(new ConnectorQuestion { TagName = "Client", Question = "Client?", DefaultValue = "Nobody" });
            configure(settings);
            connector.Settings = settings.GetSettingsXml();
            connector.LogMessageEvent += (s, e) => _log.Add(e.LogType + ": " + e.Message);
            return connector;
        }

        [Fact]
        public void UploadCreatesTheSubFolderAndNamesTheFileFromTheQuestionsDefaults()
        {
            // Without metadata, the subfolder in\[Batch] becomes in/B1 and the title becomes
            // Nobody-B1.pdf.
            Connector(s => { }).Upload(_document);
            Assert.Equal(File.ReadAllText(_document), File.ReadAllText(Stored("in/B1/Nobody-B1.pdf")));
            // The exact log in order: the existence check comes before the upload.
            Assert.Equal(new[] { "Info: Connecting to Google Drive...", @"Info: Getting the folder \Test\in\B1", "Info: Checking whether Nobody-B1.pdf exists",
                "Info: Uploading Nobody-B1.pdf", "Info: Upload successful" }, _log);
        }

        [Fact]
        public void UploadExternalRefusesAnExistingNameUnlessOverwrite()
        {
            var metadata = new Dictionary<string, string> { { "Client", "ACME" } };
            // Metadata supplies Client (ACME) while Batch still falls back to B1. The name comes
            // from Title, not from the third argument.
            Connector(s => { }).UploadExternal(_document, metadata, "invoice", null);
            Assert.True(File.Exists(Stored("in/B1/ACME-B1.pdf")));

            // OverwriteIfExists is off unless set, so the same name in the same folder is refused.
            var refused = Assert.Throws<ConnectorException>(() => Connector(s => { }).UploadExternal(_document, metadata, "invoice", null));
            Assert.Equal("A file named ACME-B1.pdf already exists in the folder", refused.Message);

            File.WriteAllText(_document, "second");
            Connector(s => s.OverwriteIfExists = true).UploadExternal(_document, metadata, "invoice", null);
            Assert.Equal("second", File.ReadAllText(Stored("in/B1/ACME-B1.pdf")));
            // Overwriting replaces the file rather than adding a second one beside it.
            Assert.Single(Directory.GetFiles(Stored("in/B1")));
        }

        [Fact]
        public void NoTokenOrARefusedOneFailsTheUpload()
        {
            // Both failures carry the "Upload failed: " prefix.
            var error = Assert.Throws<ConnectorException>(() => Connector(s => { }, token: null).Upload(_document));
            Assert.Equal("Upload failed: The connection has no OAuth2 access token", error.Message);
            error = Assert.Throws<ConnectorException>(() => Connector(s => { }, token: "expired").Upload(_document));
            Assert.Equal("Upload failed: Google Drive denied access: check the connection's OAuth2 sign-in", error.Message);
            // Neither failure got as far as creating the subfolder.
            Assert.False(Directory.Exists(Stored("in")));
        }

        [Fact]
        public void SettingsOfEachVersionAreRead()
        {
            // Version 1 stores each value as base64 of its UTF-16 text, which Encode reproduces.
            string Encode(string text) => Convert.ToBase64String(Encoding.Unicode.GetBytes(text));
            var v1 = new GoogleDriveConnectorSettings($"<settings ver='1'><title>{Encode("[Client].pdf")}</title><folder-id>{Encode("abc")}</folder-id>" +
                $"<folder-display>{Encode(@"\A\")}</folder-display><subfolder>{Encode("in")}</subfolder><connectorquestions /></settings>", false);
            Assert.Equal(("[Client].pdf", "abc", @"\A\", "in"), (v1.Title, v1.FolderId, v1.FolderDisplay, v1.SubFolder));

            var connector = Connector(s => s.ConnectorQuestions.Add(new ConnectorQuestion { TagName = "Note", Question = "Note?" }));
            // Passing true makes the reader insist on version 3, the version GetSettingsXml
            // writes.
            var v3 = new GoogleDriveConnectorSettings(connector.Settings, true);
            Assert.Equal(("gd", _folderId, @"in\[Batch]"), (v3.ConnectionId, v3.FolderId, v3.SubFolder));
            // The question added in configure comes after the two from Connector, with the order
            // kept.
            Assert.Equal(new[] { "Batch", "Client", "Note" }, ((List<ConnectorQuestion>)connector.GetTypes()).Select(q => q.TagName));
            // The settings set no Connection name, yet the description shows My drive, the name
            // from the connection section.
            Assert.Matches("Connection +: My drive", connector.SettingsDescription);

            // The same XML relabelled as version 2: the lenient reader gives no ConnectionId, and
            // the strict one throws.
            var v2Xml = connector.Settings.Replace("ver=\"3\"", "ver=\"2\"");
            Assert.Null(new GoogleDriveConnectorSettings(v2Xml, false).ConnectionId);
            var strict = Assert.Throws<GoogleDriveSettingsVersionException>(() => new GoogleDriveConnectorSettings(v2Xml, true));
            Assert.Equal("The settings are version 2; version 3 is expected: open the setup and save them", strict.Message);
        }
    }
}
