// Stand-in for the Google Drive v3 client (Google.Apis.Drive.v3): only the members the Google Drive connector
// calls. There is no server: the drive is the local folder that GOOGLE_DRIVE_STANDIN_ROOT names. In it,
// "access-tokens" lists the accepted OAuth2 access tokens ("<token> <email>" a line), "My Drive" is the user's
// drive, "Shared with me" holds the folders others share, and each folder in "drives" is a shared drive.
// A file's id is its path below the root, joined by '/'. Requests with another token fail with 401.
// Lists come in pages, as the service's do: 10 shared drives a page, and files from 100 entries of a folder a page
// (a query's filter may leave a page short or empty); NextPageToken, given back as PageToken, asks for the next.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Drive.v3.Data;
using Google.Apis.Services;
using Google.Apis.Upload;
using File = Google.Apis.Drive.v3.Data.File;

namespace Google.Apis.Drive.v3
{
    public class DriveService : IDisposable
    {
        public const string FolderMimeType = "application/vnd.google-apps.folder";
        private readonly BaseClientService.Initializer _initializer;

        public DriveService(BaseClientService.Initializer initializer)
        {
            _initializer = initializer;
            About = new AboutResource(this);
            Files = new FilesResource(this);
            Drives = new DrivesResource(this);
        }

        public AboutResource About { get; }
        public FilesResource Files { get; }
        public DrivesResource Drives { get; }

        /// <summary>
        /// Does nothing in this stub, while the library's DriveService disposes its HTTP client.
        /// </summary>
        public void Dispose()
        {
        }

        private static string Root => Environment.GetEnvironmentVariable("GOOGLE_DRIVE_STANDIN_ROOT")
            ?? throw new InvalidOperationException("GOOGLE_DRIVE_STANDIN_ROOT is not set: it names the folder that holds the drive.");

        internal static string LocalPath(string id) => Path.Combine(Root, id.Replace('/', Path.DirectorySeparatorChar));

        /// <summary>Checks the request's access token; returns the user it belongs to.</summary>
        internal async Task<string> AuthorizeAsync(CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            var credential = (_initializer.HttpClientInitializer as GoogleCredential)?.UnderlyingCredential as ITokenAccess;
            var accessToken = credential == null ? null : await credential.GetAccessTokenForRequestAsync(null, token);
            var tokens = Path.Combine(Root, "access-tokens");
            var user = System.IO.File.Exists(tokens)
                ? System.IO.File.ReadAllLines(tokens).Select(l => l.Split(' ')).FirstOrDefault(l => l[0] == accessToken)
                : null;
            if (user == null)
                throw Error(HttpStatusCode.Unauthorized, "Invalid Credentials");
            return user.Length > 1 ? user[1] : "";
        }

        internal static GoogleApiException Error(HttpStatusCode status, string message) =>
            new GoogleApiException("drive", message) { HttpStatusCode = status };

        internal static File Describe(string id)
        {
            var path = LocalPath(id);
            var parent = id.Contains('/') ? id.Substring(0, id.LastIndexOf('/')) : null;
            // Every file that is not a folder gets application/octet-stream in this stub, whatever
            // it was uploaded as. The service keeps the type a file was given.
            return new File
            {
                Id = id,
                Name = Path.GetFileName(path),
                MimeType = Directory.Exists(path) ? FolderMimeType : "application/octet-stream",
                Parents = parent == null ? new List<string>() : new List<string> { parent },
                DriveId = id.StartsWith("drives/") ? string.Join("/", id.Split('/').Take(2)) : null
            };
        }

        internal static string Existing(string id)
        {
            if (id == null || id.Split('/').Contains("..") || !(Directory.Exists(LocalPath(id)) || System.IO.File.Exists(LocalPath(id))))
                throw Error(HttpStatusCode.NotFound, "File not found: " + id + ".");
            return id;
        }
    }

    public abstract class DriveRequest<T>
    {
        protected DriveRequest(DriveService service)
        {
            Service = service;
        }

        protected DriveService Service { get; }

        /// <summary>
        /// Ignored in this stub: every returned object has all its properties set, whereas the
        /// service returns only the fields asked for, or its default set.
        /// </summary>
        public string Fields { get; set; }

        public bool? SupportsAllDrives { get; set; }

        public async Task<T> ExecuteAsync(CancellationToken cancellationToken)
        {
            var user = await Service.AuthorizeAsync(cancellationToken);
            return Execute(user);
        }

        protected abstract T Execute(string user);
    }

    public class AboutResource
    {
        private readonly DriveService _service;

