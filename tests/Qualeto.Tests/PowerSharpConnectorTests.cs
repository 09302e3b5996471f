/*
 * Runs the PowerSharp connector, which compiles and executes a C# script on upload, and checks
 * what the script sees and logs. Each test instance works in its own temp folder, which Dispose
 * deletes after the test. Connector composes the connector with no host connections and gives it a
 * script, inline or from a file, plus external references, then records each log message. Scripts
 * reach the document and tags through ScriptMetadataService, whose Log and Warning give
 * Information and Warning entries and whose Error fails the upload. The last test exports the
 * script and references, imports them into a folder and runs the copies.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Qualeto.Connector.PowerSharp;
using Qualeto.Connector.PowerSharp.Exceptions;
using Qualeto.Connectors;
using Xunit;

namespace Qualeto.Tests
{
    public class PowerSharpConnectorTests : IDisposable
    {
        private readonly string _folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "powersharp-" + Guid.NewGuid())).FullName;
        private readonly List<string> _log = new List<string>();

        public void Dispose() => Directory.Delete(_folder, true);

        /// <summary>
        /// scriptFile may be null or name a missing file. externalReferences lists assemblies
        /// handed to the script.
        /// </summary>
        private IQualetoImportExportConnector Connector(string script, string scriptFile = null, params string[] externalReferences)
        {
            var settings = new PowerSharpConnectorSettings(null)
            {
                ScriptType = "C#",
                PowerSharpScript = script,
                ScriptFilePath = scriptFile
            };
            settings.ExternalReferences.AddRange(externalReferences);
            // Client has a default (ACME), so scripts see it when the metadata lacks it. Batch has
            // no question at all.
            settings.ConnectorQuestions.Add(new Question.Models.ConnectorQuestion { TagName = "Client", Question = "Client?", DefaultValue = "ACME" });
            var connector = (IQualetoImportExportConnector)ConnectorHost.Program.Compose(
                typeof(PowerSharpConnector).Assembly.Location, Hosts.NoConnections());
            connector.Settings = settings.GetSettingsXml();
            connector.LogMessageEvent += (s, e) => _log.Add(e.LogType + ": " + e.Message);
            return connector;
        }

        /// <summary>
        /// The path is the same on each call and the file is rewritten, so a test can upload more
        /// than once.
        /// </summary>
        private string Document()
        {
            var path = Path.Combine(_folder, "invoice.pdf");
            File.WriteAllText(path, "pdf");
            return path;
        }

        [Fact]
        public void ScriptLogsAndReadsTagsFromTheMetadataElseTheQuestions()
        {
            var connector = Connector(
                "ScriptMetadataService.Log(System.IO.Path.GetFileName(ScriptMetadataService.DocumentName) + \" for \" + ScriptMetadataService.ParseExpression(\"[Client]\"));" +
                "ScriptMetadataService.Warning(ScriptMetadataService.ParseExpression(\"[Batch]\"));");
            // The metadata gives Batch B7 and lacks Client, so [Client] resolves to the question
            // default, ACME.
            connector.UploadExternal(Document(), new Dictionary<string, string> { { "Batch", "B7" } }, "invoice.pdf", null);
            Assert.Equal(new[] { "Information: invoice.pdf for ACME", "Warning: B7", "Information: Script executed" }, _log);

            _log.Clear();
            // Upload passes no metadata: [Client] still gives ACME, while [Batch], with neither
            // metadata nor a question, gives an empty string, hence "Warning: ".
            connector.Upload(Document());
            Assert.Equal(new[] { "Information: invoice.pdf for ACME", "Warning: ", "Information: Script executed" }, _log);
        }

        [Fact]
        public void ErrorOrACompileFailureOrNoScriptFailsTheUpload()
        {
            // Error in a script fails the upload, with its text as the exception message.
            var error = Assert.Throws<PowerSharpException>(() => Connector("ScriptMetadataService.Error(\"no client\");").Upload(Document()));
            Assert.Equal("no client", error.Message);
            // A compile failure reports the compiler diagnostics, which carry codes starting
            // "error CS".
            error = Assert.Throws<PowerSharpException>(() => Connector("this is not C#").Upload(Document()));
            Assert.Contains("error CS", error.Message);
            error = Assert.Throws<PowerSharpException>(() => Connector(" ").Upload(Document()));
            Assert.Equal("There is no script to run", error.Message);
        }

        [Fact]
        public void TheEngineReturnsTheScriptsValueAndReportsOnlyErrorsAsCompilerErrors()
        {
            // The engine on its own: Execute returns the script's last value, and Compile lists
            // only errors, so the #warning line leaves CompilerErrors empty.
            var engine = new Connector.PowerSharp.RoslynExtentions.ScriptingEngine();
            Assert.Equal(2, engine.Execute("1 + 1", default).ReturnValue);
            Assert.Empty(engine.Compile("#warning check\n1 + 1").CompilerErrors);
            Assert.NotEmpty(engine.Compile("this is not C#").CompilerErrors);
        }

        [Fact]
        public void ScriptFileComesBeforeTheInlineScript()
        {
            var file = Path.Combine(_folder, "script.csx");
            File.WriteAllText(file, "ScriptMetadataService.Log(\"from file\");");
            // With an existing script file the inline script does not run, so the first log entry
            // is the file's.
            Connector("ScriptMetadataService.Log(\"inline\");", file).Upload(Document());
            Assert.Equal("Information: from file", _log[0]);

            _log.Clear();
            // When the file is missing, the inline script runs instead, without failing.
            Connector("ScriptMetadataService.Log(\"inline\");", Path.Combine(_folder, "missing.csx")).Upload(Document());
            Assert.Equal("Information: inline", _log[0]);
        }

        [Fact]
        public void ExportThenImportGivesAConnectorThatRunsTheCopies()
        {
            var file = Path.Combine(_folder, "script.csx");
            File.WriteAllText(file, "ScriptMetadataService.Log(typeof(Qualeto.Question.Models.ConnectorQuestion).Name);");
            var library = typeof(Question.Models.ConnectorQuestion).Assembly.Location;
            // No inline script is given, so everything the connector runs comes from the file and
            // the reference.
            var connector = Connector(null, file, library);
            var exported = connector.Export();
            // Export gives name|path pairs joined by '|': the external references come first, then
            // the script file.
            Assert.Equal("Qualeto.Question.dll|" + library + "|script.csx|" + file, exported);

            var destination = Path.Combine(_folder, "imported");
            // Import copies the files into a fixed subfolder of destination and rewrites the
            // connector's own Settings to point at the copies.
            connector.Import(0, exported, destination);
            var copies = Path.Combine(destination, "{11111111-2222-3333-4444-555555555551}");
            var settings = XElement.Parse(connector.Settings);
            Assert.Equal(Path.Combine(copies, "script.csx"), settings.Element("scriptfilepath").Value);
            Assert.Equal(Path.Combine(copies, "Qualeto.Question.dll"), settings.Element("externalreferences").Value);

            // Deleting the original shows that the upload runs the imported copy.
            File.Delete(file);
            connector.Upload(Document());
            Assert.Equal("Information: ConnectorQuestion", _log[0]);
            // The description's last non-blank line lists the question as "tag : text".
            Assert.Equal("Client : Client?", connector.SettingsDescription.Split('\n').Last(l => l.Trim().Length > 0).Trim());
        }
    }
}
