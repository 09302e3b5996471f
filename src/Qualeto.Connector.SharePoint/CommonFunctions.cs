using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml.Linq;
using Qualeto.Connector.SharePoint.Helpers;
using Qualeto.Connector.SharePoint.Properties;
using Qualeto.Connector.SharePoint.SharePointApi;
using Qualeto.Question.Models;
using Microsoft.SharePoint.Client;
using Microsoft.SharePoint.Client.Taxonomy;
using File = Microsoft.SharePoint.Client.File;

namespace Qualeto.Connector.SharePoint
{
    /// <summary>
    /// Methods to perform SharePoint upload operations.
    /// </summary>
    public static partial class CommonFunctions
    {
        /// <summary>
        /// Modify authentication method to allow login via online Microsoft 365
        /// </summary>
        /// <param name="context">ClientContext used for access to web services</param>
        /// <param name="userName">Username for login to Sharepoint</param>
        /// <param name="password">Password for login to Sharepoint</param>
        /// <param name="url">Sharepoint URL</param>
        public static void Prepare360(ClientContext context, string userName, string password, string url)
        {
            // 1,800,000 ms is a 30 minute timeout.
            context.RequestTimeout = 1800000;
            var mso = new MsOnlineClaimsHelper(userName, password, url);
            // The handler runs before every request this context sends.
            context.ExecutingWebRequest += mso.ClientContextExecutingWebRequest;
        }

        /// <summary>
        /// Get base url of SharePoint (removing /sites/...)
        /// </summary>
        /// <param name="url">SharePoint URL</param>
        /// <returns>Base url</returns>
        public static string GetUrlRoot(string url)
        {
            if (String.IsNullOrEmpty(url))
            {
                throw new ArgumentException(Resources.URL_EMPTY);
            }

            UriBuilder uri = new UriBuilder(url);

            string absoluteRoot = uri.Scheme + "://" + uri.Host + ":" + uri.Port;

            return absoluteRoot;
        }

        /// <summary>
        /// Generate unique file name based on unique number increments 
        /// </summary>
        /// <param name="modifiedFileName">Modified file name</param>
        /// <param name="counterString">Value of counter</param>
        /// <param name="rawFileName">Raw file name</param>
        /// <param name="sourceFileExtension">Source file extension</param>
        /// <param name="files">Collection of files in current directory</param>
        /// <param name="urlSeparator">Character separator</param>
        /// <param name="questions">Collection of connector questions</param>
        /// <param name="dvMetadataValues">Dictionary of data variables set from SCB processdefinition file</param>
        /// <returns>Unique file name</returns>
        public static string GenerateUniqueFileName(ref string modifiedFileName, ref string counterString, 
            string rawFileName, string sourceFileExtension, IEnumerable<File> files, 
            char urlSeparator, List<ConnectorQuestion> questions, Dictionary<string, string> dvMetadataValues)
        {
            // The counter is pre-incremented, so the first candidate uses 1.
            int counter = 0;
            string baseFileName = ParseExpression(rawFileName, questions, dvMetadataValues);
            string newFileName = baseFileName;
            bool foundExisting = true;
            while (foundExisting)
            {
                // Each pass cuts modifiedFileName back to its last separator before appending the
                // new candidate, so it ends as folder plus final name. With no separator it ends
                // as just the name.
                int lastOccurrenceOfDocumentSeparator = modifiedFileName.LastIndexOf(urlSeparator.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal);
                modifiedFileName = modifiedFileName.Substring(0, lastOccurrenceOfDocumentSeparator + 1);
                counterString = (++counter).ToString(CultureInfo.InvariantCulture);
                // Both tag forms take the same number. The extension is appended after
                // replacement, so tags are never looked for in it.
                newFileName = baseFileName.Replace("[SPOUNIQUENUMBER]", counterString);
                newFileName = newFileName.Replace("[UNIQUENUMBER]", counterString) + sourceFileExtension;
                newFileName = UriEncoder.EncodeSharepointFileName(newFileName);
                // '%' from encoding becomes '_', the same substitution UploadDocument applies to
                // the path, so candidates compare against existing names consistently.
                newFileName = newFileName.Replace('%', '_');
                modifiedFileName += newFileName;

                // Compares against the snapshot passed in, so files added after it was loaded are
                // not seen. For example, "Scan_[UNIQUENUMBER]" with ".pdf" tries Scan_1.pdf, then
                // Scan_2.pdf, and so on, before encoding.
                foundExisting = FileExists(newFileName, files);
            }

            return newFileName;
        }

        /// <summary>
        /// Determines if existing file with specified file name exists 
        /// </summary>
        /// <param name="newFileName">Raw file name</param>
        /// <param name="files">Sharepoint files</param>
        /// <returns>State</returns>
        public static bool FileExists(string newFileName, IEnumerable<File> files)
        {
            // Exact, case-sensitive ordinal match on the name.
            return files.Any(file => file.Name.Equals(newFileName));
        }

        /// <summary>
        /// Determines if existing file with specified file name exists 
        /// </summary>
        /// <param name="newFileName">Raw file name</param>
        /// <param name="files">Xelements containing files</param>
        /// <returns>State</returns>
        public static bool FileExists(string newFileName, IEnumerable<XElement> files)
        {
            bool retValue = false;
            foreach (XElement file in files)
            {
                // Elements without a FileName child never count as a match.
                XElement element = file.Element("FileName");
                if (element == null)
                {
                    continue;
                }

                if (!element.Value.Equals(newFileName))
                {
                    continue;
                }

                retValue = true;
                break;
            }

            return retValue;
        }