        internal AboutResource(DriveService service)
        {
            _service = service;
        }

        public GetRequest Get() => new GetRequest(_service);

        public class GetRequest : DriveRequest<About>
        {
            internal GetRequest(DriveService service) : base(service) { }

            /// <summary>
            /// This stub answers without a Fields check and repeats the email as DisplayName. The
            /// service rejects an about request that sets no Fields and gives the account's own
            /// display name.
            /// </summary>
            protected override About Execute(string user) => new About { User = new User { EmailAddress = user, DisplayName = user } };
        }
    }

    public class DrivesResource
    {
        private readonly DriveService _service;

        internal DrivesResource(DriveService service)
        {
            _service = service;
        }

        public ListRequest List() => new ListRequest(_service);

        public class ListRequest : DriveRequest<DriveList>
        {
            internal ListRequest(DriveService service) : base(service) { }

            public string PageToken { get; set; }

            protected override DriveList Execute(string user)
            {
                var drives = DriveService.LocalPath("drives");
                var all = (Directory.Exists(drives) ? Directory.GetDirectories(drives) : new string[0]).OrderBy(d => d).ToList();
                var start = int.Parse(PageToken ?? "0");
                return new DriveList
                {
                    Drives = all.Skip(start).Take(10)
                        .Select(d => new Data.Drive { Id = "drives/" + Path.GetFileName(d), Name = Path.GetFileName(d) }).ToList(),
                    NextPageToken = start + 10 < all.Count ? (start + 10).ToString() : null
                };
            }
        }
    }

    public class FilesResource
    {
        private readonly DriveService _service;

        internal FilesResource(DriveService service)
        {
            _service = service;
        }

        public GetRequest Get(string fileId) => new GetRequest(_service, fileId);

        public ListRequest List() => new ListRequest(_service);

        public CreateRequest Create(File body) => new CreateRequest(_service, body);

        /// <summary>
        /// contentType is ignored in this stub, whereas the library sends it as the upload's
        /// content type.
        /// </summary>
        public CreateMediaUpload Create(File body, Stream stream, string contentType) => new CreateMediaUpload(_service, body, stream, null);

        public UpdateMediaUpload Update(File body, string fileId, Stream stream, string contentType) => new UpdateMediaUpload(_service, body, stream, fileId);

        public class GetRequest : DriveRequest<File>
        {
            private readonly string _fileId;

            internal GetRequest(DriveService service, string fileId) : base(service)
            {
                _fileId = fileId;
            }

            protected override File Execute(string user) => DriveService.Describe(DriveService.Existing(_fileId == "root" ? "My Drive" : _fileId));
        }

        /// <summary>Lists files; Q understands "'id' in parents", "name = '...'", "mimeType [!]= '...'", sharedWithMe and "trashed = false", joined by "and".</summary>
        public class ListRequest : DriveRequest<FileList>
        {
            private static readonly Regex Clause = new Regex(
                @"^\s*(?:'(?<parent>(?:[^'\\]|\\.)*)'\s+in\s+parents|name\s*=\s*'(?<name>(?:[^'\\]|\\.)*)'|mimeType\s*(?<op>!?=)\s*'(?<mime>[^']*)'|(?<shared>sharedWithMe)|trashed\s*=\s*false)\s*$");

            internal ListRequest(DriveService service) : base(service) { }

            public string Q { get; set; }
            public string Corpora { get; set; }
            public string DriveId { get; set; }
            public bool? IncludeItemsFromAllDrives { get; set; }
            public string PageToken { get; set; }

            protected override FileList Execute(string user)
            {
                IEnumerable<string> ids = null;
                var filters = new List<Func<File, bool>>();
                foreach (var text in Regex.Split(Q ?? "", @"\s+and\s+(?=(?:[^']*'[^']*')*[^']*$)"))
                {
                    var clause = Clause.Match(text);
                    if (!clause.Success)
                        throw DriveService.Error(HttpStatusCode.BadRequest, "Invalid Value: " + text);
                    if (clause.Groups["parent"].Success)
                        ids = Children(DriveService.Existing(Unescape(clause.Groups["parent"].Value)));
                    else if (clause.Groups["shared"].Success)
                        ids = Children("Shared with me");
                    else if (clause.Groups["name"].Success)
                        filters.Add(f => f.Name == Unescape(clause.Groups["name"].Value));
                    else if (clause.Groups["mime"].Success)
                        filters.Add(f => (f.MimeType == clause.Groups["mime"].Value) == (clause.Groups["op"].Value == "="));
                }
                var all = (ids ?? new string[0]).ToList();
                var start = int.Parse(PageToken ?? "0");
                var files = all.Skip(start).Take(100).Select(DriveService.Describe)
                    .Where(f => Corpora != "drive" || f.DriveId == DriveId)
                    .Where(f => filters.All(filter => filter(f)));
                return new FileList { Files = files.ToList(), NextPageToken = start + 100 < all.Count ? (start + 100).ToString() : null };
            }

