using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Qualeto.Connector;
using Qualeto.Connector.SharePoint;
using Qualeto.Connector.SharePoint.Helpers;
using Qualeto.Connectors;
using Qualeto.Question.Models;
using Xunit;

namespace Qualeto.Tests
{
    public class SharePointConnectorTests
    {
        /// <summary>
        /// Shared by all tests in the class and not deleted here, so a taxonomy.xml written into it
        /// stays for later tests.
        /// </summary>
        private static readonly string Root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "sharepoint-" + Guid.NewGuid())).FullName;
        /// <summary>
        /// Each instance's own site path. Stored strips the slashes to turn it into a folder under
        /// Root.
        /// </summary>
        private readonly string _site = "/sites/" + Guid.NewGuid().ToString("N");
        private readonly List<string> _log = new List<string>();
        private readonly string _document = Path.Combine(Directory.CreateDirectory(Path.Combine(Root, "documents", Guid.NewGuid().ToString("N"))).FullName, "invoice.pdf");

        public SharePointConnectorTests()
        {
            Environment.SetEnvironmentVariable("SHAREPOINT_STANDIN_ROOT", Root);
            // Template 101 is a document library and 100 a generic list. Customer_x0020_Name is
            // the internal name of the column titled Customer Name, with the space encoded as
            // _x0020_.
            AddList("Documents", 101, "<Field Name='Customer' DisplayName='Customer' Type='Text' />");
            AddList("Requests", 100, "<Field Name='Customer_x0020_Name' DisplayName='Customer Name' Type='Text' />");
            File.WriteAllText(_document, "pdf " + Guid.NewGuid());
        }

        private void AddList(string title, int template, string fields)
        {
            // Creating Forms also creates the library folder. list.xml gives every list a Title
            // field plus the extra ones.
            var forms = Directory.CreateDirectory(Stored(title + "/Forms"));
            File.WriteAllText(Path.Combine(forms.FullName, "list.xml"),
                $"<List Id='{Guid.NewGuid()}' Title='{title}' BaseTemplate='{template}'><Field Name='Title' DisplayName='Title' Type='Text' />{fields}</List>");
        }

        private string Stored(string path) => Path.Combine(Root, _site.Trim('/'), path);

        /// <summary>
        /// Finds the one item whose Title value equals title. Single throws if none or several
        /// match.
        /// </summary>
        private static XElement Item(XElement list, string title) =>
            list.Elements("Item").Single(i => i.Elements("Value").Any(v => (string)v.Attribute("Name") == "Title" && v.Value == title));

        private static string Value(XElement item, string name) => item.Elements("Value").Single(v => (string)v.Attribute("Name") == name).Value;

        /// <summary>
        /// connection replaces the credential lines, and null means on-premises with a user name
        /// and password.
        /// </summary>
        private IQualetoConnector Connector(Action<SharePointSettings> configure, string connection = null)
        {
            connection = connection ?? "SpOnline=false\nCredentials.UserName=qualeto\nCredentials.Password=secret\n";
            var connector = ConnectorHost.Program.Compose(typeof(SharePointConnector).Assembly.Location,
                Hosts.Connections($"[sp]\nname=Team site\nRunTimeURL=http://localhost{_site}\n" + connection));
            // The destination and mapping libraries both default to Documents. With no metadata,
            // the Batch and Customer tags fall back to B1 and Nobody.
            var settings = new SharePointSettings(null) { ConnectionId = "sp", Connection = "Team site", DestinationLibraryTitle = "Documents", MappingLibraryTitle = "Documents" };
            settings.ConnectorQuestions.Add(new ConnectorQuestion { TagName = "Batch", Question = "Batch?", DefaultValue = "B1" });
            settings.ConnectorQuestions.Add(new ConnectorQuestion { TagName = "Customer", Question = "Customer?", DefaultValue = "Nobody" });
            configure(settings);
            connector.Settings = settings.GetSettingsXml();
            connector.LogMessageEvent += (s, e) => _log.Add(e.LogType + ": " + e.Message);
            return connector;
        }

        [Fact]
        public void UploadCreatesTheFolderAndSetsTheFieldsFromTheQuestionsDefaults()
        {
            Connector(s =>
            {
                // Folder in/[Batch] becomes in/B1 and is created, and FileName [Customer]-invoice
                // becomes Nobody-invoice, with the document's .pdf added.
                s.DestinationFolder = "in/[Batch]";
                s.FileName = "[Customer]-invoice";
                s.Fields.Add(new SharePointLibraryField { Key = "Customer", Title = "Customer", Value = "[Customer] ([Batch])" });
            }).Upload(_document);

            Assert.Equal(File.ReadAllText(_document), File.ReadAllText(Stored("Documents/in/B1/Nobody-invoice.pdf")));
            // A fresh site, so the library holds only this one item.
            var item = XElement.Load(Stored("Documents/Forms/list.xml")).Element("Item");
            Assert.Equal(_site + "/Documents/in/B1/Nobody-invoice.pdf", (string)item.Attribute("FileRef"));
            Assert.Equal("Nobody (B1)", Value(item, "Customer"));
            Assert.Null(item.Attribute("CheckedOut"));
            Assert.Contains("Info: Creating folder: " + _site + "/Documents/in/B1", _log);
            Assert.Equal("Info: Upload successful", _log.Last());

            var store = Guid.NewGuid();
            // A term store and a term set sharing one id, with the single term Gold.
            File.WriteAllText(Path.Combine(Root, "taxonomy.xml"), $"<TermStores><TermStore Id='{store}'><TermSet Id='{store}'><Term Id='{Guid.NewGuid()}' Name='Gold' /></TermSet></TermStore></TermStores>");
            // Silver is not a term of that set: the connector logs it and still uploads, here
            // under the document's own name, since FileName is unset.
            Connector(s => s.Fields.Add(new SharePointLibraryField { Key = "Customer", Title = "Customer", Type = "TaxonomyFieldType", Value = "Silver", TermStoreGuid = store, TermSetGuid = store })).Upload(_document);
            Assert.Contains("Info: Invalid value for field: Silver:Customer", _log);
            Assert.True(File.Exists(Stored("Documents/invoice.pdf")));
        }

        [Fact]
        public void UploadExternalNamesTheFileFromTheMetadataElseTheNameGiven()
        {
            var metadata = new Dictionary<string, string> { { "Customer", "ACME" } };
            // The library title is an expression too: [Customer] archive becomes ACME archive, and
            // the name given, scan 1, gets the document's extension.
            Connector(s => s.DestinationLibraryTitle = "[Customer] archive").UploadExternal(_document, metadata, "scan 1", null);
            Assert.True(File.Exists(Stored("ACME archive/scan 1.pdf")));

            // Setting FileLeafRef names the file: "[Customer]: [Batch]?" becomes "ACME: B1?", and
            // ':' and '?' are written as their hex codes _3A and _3F, giving ACME_3A B1_3F.pdf.
            Connector(s => s.Fields.Add(new SharePointLibraryField { Key = "FileLeafRef", Value = "[Customer]: [Batch]?" })).UploadExternal(_document, metadata, "scan 1", null);
            Assert.True(File.Exists(Stored("Documents/ACME_3A B1_3F.pdf")));

            // The last argument, a folder expression, takes the place of DestinationFolder:
            // picked/[Customer] becomes picked/ACME, and in is not used.
            Connector(s => s.DestinationFolder = "in").UploadExternal(_document, metadata, "scan 2", "picked/[Customer]");
            Assert.True(File.Exists(Stored("Documents/picked/ACME/scan 2.pdf")));
        }

        [Fact]
        public void AnExistingNameIsNumberedRefusedOrOverwritten()
        {
            // [UNIQUENUMBER] counts from 0 to the first name not yet taken: scan0, then scan1,
            // then scan2.
            Connector(s => s.FileName = "scan[UNIQUENUMBER]").Upload(_document);
            Connector(s => s.FileName = "scan[UNIQUENUMBER]").Upload(_document);
            Connector(s => s.FileName = "scan[UNIQUENUMBER]").Upload(_document);
            Assert.Equal(new[] { "scan0.pdf", "scan1.pdf", "scan2.pdf" }, Directory.GetFiles(Stored("Documents")).Select(Path.GetFileName).OrderBy(n => n));

            // Without the tag, an existing name is refused, and the message gives the full site
            // path and the library.
            var refused = Assert.Throws<ConnectorException>(() => Connector(s => s.FileName = "scan0").Upload(_document));
            Assert.Equal($"Upload failed: The file {_site}/Documents/scan0.pdf already exists in the library Documents", refused.Message);

            File.WriteAllText(_document, "second");
            Connector(s => { s.FileName = "scan0"; s.Overwrite = true; }).Upload(_document);
            Assert.Equal("second", File.ReadAllText(Stored("Documents/scan0.pdf")));
        }

        [Fact]
        public void BlockedExtensionsAndMissingColumnsFailAndLeaveNoFile()
        {
            var json = Path.ChangeExtension(_document, "json");
            File.WriteAllText(json, "{}");
            var blocked = Assert.Throws<ConnectorException>(() => Connector(s => { }).Upload(json));
            Assert.Equal("Upload failed: SharePoint does not accept files with this extension", blocked.Message);

            // A field for a column the library lacks fails after the file was stored, so the
            // connector deletes the document again.
            var missing = Assert.Throws<ConnectorException>(() =>
                Connector(s => s.Fields.Add(new SharePointLibraryField { Key = "Gone", Title = "Gone", Value = "x" })).Upload(_document));
            Assert.StartsWith("Upload failed: Unable to set the fields of the document: Column 'Gone' does not exist", missing.Message);
            Assert.Contains("Info: The uploaded document was deleted", _log);
            // Documents is empty after both failures.
            Assert.Empty(Directory.GetFiles(Stored("Documents")));
        }

        [Fact]
        public void AListGetsAnItemWithTheDocumentAttached()
        {
            Action<SharePointSettings> toList = s =>
            {
                s.DestinationLibraryTitle = "Requests";
                s.FileName = "Request [Customer] [UNIQUENUMBER]";
                s.Fields.Add(new SharePointLibraryField { Key = "Customer_x0020_Name", Title = "Customer Name", Value = "[Customer]" });
            };
            // Two uploads to the list. Each adds an item whose title is FileName with
            // [UNIQUENUMBER] counted, 0 then 1.
            Connector(toList).Upload(_document);
            Connector(toList).Upload(_document);

            var list = XElement.Load(Stored("Requests/Forms/list.xml"));
            Assert.Equal("Nobody", Value(Item(list, "Request Nobody 0"), "Customer_x0020_Name"));
            // The document is attached to the item and stored under Attachments/<item Id>/ as the
            // title plus .pdf.
            var second = (string)Item(list, "Request Nobody 1").Attribute("Id");
            Assert.Equal(File.ReadAllText(_document), File.ReadAllText(Stored($"Requests/Attachments/{second}/Request Nobody 1.pdf")));

            // A list refuses a second item with a title already used.
            var duplicate = Assert.Throws<ConnectorException>(() => Connector(s => { s.DestinationLibraryTitle = "Requests"; s.FileName = "Request Nobody 0"; }).Upload(_document));
            Assert.Equal("Upload failed: An item with this title already exists in the list", duplicate.Message);

            // A document that does not exist fails without adding an item, so the count stays 2.
            Assert.Throws<ConnectorException>(() => Connector(toList).Upload(Path.ChangeExtension(_document, "missing")));
            Assert.Equal(2, XElement.Load(Stored("Requests/Forms/list.xml")).Elements("Item").Count());
        }

        [Fact]
        public void AnOAuth2UploadSendsALargeFileInChunks()
        {
            var large = Path.ChangeExtension(_document, "bin");
            // The file is 7 MiB plus 5 bytes, so its size is no whole number of mebibytes. The
            // pattern repeats every 251 bytes, so a piece stored at a shifted offset would show as
            // a mismatch.
            var content = Enumerable.Range(0, 7 * 1024 * 1024 + 5).Select(i => (byte)(i % 251)).ToArray();
            File.WriteAllBytes(large, content);
            // An online connection with an OAuth2 token instead of credentials. The test checks
            // only that the stored bytes match.
            Connector(s => { }, "SpOnline=true\nOAuth2=token\n").Upload(large);
            Assert.Equal(content, File.ReadAllBytes(Stored("Documents/invoice.bin")));

            // An on-premises connection without Credentials lines fails while the connector is
            // being configured.
            var noCredentials = Assert.Throws<ConnectorException>(() => Connector(s => { }, "SpOnline=false\n").Upload(_document));
            Assert.Equal("SharePoint configuration failed: The connection has no credentials", noCredentials.Message);
        }

        [Fact]
        public void SettingsSurviveARoundTripAndAreDescribed()
        {
            var connector = Connector(s =>
            {
                s.DestinationFolder = "in";
                s.Overwrite = true;
                s.Fields.Add(new SharePointLibraryField { Key = "Customer", Title = "Customer", Type = "Text", Value = "[Customer]" });
            });
            var again = new SharePointSettings(connector.Settings);
            Assert.Equal(("sp", "Team site", "Documents", "in", true), (again.ConnectionId, again.Connection, again.DestinationLibraryTitle, again.DestinationFolder, again.Overwrite));
            var field = Assert.Single(again.Fields);
            Assert.Equal(("Customer", "Customer", "Text", "[Customer]"), (field.Key, field.Title, field.Type, field.Value));
            // GetTypes gives the questions in the order Connector added them.
            Assert.Equal(new[] { "Batch", "Customer" }, ((List<ConnectorQuestion>)connector.GetTypes()).Select(q => q.TagName));
            // The five connection properties the connector defines, in this order.
            Assert.Equal(new[] { "SpOnline", "DesignTimeURL", "RunTimeURL", "OAuth2", "Credentials" },
                ((Connector.Connections.IQualetoConnections)connector).ConnectionPropertyDefinitions.Select(p => p.Name));
            // Labels are padded with spaces before the colon, so the patterns allow any run of
            // them.
            Assert.Matches("Destination library +: Documents", connector.SettingsDescription);
            Assert.Matches(@"Customer +: \[Customer\]", connector.SettingsDescription);
        }
    }
}