        /// <summary>
        /// Update list item fields using SharePoint settings and optional unique number and xml metadata settings
        /// </summary>
        /// <param name="context">ClientContext used for access to web services</param>
        /// <param name="uploadedFile">File item</param>
        /// <param name="settings">SharePoint settings</param>
        /// <param name="uniqueNumberTagValue">Current Unique number value</param>
        /// <param name="logMessage">Method to log text message</param>
        /// <param name="questions">Collection of connector questions</param>
        /// <param name="dvMetadataValues">Dictionary of metadata field values</param>
        public static void UpdateFields(ClientContext context, File uploadedFile, SharePointSettings settings, 
            string uniqueNumberTagValue, Action<string> logMessage, List<ConnectorQuestion> questions, 
            Dictionary<string, string> dvMetadataValues, out string warnings)
        {
            // Fields are edited under a checkout. The check also loads the file, so CheckOutType
            // is current below.
            if (!IsFileCheckedOut(context, uploadedFile))
            {
                CheckOutFile(context, uploadedFile);
            }

            ListItem item = uploadedFile.ListItemAllFields;
            warnings = null;

            // FileLeafRef is excluded because the file name is decided by the upload, not by field
            // values.
            IEnumerable<SharePointLibraryField> libraryFields = from SharePointLibraryField field in settings.Fields
                                                                where field.Key != "FileLeafRef"
                                                                select field;
            foreach (SharePointLibraryField field in libraryFields)
            {
                            // The unique tags are replaced before ParseExpression, so a question
                            // or metadata entry with the same tag name cannot supply them.
                            string value = field.Value.Replace("[SPOUNIQUENUMBER]", uniqueNumberTagValue);
                value = value.Replace("[UNIQUENUMBER]", uniqueNumberTagValue);
                value = ParseExpression(value, questions, dvMetadataValues);
                if (field.Type != null && field.Type.Equals(SharePointConstants.TaxonomyFieldTypeString))
                {
                    // The term lookup uses a separate context with the settings' user and
                    // password. It is disposed after each field.
                    var credentials = new NetworkCredential(settings.UserName, settings.Password);
                    using var clientContext = new ClientContext(settings.RunTimeUrl) { Credentials = credentials };
                    Guid? termGuid = GetTermGuid(value, clientContext, settings.RunTimeUrl, 
                        credentials, field.TermStoreGuid, field.TermSetGuid);

                    if (!termGuid.HasValue)
                    {
                        logMessage(string.Format(Resources.INVALID_VALUE_FOR_FIELD, value, field.Title));
                        // An unmatched term is logged and the field is cleared, and the update
                        // continues.
                        value = "";
                    }
                    else
                    {
                        // Managed metadata is written as "-1;#label|guid", for example
                        // "-1;#Finance|<term guid>".
                        value = "-1;#" + value + "|" + termGuid;
                    }
                }

                item[field.Key] = ParseExpression(value, questions, dvMetadataValues);
                // Updates are only queued here. They reach the server with the check-in query
                // below or the caller's next ExecuteQuery.
                item.Update();
            }

            if (uploadedFile.CheckOutType != CheckOutType.None)
            {
                uploadedFile.CheckIn(String.Empty, CheckinType.MajorCheckIn);
                context.Load(uploadedFile);
                context.ExecuteQuery();
            }
        }

        /// <summary>
        /// Determine if provided file is checked out
        /// </summary>
        /// <param name="context">ClientContext used for access to web services</param>
        /// <param name="uploadedFile">File object to test</param>
        /// <returns>State</returns>
        private static bool IsFileCheckedOut(ClientContext context, File uploadedFile)
        {
            context.Load(uploadedFile);
            context.ExecuteQuery();
            return !(uploadedFile.CheckOutType == CheckOutType.None);
        }

        /// <summary>
        /// Check out provided file
        /// </summary>
        /// <param name="context">ClientContext used for access to web services</param>
        /// <param name="uploadedFile">File object to check out</param>
        private static void CheckOutFile(ClientContext context, File uploadedFile)
        {
            uploadedFile.CheckOut();
            context.Load(uploadedFile);
            context.ExecuteQuery();
        }

        /// <summary>
        /// Attempt to locate term guid from term within term set 
        /// </summary>
        /// <param name="term">Root term or term set</param>
        /// <param name="queryTermLabel">Queried term label</param>
        /// <param name="context">Sharepoint client context</param>
        /// <returns>Term guid for valid term match, null for no match found</returns>
        private static Guid? GetTermGuid(Term term, string queryTermLabel, 
            ClientRuntimeContext context)
        {
            // Only leaf terms are compared, so a term with children can never match itself, only
            // its descendants. The comparison ignores case through culture-sensitive ToLower.
            if (term.TermsCount == 0)
            {
                return term.Name.ToLower().Equals(queryTermLabel.ToLower()) 
                    ? term.Id 
                    : (Guid?)null;
            }

            // One round trip per term that has children.
            context.Load(term.Terms);
            context.ExecuteQuery();
            foreach (Term subTerm in term.Terms)
            {
                Guid? termId = GetTermGuid(subTerm, queryTermLabel, context);
                if (termId.HasValue)
                {
                    return termId;
                }
            }
            
            return null;
        }

