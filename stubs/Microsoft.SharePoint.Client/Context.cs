// Stand-in for the SharePoint client object model (Microsoft.SharePoint.Client): only the members the
// SharePoint connector calls. There is no server: a site is a local folder, found by joining the folder that
// the environment variable SHAREPOINT_STANDIN_ROOT names and the path of the context's URL
// (http://localhost/sites/team -> $SHAREPOINT_STANDIN_ROOT/sites/team). In a site folder, a list or library
// is a folder holding Forms/list.xml (its fields, in SharePoint's field schema, and its items); a library's
// files and folders are plain files and folders; a list item's attachments are in Attachments/<item id>/;
// any other folder is a sub-site. As in the real client, calls queue work that ExecuteQuery runs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Net;
using System.Reflection;
using System.Security;

namespace Microsoft.SharePoint.Client
{
    public class ServerException : Exception
    {
        public ServerException(string message) : base(message) { }
    }

    public class WebRequestExecutor
    {
        internal WebRequestExecutor(string url)
        {
            WebRequest = (HttpWebRequest)System.Net.WebRequest.Create(url);
        }

        public HttpWebRequest WebRequest { get; }

        public WebHeaderCollection RequestHeaders => WebRequest.Headers;
    }

    public class WebRequestEventArgs : EventArgs
    {
        internal WebRequestEventArgs(WebRequestExecutor executor)
        {
            WebRequestExecutor = executor;
        }

        public WebRequestExecutor WebRequestExecutor { get; }
    }

    public class SharePointOnlineCredentials : ICredentials
    {
        private readonly NetworkCredential _credential;

        public SharePointOnlineCredentials(string username, SecureString password)
        {
            _credential = new NetworkCredential(username, password);
        }

        public NetworkCredential GetCredential(Uri uri, string authType) => _credential;
    }

    public class ClientRuntimeContext : IDisposable
    {
        private readonly List<Action> _pending = new List<Action>();

        public ClientRuntimeContext(string webFullUrl)
        {
            Url = webFullUrl;
        }

        public string Url { get; }

        public int RequestTimeout { get; set; } = 180000;

        public ICredentials Credentials { get; set; }

        public event EventHandler<WebRequestEventArgs> ExecutingWebRequest;

        public void Load<T>(T clientObject, params Expression<Func<T, object>>[] retrievals) where T : ClientObject
        {
            _pending.Add(clientObject.Check);
        }

        public T CastTo<T>(ClientObject obj) where T : ClientObject =>
            (T)Activator.CreateInstance(typeof(T), BindingFlags.Instance | BindingFlags.NonPublic, null, new object[] { obj }, null);

        internal void Enqueue(Action action) => _pending.Add(action);

        /// <summary>Runs the queued loads and changes in order; a failed one ends the batch with a ServerException.</summary>
        public void ExecuteQuery()
        {
            ExecutingWebRequest?.Invoke(this, new WebRequestEventArgs(new WebRequestExecutor(Url)));
            var actions = _pending.ToArray();
            _pending.Clear();
            try
            {
                foreach (var action in actions)
                    action();
            }
            catch (IOException e)
            {
                throw new ServerException(e.Message);
            }
        }

        public void Dispose()
        {
        }
    }

    public class ClientContext : ClientRuntimeContext
    {
        public ClientContext(string webFullUrl) : base(webFullUrl)
        {
            Web = new Web(this, new Uri(webFullUrl).AbsolutePath.TrimEnd('/'));
        }

        public Web Web { get; }
    }

    public abstract class ClientObject
    {
        protected ClientObject(ClientRuntimeContext context)
        {
            Context = context;
        }

        public ClientRuntimeContext Context { get; }

        /// <summary>Run by ExecuteQuery for a loaded object: throws when the object doesn't exist.</summary>
        internal virtual void Check()
        {
        }
    }

    public class ClientObjectCollection<T> : ClientObject, IEnumerable<T>
    {
        private readonly Func<IEnumerable<T>> _items;
        private readonly Action _check;

        internal ClientObjectCollection(ClientRuntimeContext context, Func<IEnumerable<T>> items, Action check = null) : base(context)
        {
            _items = items;
            _check = check;
        }

        internal override void Check() => _check?.Invoke();

        public IEnumerator<T> GetEnumerator() => _items().ToList().GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class ClientResult<T>
    {
        public T Value { get; internal set; }
    }

    public enum BaseType
    {
        GenericList = 0,
        DocumentLibrary = 1
    }

    public enum CheckOutType
    {
        Online = 0,
        Offline = 1,
        None = 2
    }

    public enum CheckinType
    {
        MinorCheckIn = 0,
        MajorCheckIn = 1,
        OverwriteCheckIn = 2
    }

    public class FileCreationInformation
    {
        public Stream ContentStream { get; set; }
        public bool Overwrite { get; set; }
        public string Url { get; set; }
    }

    public class ListCreationInformation
    {
        public string Description { get; set; }
        public int DocumentTemplateType { get; set; }
        public string Title { get; set; }
        public int TemplateType { get; set; }
    }

    public class ListItemCreationInformation
    {
    }

    public class AttachmentCreationInformation
    {
        public Stream ContentStream { get; set; }
        public string FileName { get; set; }
    }

    public class CamlQuery
    {
        public string ViewXml { get; set; }
    }

    /// <summary>Maps server-relative URLs to the local folders that hold them.</summary>
    internal static class Store
    {
        public const string RootVariable = "SHAREPOINT_STANDIN_ROOT";

        public static string LocalPath(string serverRelativeUrl)
        {
            var root = Environment.GetEnvironmentVariable(RootVariable);
            if (string.IsNullOrEmpty(root))
                throw new ServerException(RootVariable + " is not set: it names the folder that holds the sites.");
            var relative = Uri.UnescapeDataString(serverRelativeUrl ?? "").Trim('/').Replace('/', Path.DirectorySeparatorChar);
            return Path.Combine(root, relative);
        }

        public static string Parent(string serverRelativeUrl) =>
            serverRelativeUrl.Substring(0, Math.Max(0, serverRelativeUrl.TrimEnd('/').LastIndexOf('/')));

        public static string Name(string serverRelativeUrl) =>
            serverRelativeUrl.TrimEnd('/').Substring(serverRelativeUrl.TrimEnd('/').LastIndexOf('/') + 1);

        /// <summary>A URL given relative to a folder, or already server-relative.</summary>
        public static string Combine(string folderUrl, string url) =>
            url.StartsWith("/") ? url : folderUrl.TrimEnd('/') + "/" + url;
    }
}
