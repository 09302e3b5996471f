/*
 * Wraps a SharePoint client-object-model ClientContext to read sites, lists, fields, choice values
 * and folder trees into collections the caller supplies. The constructors pick how requests
 * authenticate: a context passed in as is, a bearer token added to each request, or SharePoint
 * Online or network credentials. Most methods queue loads on Context and then call ExecuteQuery,
 * which is one server round trip per batch. The methods that take a library title first resolve it
 * through GetLibraryList, which itself loads every list. Folder methods either walk the tree
 * lazily with retries or go down one level at a time along a backslash path.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Xml.Linq;
using System.Xml.XPath;
using Qualeto.Connector.SharePoint.Exceptions;
using Qualeto.Connector.SharePoint.Helpers;
using Qualeto.Connector.SharePoint.Interfaces;
using Qualeto.Connector.SharePoint.Properties;
using Qualeto.Types;
using Microsoft.SharePoint.Client;
using Microsoft.SharePoint.Client.Taxonomy;

namespace Qualeto.Connector.SharePoint.SharePointApi
{
    public class SharepointSdkAccessMethod : ISharepointAccessMethod
    {
        /// <summary>
        /// Empty means CreateContext uses Credentials. A non-empty token makes it add a bearer
        /// header instead.
        /// </summary>
        private string _accesstoken = string.Empty;

        /// <summary>
        /// The given context is used unchanged. Credentials stays null and IsOnline stays false
        /// unless set later.
        /// </summary>
        public SharepointSdkAccessMethod(ClientContext context)
        {
            Context = context;
        }

        /// <summary>
        /// The token must be stored before CreateContext runs, because CreateContext reads it to
        /// choose between header and credentials.
        /// </summary>
        public SharepointSdkAccessMethod(string accessToken, string url)
        {
            _accesstoken = accessToken;
            Context = CreateContext(url);
        }

        public SharepointSdkAccessMethod(string userName, string password, string domain, string url, bool isOnline)
        {
            IsOnline = isOnline;
            if (IsOnline)
            {
                var securePassword = new SecureString();
                foreach (char c in password)
                    securePassword.AppendChar(c);
                Credentials = new SharePointOnlineCredentials(userName, securePassword);
            }
            else
            {
                Credentials = string.IsNullOrEmpty(domain)
                    ? new NetworkCredential(userName, password)
                    : new NetworkCredential(userName.Replace(domain + "\\", ""), password, domain);
            }
            // This runs after Credentials is set, so CreateContext copies the new credentials into
            // the context.
            Context = CreateContext(url);
        }

        public ClientContext Context { get; }

        public ICredentials Credentials { get; set; }

        public bool IsOnline { get; }

        /// <summary>
        /// Reads and writes the context's own timeout, which the client object model measures in
        /// milliseconds.
        /// </summary>
        public int RequestTimeout
        {
            get { return Context.RequestTimeout; }
            set { Context.RequestTimeout = value; }
        }

        public CancellationToken TasksCancellationToken { get; set; }

        /// <summary>
        /// Starts the recursive walk at the context's own URL. Sites are added to the list the
        /// caller gives and never removed from it.
        /// </summary>
        public void LoadSites(IList<string> sites)
        {
            LoadSites(sites, Context.Url);
        }

        /// <summary>
        /// Uses one round trip for all fields of the list. Fields that are both hidden and
        /// deletable are skipped, as are read-only fields; hidden fields that cannot be deleted are
        /// kept. Results are added to fields without clearing it first.
        /// </summary>
        public void LoadListFields(Guid listId, IList<SharePointField> fields)
        {
            var spFields = Context.Web.Lists.GetById(listId).Fields;
            Context.Load(spFields);
            Context.ExecuteQuery();

            foreach (var field in spFields)
            {
                if (field.Hidden && field.CanBeDeleted) continue;
                if (field.ReadOnlyField) continue;
                var column = new SharePointField
                {
                    Id = field.Id,
                    Title = field.Title,
                    FieldType = field.FieldTypeKind,
                    InternalName = field.InternalName
                };
                fields.Add(column);
            }
        }

        private static string ConvertValue(object value)
        {
            return Convert.ToString(value);
        }

        /// <summary>
        /// With no token, the context gets Credentials, which may be null. Otherwise a handler sets
        /// the Authorization header on every outgoing request. The handler reads _accesstoken each
        /// time a request runs, not when it is attached.
        /// </summary>
        private ClientContext CreateContext(string url)
        {
            var context = new ClientContext(url);
            if (string.IsNullOrEmpty(_accesstoken))
                context.Credentials = Credentials;
            else
                context.ExecutingWebRequest += (sender, e) =>
                {
                    e.WebRequestExecutor.RequestHeaders["Authorization"] = "Bearer " + _accesstoken;
                };
            return context;
        }

        /// <summary>
        /// Each web is loaded through its own short-lived context, which is disposed after its
        /// subwebs are visited. A subweb's URL is added before the recursive call, so the Contains
        /// check in that call stops it being added twice.
        /// </summary>
        private void LoadSites(ICollection<string> sites, string url)
        {
            using (var context = CreateContext(url))
            {
                context.Load(context.Web, 
                    website => website.ServerRelativeUrl, 
                    website => website.Webs, 
                    website => website.Title);
                context.ExecuteQuery();

                if (!sites.Contains(context.Web.ServerRelativeUrl))
                    sites.Add(context.Web.ServerRelativeUrl);

                var uri = new Uri(url).GetLeftPart(UriPartial.Authority);
                
                foreach (var web in context.Web.Webs)
                {
                    sites.Add(web.ServerRelativeUrl);
                    LoadSites(sites, uri + web.ServerRelativeUrl);
                }
            }
        }

        /// <summary>
        /// Every list is added whatever its base type, and Type holds the BaseType name. The
        /// collection is cleared only after the query succeeds, so a failed query leaves it
        /// unchanged.
        /// </summary>
        public void LoadLibraries(ICollection<SharePointLibrary> libraries)
        {
            var lists = Context.Web.Lists;
            Context.Load(lists);
            Context.ExecuteQuery();

            libraries.Clear();

            foreach (var list in lists)
            {
                    var library = new SharePointLibrary
                    {
                        Id = list.Id,
                        Title = list.Title,
                        Type = list.BaseType.ToString()
                    };

                    libraries.Add(library);
            }
        }

        /// <summary>
        /// Extra handlers run alongside the bearer-token handler if one was attached in
        /// CreateContext.
        /// </summary>
        public void AddExecutingWebRequestEvent(EventHandler<WebRequestEventArgs> onExecutingWebRequest)
        {
            Context.ExecutingWebRequest += onExecutingWebRequest;
        }
        
        /// <summary>
        /// fields is cleared first, so it stays empty if the lookup or the query throws. Only
        /// visible, writable Choice and MultiChoice fields are kept, and each one costs another
        /// round trip in GetFieldValues.
        /// </summary>
        public void LoadColumnChoices(string libraryTitle, IList<SharePointField> fields)
        {
            fields.Clear();
            var list = GetLibraryList(libraryTitle);
            if (list == null)
                throw new SharePointPicklistException(Resources.LIBRARY_DOES_NOT_EXIST + libraryTitle);

            Context.Load(list, l => l.Fields, l => l.Id);
            Context.ExecuteQuery();

            foreach (var field in list.Fields)
            {
                if (field.ReadOnlyField) continue;
                if (field.Hidden) continue;
                if (field.FieldTypeKind == FieldType.Choice || field.FieldTypeKind == FieldType.MultiChoice)
                {
                    var column = new SharePointField
                    {
                        Id = field.Id,
                        Title = field.Title,
                        FieldType = field.FieldTypeKind
                    };
                    
                    GetFieldValues(field, list.Fields, column);
                    fields.Add(column);
                }
            }
        }

        /// <summary>
        /// Looks the field up again by its title to cast it to the choice type, then loads only its
        /// Choices in a separate query. Any error is swallowed, so the column is still added with
        /// partial or no items.
        /// </summary>
        private void GetFieldValues(Field field, FieldCollection fields, SharePointField column)
        {
            try
            {
                switch (field.FieldTypeKind)
                {
                    case FieldType.Choice:
                        var fieldChoice = Context.CastTo<FieldChoice>(fields.GetByInternalNameOrTitle(field.Title));
                        Context.Load(fieldChoice, f => f.Choices);
                        Context.ExecuteQuery();
                        foreach (var choiceValue in fieldChoice.Choices)
                            column.Items.Add(choiceValue);
                        break;
                    case FieldType.MultiChoice:
                        var fieldMultiChoice = Context.CastTo<FieldMultiChoice>(fields.GetByInternalNameOrTitle(field.Title));
                        Context.Load(fieldMultiChoice, f => f.Choices);
                        Context.ExecuteQuery();
                        foreach (var choiceValue in fieldMultiChoice.Choices)
                            column.Items.Add(choiceValue);
                        break;
                }
            }
            catch
            {
                // ignored
            }
        }

        /// <summary>
        /// Builds descriptions of every visible, writable field of the library. Saved values from
        /// sharePointLibraryFields are copied over only when the selected mapping library has
        /// exactly this title, compared case-sensitively.
        /// </summary>
        public void LoadColumnChoices(SharePointLibrary selectedMappingLibrary, IEnumerable<SharePointLibraryField> sharePointLibraryFields, string libraryTitle,
            IList<SharePointLibraryField> fields)
        {
            fields.Clear();
            var list = GetLibraryList(libraryTitle);
            if (list == null)
                throw new SharePointPicklistException(Resources.LIBRARY_DOES_NOT_EXIST + libraryTitle);
            Context.Load(list);
            Context.Load(list.Fields);
            Context.ExecuteQuery();

            var lastLibraryIsCurrent = selectedMappingLibrary.Title.Equals(libraryTitle);

            foreach (var field in list.Fields)
            {
                if (field.TypeAsString.Equals(SharePointConstants.TaxonomyFieldTypeString) &&
                    field is TaxonomyField taxonomyField)
                    AddField(sharePointLibraryFields, fields, taxonomyField, lastLibraryIsCurrent);
                else
                    AddField(sharePointLibraryFields, fields, field, lastLibraryIsCurrent);
            }
        }

        /// <summary>
        /// Loads all lists in one round trip to find a title match that ignores case, then returns
        /// that list by id. With no match, it returns a title-based proxy that has not been loaded,
        /// so a missing library only fails at the caller's next ExecuteQuery.
        /// </summary>
        public List GetLibraryList(string libraryTitle)
        {
            var libraries = new List<SharePointLibrary>();
            LoadLibraries(libraries);
            var selectedLibrary =
                libraries.FirstOrDefault(l => string.Compare(l.Title, libraryTitle, StringComparison.InvariantCultureIgnoreCase) == 0);
            return selectedLibrary == null ? Context.Web.Lists.GetByTitle(libraryTitle) : Context.Web.Lists.GetById(selectedLibrary.Id);
        }

        /// <summary>
        /// Skips read-only and hidden fields. For taxonomy fields, it reads the TermSetId and SspId
        /// values from the field's SchemaXml. A value that is not a valid GUID makes new Guid throw
        /// FormatException. Saved values are matched by internal name using ordinal comparison, and
        /// SingleOrDefault throws if two saved entries share a key.
        /// </summary>
        private static void AddField(IEnumerable<SharePointLibraryField> sharePointLibraryFields, ICollection<SharePointLibraryField> fields, Field field, bool lastLibraryIsCurrent)
        {
            if (field.ReadOnlyField || field.Hidden)
                return;

            var spField = new SharePointLibraryField
            {
                Key = field.InternalName,
                Title = field.Title,
                Type = field.TypeAsString,
                Guid = field.Id,
            };

            if (field.TypeAsString.Equals(SharePointConstants.TaxonomyFieldTypeString))
            {
                var doc = XDocument.Parse(field.SchemaXml);
                var termSetItem = doc.Root?.XPathSelectElement("Customization/ArrayOfProperty/Property[Name='TermSetId']/Value");
                var termStoreItem = doc.Root?.XPathSelectElement("Customization/ArrayOfProperty/Property[Name='SspId']/Value");

                if (termSetItem != null)
                    spField.TermSetGuid = new Guid(termSetItem.Value);
                if (termStoreItem != null)
                    spField.TermStoreGuid = new Guid(termStoreItem.Value);
            }

            if (lastLibraryIsCurrent)
            {
                var value = sharePointLibraryFields?.SingleOrDefault(f => string.CompareOrdinal(f.Key, field.InternalName) == 0);
                if (value != null)
                    spField.Value = value.Value;
            }

            fields.Add(spField);
        }

        /// <summary>
        /// Only the GetLibraryList lookup runs at once. The folders come from an iterator, so their
        /// queries run only when the result is enumerated.
        /// </summary>
        public IEnumerable<IBrowseItem> LoadFolders(string libraryTitle)
        {
            var list = GetLibraryList(libraryTitle);
            if (list == null)
                throw new SharePointPicklistException(Resources.LIBRARY_DOES_NOT_EXIST + libraryTitle);
            return LoadRootFolders(list);
        }

        private IEnumerable<IBrowseItem> LoadRootFolders(List list)
        {
            // This queues the root-folder load without running it; it runs with the Folders load
            // in the iterator's first ExecuteQuery.
            Context.Load(list.RootFolder);
            return LoadFolders(list.RootFolder);
        }

        /// <summary>
        /// Skips folders named exactly "Forms". Building each item is tried up to three times, with
        /// a blocking sleep after each failure. retryCount is already incremented when the sleep
        /// runs, so the waits are 2, 4 and 8 seconds, 14 seconds in all, before the last exception
        /// object is thrown again.
        /// </summary>
        private IEnumerable<IBrowseItem> LoadFolders(Folder folder)
        {
            Context.Load(folder.Folders);
            Context.ExecuteQuery();

            foreach (var spFolder in folder.Folders)
            {
                if (spFolder.Name == "Forms") continue;
                IBrowseItem item = null;
                var retryCount = 0;
                Exception ex = null;
                while (item == null && retryCount++ < 3)
                {
                    try
                    {
                        item = new BrowseItem(spFolder.Name, LoadFolders(spFolder));
                    }
                    catch (Exception e)
                    {
                        ex = e;
                        System.Threading.Thread.Sleep(TimeSpan.FromSeconds(Math.Pow(2, retryCount)));
                    }
                }

                if (item == null) throw ex;
                yield return item;
            }
        }

        /// <summary>
        /// Adds one level of child folders to sharePointFolder.SubFolders, each linked to it as
        /// parent. It does not clear the list first and does not skip "Forms".
        /// </summary>
        public void LoadFolders(Folder folder, SharePointFolder sharePointFolder)
        {
            Context.Load(folder.Folders);
            Context.ExecuteQuery();

            foreach (var subfolder in folder.Folders)
            {
                var sharePointSubFolder = new SharePointFolder(sharePointFolder, subfolder);
                sharePointFolder.SubFolders.Add(sharePointSubFolder);
            }
        }

        /// <summary>
        /// Leaves in sharePointFolders the children of the folder that currentPath names. For
        /// example, "\A\B" is trimmed to "A\B" and split into A and B, and each name is matched,
        /// ignoring case, against the level loaded so far. A name that is not found clears the
        /// collection and stops. A trailing backslash gives an empty last name, which never
        /// matches, so the result is empty.
        /// </summary>
        public void LoadFolders(ThreadSafeObservableCollection<SharePointFolder> sharePointFolders, string libraryTitle, string currentPath)
        {
            sharePointFolders.Clear();
            var list = GetLibraryList(libraryTitle);
            if (list == null)
                throw new SharePointPicklistException(Resources.LIBRARY_DOES_NOT_EXIST + libraryTitle);

            LoadRootFolder(sharePointFolders, list);

            if (string.IsNullOrWhiteSpace(currentPath)) return;

            var folderNames = currentPath.TrimStart(new[] {'\\'}).Split('\\');
            for (var i = 0; i < folderNames.Length; i++)
            {
                var folderName = folderNames[i];
                var subFolder =
                    sharePointFolders.SingleOrDefault(f => string.Compare(folderName, f.FolderName, StringComparison.InvariantCultureIgnoreCase) == 0);
                if (subFolder == null)
                {
                    sharePointFolders.Clear();
                    break;
                }
                LoadSubFolders(subFolder, sharePointFolders);
            }
        }

        /// <summary>
        /// Clears before querying, so a failed query leaves the collection empty. Children get
        /// folder as parent, and "Forms" is not skipped here.
        /// </summary>
        private void LoadSubFolders(SharePointFolder folder, ICollection<SharePointFolder> sharePointFolders)
        {
            sharePointFolders.Clear();
            Context.Load(folder.SpFolder.Folders);
            Context.ExecuteQuery();

            foreach (var subFolder in folder.SpFolder.Folders)
            {
                var sharePointSubFolder = new SharePointFolder(folder, subFolder);
                sharePointFolders.Add(sharePointSubFolder);
            }
        }

        private void LoadRootFolder(ICollection<SharePointFolder> sharePointFolders, List list)
        {
            // The root folder and its child folders are queued together, so one round trip loads
            // both. Top-level folders get a null parent.
            Context.Load(list.RootFolder);
            Context.Load(list.RootFolder.Folders);
            Context.ExecuteQuery();

            foreach (var folder in list.RootFolder.Folders)
            {
                if (folder.Name == "Forms") continue;

                var sharePointFolder = new SharePointFolder(null, folder);

                sharePointFolders.Add(sharePointFolder);
            }
        }
    }
}