            private static IEnumerable<string> Children(string id) =>
                Directory.Exists(DriveService.LocalPath(id))
                    ? Directory.GetFileSystemEntries(DriveService.LocalPath(id)).OrderBy(e => e).Select(e => id + "/" + Path.GetFileName(e))
                    : Enumerable.Empty<string>();

            private static string Unescape(string value) => Regex.Replace(value, @"\\(.)", "$1");
        }

        public class CreateRequest : DriveRequest<File>
        {
            private readonly File _body;

            internal CreateRequest(DriveService service, File body) : base(service)
            {
                _body = body;
            }

            protected override File Execute(string user)
            {
                var id = DriveService.Existing(_body.Parents?.FirstOrDefault()) + "/" + _body.Name;
                // This stub creates only folders from metadata alone, whereas the service creates
                // an empty file from a body without content.
                if (_body.MimeType != DriveService.FolderMimeType)
                    throw DriveService.Error(HttpStatusCode.BadRequest, "A file needs its content.");
                // Drive lets one folder hold several items of the same name. This stub answers 409
                // instead.
                if (Directory.Exists(DriveService.LocalPath(id)))
                    throw DriveService.Error(HttpStatusCode.Conflict, "The stand-in keeps one folder of a name: " + id + ".");
                Directory.CreateDirectory(DriveService.LocalPath(id));
                return DriveService.Describe(id);
            }
        }

        public abstract class MediaUpload : DriveRequest<File>
        {
            private readonly File _body;
            private readonly Stream _stream;
            private readonly string _fileId;

            internal MediaUpload(DriveService service, File body, Stream stream, string fileId) : base(service)
            {
                _body = body;
                _stream = stream;
                _fileId = fileId;
            }

            public File ResponseBody { get; private set; }

            public async Task<IUploadProgress> UploadAsync(CancellationToken cancellationToken)
            {
                try
                {
                    ResponseBody = await ExecuteAsync(cancellationToken);
                    return new Progress { Status = UploadStatus.Completed, BytesSent = _stream.Length };
                }
                catch (Exception e)
                {
                    return new Progress { Status = UploadStatus.Failed, Exception = e };
                }
            }

            protected override File Execute(string user)
            {
                // For an update this stub ignores the body, so nothing is renamed or moved. The
                // service applies the body's metadata.
                var id = _fileId == null ? DriveService.Existing(_body.Parents?.FirstOrDefault()) + "/" + _body.Name : DriveService.Existing(_fileId);
                if (_fileId == null && System.IO.File.Exists(DriveService.LocalPath(id)))
                    throw DriveService.Error(HttpStatusCode.Conflict, "The stand-in keeps one file of a name: " + id + ".");
                using (var file = System.IO.File.Create(DriveService.LocalPath(id)))
                    _stream.CopyTo(file);
                return DriveService.Describe(id);
            }

            private class Progress : IUploadProgress
            {
                public UploadStatus Status { get; set; }
                public long BytesSent { get; set; }
                public Exception Exception { get; set; }
            }
        }

        public class CreateMediaUpload : MediaUpload
        {
            internal CreateMediaUpload(DriveService service, File body, Stream stream, string fileId) : base(service, body, stream, fileId) { }
        }

        public class UpdateMediaUpload : MediaUpload
        {
            internal UpdateMediaUpload(DriveService service, File body, Stream stream, string fileId) : base(service, body, stream, fileId) { }
        }
    }
}

namespace Google.Apis.Drive.v3.Data
{
    public class File
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string MimeType { get; set; }
        public IList<string> Parents { get; set; }
        public string DriveId { get; set; }
    }

    public class FileList
    {
        public IList<File> Files { get; set; }
        public string NextPageToken { get; set; }
    }

    public class Drive
    {
        public string Id { get; set; }
        public string Name { get; set; }
    }

    public class DriveList
    {
        public IList<Drive> Drives { get; set; }
        public string NextPageToken { get; set; }
    }

    public class About
    {
        public User User { get; set; }
    }

    public class User
    {
        public string DisplayName { get; set; }
        public string EmailAddress { get; set; }
    }
}