        /// <summary>
        /// Upload file via file system access and retrieve file items based on file name
        /// </summary>
        /// <param name="documentName">Source file name</param>
        /// <param name="context">ClientContext used for access to web services</param>
        /// <param name="modifiedFileName">Destination file name</param>
        /// <param name="settings">SharePoint settings</param>
        /// <returns>Uploaded file object</returns>
        public static File UploadFile(string documentName, ClientContext context, string modifiedFileName, SharePointSettings settings)
        {
            // FileShare.ReadWrite lets the source be read while another process still has it open
            // for writing.
            using (var stream = new FileStream(documentName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                // SaveBinaryDirect sends the content at once instead of queueing it with the
                // context's batch.
                File.SaveBinaryDirect(context, modifiedFileName, stream, settings.Overwrite);
            }

            // Returns an unloaded reference, so callers must Load it before reading its
            // properties.
            File uploadedFile = context.Web.GetFileByServerRelativeUrl(modifiedFileName);
            return uploadedFile;
        }

        /// <summary>
        /// Upload file via chunks and retrieve file items based on file name
        /// </summary>
        /// <param name="documentName">Source file name</param>
        /// <param name="context">ClientContext used for access to web services</param>
        /// <param name="modifiedFileName">Destination file name</param>
        /// <param name="settings">SharePoint settings</param>
        /// <param name="library">Destination library</param>
        /// <param name="chunkSizeMb">Size of upload via chunks (3 for 3 Mb)</param>
        /// <returns>Uploaded file object</returns>
        public static File UploadFileChunked(string documentName, ClientContext context, string modifiedFileName, SharePointSettings settings, List library, int chunkSizeMb = 3)
        {
            using (var stream = new FileStream(documentName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                // The default of 3 gives 3,145,728-byte blocks. A file of exactly one block goes
                // up in a single request.
                var blockSize = chunkSizeMb * 1024 * 1024;
                FileInfo fileInfo = new FileInfo(documentName);
                long fileSize = fileInfo.Length;

                FileCreationInformation fileInfoNew = new FileCreationInformation
                {
                    ContentStream = fileSize > blockSize ? new MemoryStream() : stream,
                    Overwrite = settings.Overwrite,
                    Url = modifiedFileName
                };

                var uploadFile = library.RootFolder.Files.Add(fileInfoNew);

                if (fileSize <= blockSize)
                {
                    context.Load(uploadFile);
                    context.ExecuteQuery();
                    return uploadFile;
                }

                byte[] buffer = new byte[blockSize];
                var uploadId = Guid.NewGuid();
                ClientResult<long> bytesUploaded = new ClientResult<long>();

                int read;
                while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    using (var ms = new MemoryStream(buffer, 0, read)) 
                    { 
                        // The last chunk is recognised by the stream position reaching the size
                        // read up front. For example, 7,340,032 bytes in 3,145,728-byte blocks:
                        // the first chunk starts the upload, the second continues at 3,145,728,
                        // and the third, 1,048,576 bytes, finishes at 6,291,456.
                        if (stream.Position == fileSize) //Last part of the file
                        {
                            uploadFile = uploadFile.FinishUpload(uploadId, bytesUploaded.Value, ms);
                            context.Load(uploadFile);
                            context.ExecuteQuery();
                            return uploadFile;
                        }

                        // A fresh ClientResult holds 0, so a zero value marks the first chunk. The
                        // returned offset is only filled after the ExecuteQuery below, which must
                        // run before the next chunk.
                        bytesUploaded = bytesUploaded.Value == 0
                            //start upload
                            ? uploadFile.StartUpload(uploadId, ms)
                            //continue upload
                            : uploadFile.ContinueUpload(uploadId, bytesUploaded.Value, ms);
                        context.ExecuteQuery();
                    } 
                }
            }

            // Reached only if reading stops before the position equals the recorded size. The
            // caller then gets null.
            return null;
        }

        /// <summary>
        /// Main method to handle the upload of  a document to Sharepoint
        /// </summary>
        /// <param name="documentName">Source file name</param>
        /// <param name="context">ClientContext used for access to web services</param>
        /// <param name="settings">SharePoint settings</param>
        /// <param name="logMessage">Method to log text message</param>
        /// <param name="logWarning">Method to log text warning</param>
        /// <param name="filenameMetadataTagName">Current Unique number value</param>
        /// <param name="questions">Collection of connector questions</param>
        /// <param name="uploadStrategy">Sharepoint upload strategy</param>
        /// <param name="name">Incoming document name</param>
        /// <param name="dvMetadataValues">Optional dictionary of metadata field values</param>
        public static void UploadDocument(SharePointSettings settings, Action<string> logMessage, Action<string> logWarning, ClientContext context,
            String documentName, string filenameMetadataTagName, SharepointUploadStrategy uploadStrategy, string name,
            List<ConnectorQuestion> questions, Dictionary<string, string> dvMetadataValues = null)
        {
            try
            {
                var accessMethod = new SharepointSdkAccessMethod(context);

                string destinationUrl = settings.RunTimeUrl;
                String parsedLibrary = ParseExpression(settings.DestinationLibraryTitle, questions, dvMetadataValues);
                String parsedDestinationFolder = ParseExpression(settings.DestinationFolder, questions, dvMetadataValues);

                // format sharepoint file name
                String rawSharepointFileName = Path.GetFileNameWithoutExtension(documentName);
                // Name precedence is settings.FileName, then name, then the source file name. A
                // non-empty FileLeafRef field below overrides all of them.
                if (!String.IsNullOrEmpty(settings.FileName))
                {
                    rawSharepointFileName = settings.FileName;
                }
                else if (!String.IsNullOrEmpty(name))
                {
                    rawSharepointFileName = name;
                }

                logMessage(string.Format(Resources.CONTACTING_SERVER_LOG_MESSAGE + destinationUrl));

                // retrieve document library reference - get existing one or else create the library
                List library;
                // Any ServerException on lookup is taken as a missing library, which is then
                // created from the mapping library's template.
                try
                {
                    library = accessMethod.GetLibraryList(parsedLibrary);
                    context.Load(library);
                    context.Load(library.RootFolder);
                    context.ExecuteQuery();
                }
                catch (ServerException)
                {
                    library = CreateLibrary(parsedLibrary, context, settings.MappingLibraryTitle);
                    context.Load(library);
                    context.Load(library.RootFolder);
                    context.ExecuteQuery();
                }

                // The path is the root folder, the optional folder, the name and the extension.
                // "//" is collapsed because the parsed folder may carry its own slashes, for
                // example "/Docs/" + "/In/" becomes "/Docs/In/".
                string fullServerFilePath = library.RootFolder.ServerRelativeUrl + "/";
                if (!String.IsNullOrEmpty(parsedDestinationFolder))
                {
                    fullServerFilePath += parsedDestinationFolder + "/";
                }

                IEnumerable<SharePointLibraryField> fileNameFields = from SharePointLibraryField field in settings.Fields
                                                                     where field.Key.Equals("FileLeafRef") && !String.IsNullOrEmpty(field.Value)
                                                                     select field;

                IList<SharePointLibraryField> fieldsList = fileNameFields as IList<SharePointLibraryField> ?? fileNameFields.ToList();
                if (fieldsList.Any())
                {
                    rawSharepointFileName = fieldsList.First().Value;
                }

                var tagReplacedName = ParseExpression(rawSharepointFileName, questions, dvMetadataValues);
                // The existence check uses the unique tags set to "0". GenerateUniqueFileName then
                // numbers from 1 when that name is taken.
                var encodedName = tagReplacedName.Replace("[UNIQUENUMBER]", "0");
                encodedName = encodedName.Replace("[SPOUNIQUENUMBER]", "0");

                string sourceFileExtension = Path.GetExtension(documentName);

                logMessage(Resources.REPLACING_ILLEGAL_CHARACTERS_NAME_LOG_MESSAGE);

                string newFileNameWithoutExtension = UriEncoder.EncodeSharepointFileName(encodedName);
                // Keeps the tags so the list item path can number them itself.
                String encodedFileNameWithUniqueTag = UriEncoder.EncodeSharepointFileName(tagReplacedName);
                fullServerFilePath = fullServerFilePath + newFileNameWithoutExtension + sourceFileExtension;
                fullServerFilePath = fullServerFilePath.Replace("//", "/");

                string parentServerFolder = fullServerFilePath.Substring(0, fullServerFilePath.LastIndexOf(
                    '/'.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal));
                FileCollection files = context.Web.GetFolderByServerRelativeUrl(parentServerFolder).Files;

                context.Load(files);

                bool directoryCreated = false;

                // Loading the files of a folder that does not exist raises ServerException. That
                // triggers creation of the whole path, after which the files are reloaded.
                try
                {
                    context.ExecuteQuery();
                }
                catch (ServerException)
                {
                    directoryCreated = true;
                    CreatePath(parentServerFolder, context, library, logMessage);
                }

                if (directoryCreated)
                {
                    files = context.Web.GetFolderByServerRelativeUrl(parentServerFolder).Files;
                    context.Load(files);
                    context.ExecuteQuery();
                }

                string uniqueNumberTagValue = "";

                // This runs after the folder step, so folders may already exist when the extension
                // is rejected.
                if (SharePointConstants.InvalidSharepointFileExtensions.Any(fullServerFilePath.EndsWith))
                {
                    throw new
                        InvalidDataException(
                        Resources.INVALID_FILE_EXTENSION_LOG_MESSAGE);
                }

                // Tag presence is judged on the raw name, before any expression is parsed.
                var uniqueTagExists = rawSharepointFileName.Contains("[UNIQUENUMBER]");
                uniqueTagExists = uniqueTagExists | rawSharepointFileName.Contains("[SPOUNIQUENUMBER]");

                logMessage(Resources.CHECKING_FILE_EXISTS_LOG_MESSAGE);

                // Same '%' substitution as GenerateUniqueFileName, so the name compared below
                // matches the one generated there.
                fullServerFilePath = fullServerFilePath.Replace('%', '_');
                var parsedFileName = fullServerFilePath.Substring(fullServerFilePath.LastIndexOf('/') + 1);
                // Generic lists store the document as an item attachment. Document libraries
                // receive a file.
                var existsAsListItem = library.BaseType == BaseType.GenericList;

                if (existsAsListItem)
                {
                    UploadListItem(context, library, newFileNameWithoutExtension, uniqueTagExists, out parsedFileName, encodedFileNameWithUniqueTag,
                        newFileNameWithoutExtension, settings, logMessage, fullServerFilePath, sourceFileExtension, documentName, questions, dvMetadataValues);
                }
                else 
                {
                    // Case-sensitive comparison against the files loaded above.
                    bool overwriteFile = files.Any(file => file.Name.Equals(parsedFileName));

                    // When overwrite is on, an existing file is replaced. When it is off, a tagged
                    // name is renumbered and an untagged name fails.
                    if (!settings.Overwrite && overwriteFile) 
                    {
                        if (uniqueTagExists)
                        {
                            parsedFileName = GenerateUniqueFileName(
                                ref fullServerFilePath, ref uniqueNumberTagValue, rawSharepointFileName,
                                sourceFileExtension, files, '/', questions, dvMetadataValues);
                            // The path is rebuilt from the parent folder and the generated name.
                            fullServerFilePath = parentServerFolder + "/" + parsedFileName;
                        }
                        else
                        {
                            throw new ConnectorException(
                                String.Format(Resources.FILE_EXISTS_ERROR_MESSAGE, fullServerFilePath,
                                    settings.DestinationLibraryTitle));
                        }
                    }
                    // Keeps the scheme's "//" when the path is an absolute URL.
                    fullServerFilePath = ReplaceDoubleSlashUrl( fullServerFilePath);

                    logMessage(Resources.DESTINATION_FILE_NAME_LOG_MESSAGE + parsedFileName);
                    logMessage(Resources.DESTINATION_SERVER_URL_LOG_MESSAGE + fullServerFilePath);

                    fullServerFilePath = fullServerFilePath.Replace('%', '_');

                    logMessage(Resources.UPLOADING_DOCUMENT_LOG_MESSAGE + fullServerFilePath);

                    // When the context has no Credentials object the upload goes through the
                    // library's file collection in chunks. Otherwise it goes through
                    // SaveBinaryDirect.
                    var uploadedFile = context.Credentials == null ? 
                        UploadFileChunked(documentName, context, fullServerFilePath, settings, library, 3) : 
                        UploadFile(documentName, context, fullServerFilePath, settings);
                    context.ExecuteQuery();

                    logMessage(Resources.DOCUMENT_UPLOAD_SUCCESSFUL_LOG_MESSAGE);

                    if (settings.Fields.Any())
                    {
                        logMessage(Resources.SETTING_FIELDS_LOG_MESSAGE);

                        // If setting fields fails, the uploaded file is deleted so no file is left
                        // with partial metadata. The outer catch then wraps the error again.
                        try
                        {
                            string warnings;
                            UpdateFields(context, uploadedFile, settings, 
                                uniqueNumberTagValue, logMessage, questions, dvMetadataValues, out warnings);
                            if (warnings != null)
                            {
                                logWarning(warnings);
                            }
                        }
                        catch (Exception exception)
                        {
                            uploadedFile.DeleteObject();
                            context.ExecuteQuery();
                            logMessage(Resources.DOCUMENT_DELETED_LOG_MESSAGE);

                            throw new Exception(Resources.FIELD_UPDATE_ERROR + 
                                                              exception.Message + 
                                                              (exception.InnerException == null ? 
                                                                "" : ". " + 
                                                                    exception.InnerException.Message));
                        }
                    }

                    if (settings.Fields.Any())
                    {
                        logMessage(Resources.SETTING_FIELDS_LOG_MESSAGE_COMPLETE);
                    }

                    logMessage(Resources.UPLOAD_SUCCESSFUL_LOG_MESSAGE);
                    // Check-in happens after the fields are set. Server errors from it are
                    // ignored.
                    TryCheckIn(context, uploadedFile);
                }
            }
            catch (Exception exception)
            {
                // Every failure, including ConnectorException, is rethrown with the upload-error
                // prefix. Only the message is carried over.
                throw new ConnectorException(Resources.UPLOAD_ERROR + exception.Message);
            }
        }

        /// <summary>
        /// Attempt to check in current document
        /// </summary>
        /// <param name="context">ClientContext used for access to web services</param>
        /// <param name="uploadedFile">Uploaded file</param>
        private static void TryCheckIn(ClientRuntimeContext context, File uploadedFile)
        {
            try
            {
                // Only ServerException is swallowed. Any other error propagates to the caller.
                uploadedFile.CheckIn(Resources.CHECK_IN, CheckinType.MajorCheckIn);
                context.ExecuteQuery();
            }
            catch (ServerException) { } //ignore any errors related to CheckIn if external List is configured to do so
        }

        /// <summary>
        /// Main method to upload document to Sharepoint
        /// </summary>
        /// <param name="context">ClientContext used for access to web services</param>
        /// <param name="library">Destination library</param>
        /// <param name="encodedTagReplacedName">Upload file name</param>
        /// <param name="uniqueTagExists">State denoting unique tag exists</param>
        /// <param name="parsedFileName">Unique file name</param>
        /// <param name="encodedFileNameWithUniqueTag">File name with any unique tags</param>
        /// <param name="tagReplacedName">Upload file name with any Sharepoint tag modify</param>
        /// <param name="settings">SharePoint settings</param>
        /// <param name="logMessage">Method to log text message</param>
        /// <param name="fullServerFilePath">Destination path</param> 
        /// <param name="sourceFileExtension">File extension</param>
        /// <param name="documentName">Source file name</param>
        /// <param name="questions">Collection of connector questions</param>
        /// <param name="dvMetadataValues">Optional dictionary of metadata field values</param>
        private static void UploadListItem(ClientRuntimeContext context, List library, string encodedTagReplacedName, 
            bool uniqueTagExists, out string parsedFileName, string encodedFileNameWithUniqueTag, string tagReplacedName, 
            SharePointSettings settings, Action<string> logMessage, string fullServerFilePath, string sourceFileExtension, 
            string documentName, List<ConnectorQuestion> questions, Dictionary<string, string> dvMetadataValues)
        {
            // Existence is an exact Title match through CAML.
            bool alreadyExists = ItemExists(context, library, encodedTagReplacedName);

            if (alreadyExists) 
            {
                if (uniqueTagExists)
                {
                    // Numbering here starts at 0, unlike GenerateUniqueFileName, which starts at
                    // 1. The post-increment in the second Replace gives both tag forms the same
                    // number.
                    var uniqueNumberCounter = 0;
                    parsedFileName = encodedFileNameWithUniqueTag;
                    while (alreadyExists)
                    {
                        parsedFileName = encodedFileNameWithUniqueTag.Replace("[UNIQUENUMBER]", uniqueNumberCounter
                            .ToString(CultureInfo.InvariantCulture));
                        parsedFileName = parsedFileName.Replace("[SPOUNIQUENUMBER]", uniqueNumberCounter++
                            .ToString(CultureInfo.InvariantCulture));
                        alreadyExists = ItemExists(context, library, parsedFileName);
                    }
                }
                else 
                {
                    throw new ConnectorException(Resources.DUPLICATE_LIBRARY_ITEM);
                }
            }
            else
            {
                // With no collision, the name with tags set to "0" is used.
                parsedFileName = tagReplacedName;
            }

            var itemCreateInfo = new ListItemCreationInformation();
            ListItem addedItem = library.AddItem(itemCreateInfo);
            // Title is set here, and any configured Title field is skipped below so it cannot
            // override it.
            addedItem["Title"] = parsedFileName;
            if (settings.Fields.Any())
            {
                logMessage(Resources.SETTING_FIELDS_LOG_MESSAGE);
                try
                {
                    foreach (SharePointLibraryField field in settings.Fields)
                    {
                        if (field.Title.Equals("Title"))
                        {
                            continue;
                        }

                        string fieldTitle = UriEncoder.Encode(field.Title);
                        fieldTitle = UriEncoder.EncodeSharepointColumnName(fieldTitle);

                        string value = field.Value;

                        if (field.Type != null && field.Type.Equals(SharePointConstants.TaxonomyFieldTypeString))
                        {
                            var credentials = new NetworkCredential(settings.UserName, settings.Password);
                            Guid? termGuid = GetTermGuid(value, context, settings.RunTimeUrl, 
                                credentials, field.TermStoreGuid, field.TermSetGuid);

                            if (!termGuid.HasValue)
                            {
                                logMessage(string.Format(Resources.INVALID_VALUE_FOR_FIELD,
                                    value, field.Title));
                                value = "";
                            }
                            else
                            {
                                value = "-1;#" + value + "|" + termGuid;
                            }
                        }
                  
                        // The term lookup above sees the unparsed value. Tags are replaced only
                        // when the value is written.
                        addedItem[fieldTitle] = ParseExpression(value, questions, dvMetadataValues);
                    }
                }
                catch (Exception exception)
                {
                    throw new ConnectorException(Resources.UNABLE_TO_SET_LIBRARY_FIELDS + exception.Message);
                }

                logMessage(Resources.SETTING_FIELDS_LOG_MESSAGE_COMPLETE);
            }
            logMessage(Resources.UPLOADING_DOCUMENT_LOG_MESSAGE +
                fullServerFilePath.Substring(0, fullServerFilePath.LastIndexOf('/') + 1) + parsedFileName);
            // The item must exist on the server before an attachment can be added. If the
            // attachment fails, the item is deleted so no item is left without its file.
            addedItem.Update();
            context.ExecuteQuery();

            try
            {
                AddAttachment(parsedFileName, sourceFileExtension, logMessage, documentName, addedItem, context);
            }
            catch (Exception)
            {
                addedItem.DeleteObject();
                context.ExecuteQuery();
                throw;
            }
        }

        /// <summary>
        /// Parse provided string expression
        /// </summary>
        /// <param name="target">Provided expression</param>
        /// <param name="questions">Collection of connector questions</param>
        /// <param name="dvMetadataValues">Optional dictionary of metadata field values</param>
        /// <returns>Parsed expression string</returns>
        private static string ParseExpression(string target, List<ConnectorQuestion> questions, 
            Dictionary<string, string> dvMetadataValues)
        {
            // Tags are bracketed names without nesting. Metadata values take precedence over
            // question defaults, and unknown tags stay in place. Replace swaps every occurrence of
            // a tag. For example, "Inv_[Customer]" with Customer = "North" gives "Inv_North".
            // target must be non-null, and questions must be non-null whenever a tag is missing
            // from the metadata.
            MatchCollection questionMatches = Regex.Matches(target.Trim(), @"\[[^]]*\]");
            foreach (Match match in questionMatches)
            {
                string parseString = match.Value;
                string matchTagName = Regex.Match(parseString, @"\[([^]]*)\]").Groups[1].ToString();

                if (dvMetadataValues != null && dvMetadataValues.ContainsKey(matchTagName))
                {
                    target = target.Replace(match.Value, dvMetadataValues[matchTagName]);
                }
                else
                {
                    ConnectorQuestion question = questions.Find(x => x.TagName == matchTagName);
                    if (question != null)
                    {
                        target = target.Replace(match.Value, question.DefaultValue);
                    }
                }
            }

            return target;
        }

        /// <summary>
        /// Method to handle add attachment to Sharepoint item
        /// </summary>
        /// <param name="parsedFileName">Named file </param>
        /// <param name="sourceFileExtension">Source file extension</param>
        /// <param name="logMessage">Method to log text message</param>
        /// <param name="documentName">Source file name</param>
        /// <param name="addedItem">Sharepoint list item</param>
        /// <param name="context">Sharepoint ClientContext</param>
        private static void AddAttachment(string parsedFileName, string sourceFileExtension, Action<string> logMessage, 
            string documentName, ListItem addedItem, ClientRuntimeContext context)
        {
            var attachmentName = UriEncoder.EncodeSharepointAttachmentName(parsedFileName) + sourceFileExtension;
            logMessage(Resources.SANITISED_ATTACHMENT_NAME + attachmentName);

            var attachmentInformation = new AttachmentCreationInformation
            {
                ContentStream = new FileStream(documentName, FileMode.Open),
                FileName = attachmentName
            };
            addedItem.AttachmentFiles.Add(attachmentInformation);

            // The query runs on a worker thread while this thread keeps pumping messages in
            // WaitForTaskResponsively.
            Task queryExecutionTask = Task.Factory.StartNew(context.ExecuteQuery);

            AutoResetEvent queryExecutionCompleteEvent = new AutoResetEvent(false);

            // Runs whatever state the query task ends in. It closes the stream and signals the
            // event waited on below.
            queryExecutionTask.ContinueWith(task =>
            {
                attachmentInformation.ContentStream.Dispose();
                logMessage(Resources.UPLOAD_SUCCESSFUL_LOG_MESSAGE);
                queryExecutionCompleteEvent.Set();
            });

            // Wait for the task to complete, but timeout if it takes too long
            bool executionFinished = WaitForTaskResponsively(queryExecutionTask, new decimal(15000));
            // On success this also waits for the continuation, so the stream is closed before
            // returning. After a timeout the stream stays open until the query ends.
            if (executionFinished) queryExecutionCompleteEvent.WaitOne();

            if (!executionFinished)
            {
                throw new
                    TimeoutException(Resources.TIMEOUT);
            }
        }

        /// <summary>
        /// Wait for a given task to complete async.
        /// Allows the next task to be moved onto the main (UI) thread for continuation (prevents Sharepoint EnforceAppThread exception)
        /// </summary>
        /// <param name="queryExecutionTask"> Task to wait for. </param>
        /// <param name="millisecondsTimeout"> Value to define the designated length of time to wait for the given task to complete. </param>
        /// <returns> Returns whether the task has responded on time (true) or wether the operation took too long (false) .</returns>
        public static bool WaitForTaskResponsively(Task queryExecutionTask, decimal millisecondsTimeout)
        {
            // Polls in 1 ms waits and pumps Windows Forms messages between polls, so the UI stays
            // responsive. Other queued UI events can run during the wait. A task not finished once
            // the timeout has elapsed counts as timed out.
            Stopwatch timer = Stopwatch.StartNew();

            while (timer.ElapsedMilliseconds < millisecondsTimeout)
            {
                if (queryExecutionTask.Wait(1))
                {
                    timer.Stop();
                    break;
                }
                Thread.Sleep(1);
                Application.DoEvents();
            }

            if (timer.IsRunning)
            {
                timer.Stop();
            }

            if (timer.ElapsedMilliseconds >= millisecondsTimeout)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Determine if specified list item exists within library
        /// </summary>
        /// <param name="context">Sharepoint client context</param>
        /// <param name="library">Destination library</param>
        /// <param name="itemTitle">Item title to locate within library</param>
        /// <returns>State</returns>
        private static bool ItemExists(ClientRuntimeContext context, List library, string itemTitle)
        {
            // SecurityElement.Escape keeps &, <, >, quotes and apostrophes in the title from
            // breaking the CAML XML.
            var camlQuery = new CamlQuery
            {
                ViewXml = "<View><Query><Where><Eq><FieldRef Name='Title' /><Value Type='Text'>" + SecurityElement.Escape(itemTitle) + "</Value></Eq></Where></Query></View>"
            };

            ListItemCollection items = library.GetItems(camlQuery);
            context.Load(items);
            context.ExecuteQuery();

            try
            {
                // First throws on an empty collection. Any exception here is read as no match.
                items.First();
            }
            catch (Exception) 
            {
                return false; 
            }

            return true;
        }

        /// <summary>
        /// Create library based on specified name and reuse properties from mapping library
        /// </summary>
        /// <param name="parsedLibrary">Library name</param>
        /// <param name="context">ClientContext used for access to web services</param>
        /// <param name="mappingLibraryName">Properties library name</param>
        /// <returns></returns>
        private static List CreateLibrary(string parsedLibrary, ClientContext context, string mappingLibraryName)
        {
            var accessMethod = new SharepointSdkAccessMethod(context);
            var mappingLibrary = accessMethod.GetLibraryList(mappingLibraryName);
            context.Load(mappingLibrary);
            context.ExecuteQuery();
            // The new library copies the mapping library's base template.
            var listCreationInformation = new ListCreationInformation
            {
                Description = "Created by Qualeto",
                DocumentTemplateType = mappingLibrary.BaseTemplate,
                Title = parsedLibrary,
                TemplateType = mappingLibrary.BaseTemplate
            };

            List createdLibrary = context.Web.Lists.Add(listCreationInformation);

            context.Load(createdLibrary);
            context.ExecuteQuery();

            // Returns a fresh lookup by title. The caller loads it.
            return accessMethod.GetLibraryList(parsedLibrary);
        }

        /// <summary>
        /// Nested method for creating all directories in path if they do not exist
        /// </summary>
        /// <param name="serverFolder">Remote file path</param>
        /// <param name="context">ClientContext used for access to web services</param>
        /// <param name="library">List library</param>
        /// <param name="logMessage">Method to log text message</param>
        private static void CreatePath(string serverFolder, ClientContext context, List library, Action<string> logMessage)
        {
            string rootFolderRelativeUrl = library.RootFolder.ServerRelativeUrl;
            // A folder equal to the library root has nothing to create.
            if (serverFolder == rootFolderRelativeUrl)
            {
                throw new Exception(Resources.Unknownerror);
            }

            // Expects serverFolder to start with the root plus "/". For example, root
            // "/sites/a/Docs" and "/sites/a/Docs/In/Scans" create "/sites/a/Docs/In" and then
            // "/sites/a/Docs/In/Scans".
            string serverFolderRelativePath = serverFolder.Substring((rootFolderRelativeUrl.Length) + 1);

            string[] folders = serverFolderRelativePath.Split('/');
            string folderPathToCreate = rootFolderRelativeUrl;
            foreach (var folder in folders)
            {
                folderPathToCreate = folderPathToCreate + "/" + folder;
                logMessage(Resources.CREATING_FOLDER + folderPathToCreate);
                CreateFolder(folderPathToCreate, context, library);

                logMessage(string.Format(Resources.FOLDER_CREATED));
            }
        }

        /// <summary>
        /// Method to handle creating directory if not exists
        /// </summary>
        /// <param name="folderPath">Directory path</param>
        /// <param name="context">ClientContext used for access to web services</param>
        /// <param name="library">List library</param>
        private static void CreateFolder(string folderPath, ClientContext context, List library)
        {
            // One round trip per folder. The full server-relative path is passed to Add.
            Folder newFolder = library.RootFolder.Folders.Add(folderPath);
            context.Load(newFolder);
            context.ExecuteQuery();
        }

        /// <summary>
        /// Replace all instances of "//" with "/"
        /// </summary>
        /// <param name="destinationUrl">String to modify</param>
        /// <returns>Modified string</returns>
        public static string ReplaceDoubleSlash(string destinationUrl)
        {
            // Also collapses the "//" after a scheme. ReplaceDoubleSlashUrl preserves it for
            // absolute URLs.
            return destinationUrl.Replace("//", "/").Replace("\\\\", "\\");
        }

        /// <summary>
        /// Handle cases for Sharepoint origin for correct "//" to "/" replacement 
        /// </summary>
        /// <param name="destinationUrl">String to modify</param>
        /// <returns>Modified string</returns>
        public static string ReplaceDoubleSlashUrl(string destinationUrl)
        {
            string stringToCheck = "";
            if (destinationUrl.StartsWith("http://"))
            {
                stringToCheck = "http://";
            }
            else if (destinationUrl.StartsWith("https://"))
            {
                stringToCheck = "https://";
            }

            var stringIndex = destinationUrl.IndexOf(stringToCheck, StringComparison.Ordinal);

            string urlWithoutScheme = destinationUrl;
            if (stringIndex != -1)
            {
                urlWithoutScheme = destinationUrl.Substring(stringToCheck.Length);
            }

            var updatedUrl = urlWithoutScheme.Replace("//", "/");

            if (stringIndex != -1)
            {
                updatedUrl = stringToCheck + updatedUrl;
            }

            return updatedUrl.Replace("\\\\", "\\");
        }

        /// <summary>
        /// Method to validate argument
        /// </summary>
        /// <param name="argumentValue">Argument value</param>
        /// <param name="argumentName">Argument name</param>
        public static void ValidateNullArgument(object argumentValue, string argumentName)
        {
            if (argumentValue == null)
            {
                throw new ArgumentNullException(argumentName);
            }
        }

        /// <summary>
        /// Pull exception message from all inner exceptions
        /// </summary>
        /// <param name="exception">Base exception containing all inner exceptions</param>
        /// <returns>Message string</returns>
        public static string GetRecursiveInternalExceptionMessage(Exception exception)
        {
            // Trims dots from each message and joins the levels with ". ". For example, "Failed."
            // with inner "Timeout." gives "Failed. Timeout".
            var message = exception.Message.Trim('.');
            if (exception.InnerException != null)
            {
                message = message + ". " + GetRecursiveInternalExceptionMessage(exception.InnerException);
            }

            return message;
        }


        /// <summary>
        /// Determines sharepoint authentication method
        /// </summary>
        public enum SharepointUploadStrategy
        {
            /// <summary>
            /// Normal authentication for Sharepoint on-premises
            /// </summary>
            SharepointStandard,

            /// <summary>
            /// Microsoft 365 Online authentication for Sharepoint Online
            /// </summary>
            SharepointOnline
        }
    }
}
