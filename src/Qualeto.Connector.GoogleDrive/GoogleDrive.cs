/*
 * Wraps a Drive v3 service for the connector. ConnectAsync must succeed first, because every other
 * call uses the service it sets. Each request goes through Call, which passes the shared
 * cancellation token and turns 401/403 responses into AccessDeniedException and cancellation into
 * ConnectionTimeoutException. ListAsync runs a search query across all pages, and the folder tree,
 * path resolution and file lookup build their queries on it. UploadAsync takes an existing file
 * id, such as FindFileAsync returns, to replace that file's content instead of adding a new file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Google;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Drive.v3;
using Google.Apis.Services;
using Google.Apis.Upload;
using Qualeto.Connector.GoogleDrive.Helpers;
using Qualeto.Connector.GoogleDrive.Model;
using Qualeto.Connector.GoogleDrive.Properties;
using DriveFile = Google.Apis.Drive.v3.Data.File;

namespace Qualeto.Connector.GoogleDrive
{
    /// <summary>
    /// The Google Drive of the settings' connection, signed in with the connection's OAuth2 access token:
    /// its folder tree (My Drive, shared with me, shared drives) and uploads into a folder.
    /// </summary>
    public class GoogleDrive : IDisposable
    {
        private const string FolderMimeType = "application/vnd.google-apps.folder";
        private readonly IConnectionServices _connectionServices;
        private readonly GoogleDriveConnectorSettings _settings;
        /// <summary>
        /// Cancel replaces this source, so calls started afterwards get a fresh token. Dispose
        /// cancels it without replacing it.
        /// </summary>
        private CancellationTokenSource _cancellation = new CancellationTokenSource();
        private DriveService _service;

        public GoogleDrive(IConnectionServices connectionServices, GoogleDriveConnectorSettings settings)
        {
            _connectionServices = connectionServices;
            _settings = settings;
        }

        public bool Connected => _service != null;

        /// <summary>The connection the drive is signed in with.</summary>
        public string ConnectedId { get; private set; }

        public async Task ConnectAsync()
        {
            var connectionId = _settings.ConnectionId;
            string token;
            try
            {
                // Any failure while fetching the token is rethrown as a GoogleDriveException that
                // carries the original message.
                token = _connectionServices.GetOAuth2AccessToken(connectionId, GoogleDriveConnection.OAuth2Id, true);
            }
            catch (Exception e)
            {
                throw new GoogleDriveException(string.Format(Resources.OAUTH_TOKEN_REFRESH_ERROR, e.Message));
            }
            if (string.IsNullOrEmpty(token))
                throw new GoogleDriveException(Resources.NO_ACCESS_TOKEN);

            var service = new DriveService(new BaseClientService.Initializer
            {
                HttpClientInitializer = GoogleCredential.FromAccessToken(token),
                ApplicationName = "Qualeto"
            });
            // Asking About for only the "user" field is a small request that proves the token
            // works. On failure the service is disposed and nothing is stored, so Connected stays
            // false.
            try
            {
                var about = service.About.Get();
                about.Fields = "user";
                await Call(about.ExecuteAsync);
            }
            catch
            {
                service.Dispose();
                throw;
            }
            // The service is stored only after that check, so Connected never reports a service
            // whose token was rejected.
            _service = service;
            ConnectedId = connectionId;
        }

        /// <summary>Stops the calls under way.</summary>
        public void Cancel()
        {
            // Cancelling fails every call holding the old token, and the new source lets later
            // calls run.
            _cancellation.Cancel();
            _cancellation = new CancellationTokenSource();
        }

        public void Dispose()
        {
            _cancellation.Cancel();
            _service?.Dispose();
            _service = null;
        }

        private async Task<T> Call<T>(Func<CancellationToken, Task<T>> call)
        {
            try
            {
                return await call(_cancellation.Token);
            }
            catch (GoogleApiException e) when (e.HttpStatusCode == HttpStatusCode.Unauthorized || e.HttpStatusCode == HttpStatusCode.Forbidden)
            {
                throw new AccessDeniedException();
            }
            catch (OperationCanceledException)
            {
                // Cancellation, whether from Cancel or Dispose, surfaces as
                // ConnectionTimeoutException.
                throw new ConnectionTimeoutException();
            }
        }

        private async Task<IList<DriveFile>> ListAsync(string query, string driveId)
        {
            var request = _service.Files.List();
            // Trashed items are excluded from every query.
            request.Q = query + " and trashed = false";
            request.Fields = "nextPageToken, files(id, name, mimeType, driveId)";
            request.SupportsAllDrives = true;
            request.IncludeItemsFromAllDrives = true;
            // A drive id limits the search to that shared drive. Without one, the default corpora
            // apply, with items from all drives included.
            if (!string.IsNullOrEmpty(driveId))
            {
                request.Corpora = "drive";
                request.DriveId = driveId;
            }
            var files = new List<DriveFile>();
            // Pages are followed until NextPageToken is null, so the result holds every match.
            do
            {
                var page = await Call(request.ExecuteAsync);
                files.AddRange(page.Files);
                request.PageToken = page.NextPageToken;
            } while (request.PageToken != null);
            return files;
        }

        /// <summary>
        /// Backslashes are escaped before single quotes, so O'Brien becomes 'O\'Brien'. In the
        /// other order, the backslashes added for the quotes would be doubled.
        /// </summary>
        private static string Quote(string value) => "'" + value.Replace("\\", "\\\\").Replace("'", "\\'") + "'";

        /// <summary>The tops of the folder tree: My Drive, the folders shared with me, the shared drives.</summary>
        public async Task<List<GoogleDriveFolder>> GetRootFoldersAsync()
        {
            // "root" is the alias for My Drive. Its real id is fetched so its children can be
            // listed by parent id.
            var myDrive = await Call(_service.Files.Get("root").ExecuteAsync);
            return new List<GoogleDriveFolder>
            {
                new GoogleDriveFolder { Id = myDrive.Id, Name = "My Drive", FolderType = GoogleFolderType.MyDrive, IsRoot = true },
                new GoogleDriveFolder { Name = "Shared with me", FolderType = FolderType.Share, IsRoot = true },
                new GoogleDriveFolder { Name = "Shared drives", FolderType = FolderType.Drive, IsRoot = true }
            };
        }

        /// <summary>Loads a folder's sub-folders into its Children, sorted.</summary>
        public async Task LoadChildrenAsync(GoogleDriveFolder folder)
        {
            IEnumerable<GoogleDriveFolder> children;
            // The "Shared drives" root lists the drives themselves, each becoming a folder whose
            // Id and DriveId are the drive's id. The "Shared with me" root lists shared folders.
            // Any other folder lists the folders whose parent is its id, and they inherit its
            // DriveId.
            if (folder.IsRoot && folder.FolderType == FolderType.Drive)
            {
                var drives = new List<Google.Apis.Drive.v3.Data.Drive>();
                var request = _service.Drives.List();
                do
                {
                    var page = await Call(request.ExecuteAsync);
                    drives.AddRange(page.Drives);
                    request.PageToken = page.NextPageToken;
                } while (request.PageToken != null);
                children = drives.Select(d => new GoogleDriveFolder { Id = d.Id, DriveId = d.Id, Name = d.Name, FolderType = FolderType.Drive });
            }
            else if (folder.IsRoot && folder.FolderType == FolderType.Share)
                children = (await ListAsync($"sharedWithMe and mimeType = '{FolderMimeType}'", null))
                    .Select(f => new GoogleDriveFolder { Id = f.Id, DriveId = f.DriveId, Name = f.Name, FolderType = FolderType.Share });
            else
                children = (await ListAsync($"{Quote(folder.Id)} in parents and mimeType = '{FolderMimeType}'", folder.DriveId))
                    .Select(f => new GoogleDriveFolder { Id = f.Id, DriveId = folder.DriveId, Name = f.Name, FolderType = FolderType.Normal });

            // Children are replaced, not merged, so loading a folder again gives a fresh list.
            folder.Children.Clear();
            foreach (var child in children)
            {
                child.Parents.Add(folder);
                folder.Children.Add(child);
            }
            folder.Sort();
        }

        /// <summary>The id of the folder at the path below a folder; the missing folders are created.</summary>
        public async Task<string> GetFolderIdAsync(string driveId, string folderId, string subFolder)
        {
            // The path is split on either kind of slash and empty parts are dropped, so "a\b//c"
            // gives a, b and c. A null or empty path returns folderId unchanged.
            foreach (var name in (subFolder ?? "").Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var existing = await ListAsync($"name = {Quote(name)} and {Quote(folderId)} in parents and mimeType = '{FolderMimeType}'", driveId);
                // If several folders share the name, the first one returned is used.
                if (existing.Any())
                {
                    folderId = existing.First().Id;
                    continue;
                }
                var create = _service.Files.Create(new DriveFile { Name = name, MimeType = FolderMimeType, Parents = new List<string> { folderId } });
                create.SupportsAllDrives = true;
                create.Fields = "id";
                // The new folder's id becomes the parent for the next segment.
                folderId = (await Call(create.ExecuteAsync)).Id;
            }
            return folderId;
        }

        /// <summary>The id of the file of that name in the folder, or null.</summary>
        public async Task<string> FindFileAsync(string driveId, string folderId, string name)
        {
            // Only items that are not folders match. If several files share the name, the first id
            // returned wins.
            var files = await ListAsync($"name = {Quote(name)} and {Quote(folderId)} in parents and mimeType != '{FolderMimeType}'", driveId);
            return files.FirstOrDefault()?.Id;
        }

        /// <summary>Uploads the document into the folder under the name, or as the new content of an existing file.</summary>
        public async Task UploadAsync(string folderId, string name, string documentName, string existingFileId)
        {
            // FileShare.ReadWrite lets the document be opened while another process has it open
            // for writing.
            using (var stream = new FileStream(documentName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                const string contentType = "application/octet-stream";
                await Call(async token =>
                {
                    IUploadProgress progress;
                    // A null id creates a new file in the folder. Otherwise the existing file gets
                    // the new content, with an empty metadata object sent along.
                    if (existingFileId == null)
                    {
                        var create = _service.Files.Create(new DriveFile { Name = name, Parents = new List<string> { folderId } }, stream, contentType);
                        create.SupportsAllDrives = true;
                        progress = await create.UploadAsync(token);
                    }
                    else
                    {
                        var update = _service.Files.Update(new DriveFile(), existingFileId, stream, contentType);
                        update.SupportsAllDrives = true;
                        progress = await update.UploadAsync(token);
                    }
                    // A failed upload reports its error instead of throwing it: Call maps it like any other.
                    if (progress.Status != UploadStatus.Completed)
                        throw progress.Exception ?? new GoogleDriveException(string.Format(Resources.UPLOAD_FAILED, name));
                    return progress;
                });
            }
        }
    }
}
