// Stand-in for the SharePoint client object model: sites, lists, fields, items, folders and files,
// kept in the local folders that Context.cs describes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Microsoft.SharePoint.Client.Taxonomy;

namespace Microsoft.SharePoint.Client
{
    /// <summary>
    /// Every property here reads the folders on disk at the moment it is read, so no Load or
    /// ExecuteQuery is needed first. The real client throws for a property that has not been
    /// loaded.
    /// </summary>
    public class Web : ClientObject
    {
        private readonly string _url;

        internal Web(ClientRuntimeContext context, string url) : base(context)
        {
            _url = url;
        }

        public string ServerRelativeUrl => _url.Length == 0 ? "/" : _url;

        /// <summary>
        /// The last URL segment stands in for the title, so the root site's title is empty.
        /// SharePoint keeps a site's title apart from its URL.
        /// </summary>
        public string Title => Store.Name(_url);

        public ListCollection Lists => new ListCollection(Context, _url, Check);

        public WebCollection Webs => new WebCollection(Context, () => Directory.GetDirectories(Store.LocalPath(_url))
            .Where(d => !List.IsList(d)).OrderBy(d => d).Select(d => new Web(Context, _url + "/" + Path.GetFileName(d))), Check);

        internal override void Check()
        {
            if (!Directory.Exists(Store.LocalPath(_url)))
                throw new ServerException("The site " + ServerRelativeUrl + " does not exist.");
        }

        public File GetFileByServerRelativeUrl(string serverRelativeUrl) => new File(Context, serverRelativeUrl);

        public Folder GetFolderByServerRelativeUrl(string serverRelativeUrl) => new Folder(Context, () => serverRelativeUrl);
    }

    public class WebCollection : ClientObjectCollection<Web>
    {
        internal WebCollection(ClientRuntimeContext context, Func<IEnumerable<Web>> items, Action check) : base(context, items, check) { }
    }

    public class ListCollection : ClientObjectCollection<List>
    {
        private readonly string _webUrl;

        internal ListCollection(ClientRuntimeContext context, string webUrl, Action check)
            : base(context, () => List.Folders(webUrl).Select(d => new List(context, webUrl, List.Read(d).Attribute("Title")?.Value, null)), check)
        {
            _webUrl = webUrl;
        }

        public List GetById(Guid id) => new List(Context, _webUrl, null, id);

        public List GetByTitle(string title) => new List(Context, _webUrl, title, null);

        public List Add(ListCreationInformation parameters)
        {
            Context.Enqueue(() =>
            {
                if (List.Folders(_webUrl).Any(d => string.Equals(List.Read(d).Attribute("Title")?.Value, parameters.Title, StringComparison.OrdinalIgnoreCase)))
                    throw new ServerException("A list, survey, discussion board, or document library with the specified title already exists in this Web site.");
                var xml = new XElement("List", new XAttribute("Id", Guid.NewGuid()), new XAttribute("Title", parameters.Title),
                    new XAttribute("BaseTemplate", parameters.TemplateType), new XAttribute("Description", parameters.Description ?? ""),
                    new XElement("Field", new XAttribute("ID", Guid.NewGuid()), new XAttribute("Name", "Title"), new XAttribute("DisplayName", "Title"), new XAttribute("Type", "Text")));
                if (parameters.TemplateType != List.GenericListTemplate)
                    xml.Add(new XElement("Field", new XAttribute("ID", Guid.NewGuid()), new XAttribute("Name", "FileLeafRef"), new XAttribute("DisplayName", "Name"), new XAttribute("Type", "File")));
                var forms = Directory.CreateDirectory(Path.Combine(Store.LocalPath(_webUrl), parameters.Title, "Forms"));
                xml.Save(Path.Combine(forms.FullName, "list.xml"));
            });
            return GetByTitle(parameters.Title);
        }
    }

    public class List : ClientObject
    {
        internal const int GenericListTemplate = 100;
        private readonly string _webUrl;
        private readonly string _title;
        private readonly Guid? _id;

        internal List(ClientRuntimeContext context, string webUrl, string title, Guid? id) : base(context)
        {
            _webUrl = webUrl;
            _title = title;
            _id = id;
        }

        internal static bool IsList(string folder) => System.IO.File.Exists(Path.Combine(folder, "Forms", "list.xml"));

        internal static IEnumerable<string> Folders(string webUrl) =>
            Directory.Exists(Store.LocalPath(webUrl)) ? Directory.GetDirectories(Store.LocalPath(webUrl)).Where(IsList).OrderBy(d => d) : Enumerable.Empty<string>();

        internal static XElement Read(string folder) => XElement.Load(Path.Combine(folder, "Forms", "list.xml"));

        /// <summary>The list whose folder holds the given URL, or null.</summary>
        internal static List Containing(ClientRuntimeContext context, string serverRelativeUrl)
        {
            for (var url = Store.Parent(serverRelativeUrl); url.Length > 0; url = Store.Parent(url))
            {
                if (IsList(Store.LocalPath(url)))
                    return new List(context, Store.Parent(url), Read(Store.LocalPath(url)).Attribute("Title")?.Value, null);
            }
            return null;
        }

        private string Folder
        {
            get
            {
                var folder = Folders(_webUrl).FirstOrDefault(d => _id.HasValue
                    ? Guid.Parse(Read(d).Attribute("Id").Value) == _id.Value
                    : string.Equals(Read(d).Attribute("Title")?.Value, _title, StringComparison.OrdinalIgnoreCase));
                return folder ?? throw new ServerException($"List '{_title ?? _id.ToString()}' does not exist at site with URL '{_webUrl}'.");
            }
        }

        internal XElement Xml => Read(Folder);

        internal void Save(XElement xml) => xml.Save(Path.Combine(Folder, "Forms", "list.xml"));

        internal string Url => _webUrl + "/" + Path.GetFileName(Folder);

        internal string AttachmentFolder(int itemId) => Path.Combine(Folder, "Attachments", itemId.ToString());

        internal override void Check() => _ = Folder;

        public Guid Id => Guid.Parse(Xml.Attribute("Id").Value);

        public string Title => Xml.Attribute("Title")?.Value;

        public int BaseTemplate => (int)Xml.Attribute("BaseTemplate");

        /// <summary>
        /// Any template other than 100 reports DocumentLibrary here, whereas SharePoint also has
        /// base types such as DiscussionBoard, Survey and Issue.
        /// </summary>
        public BaseType BaseType => BaseTemplate == GenericListTemplate ? BaseType.GenericList : BaseType.DocumentLibrary;

        public FieldCollection Fields => new FieldCollection(Context, this);

        public Folder RootFolder => new Folder(Context, () => Url);

        /// <summary>
        /// The creation information is ignored here. SharePoint uses it, for one, to place the new
        /// item in a folder.
        /// </summary>
        public ListItem AddItem(ListItemCreationInformation parameters) => new ListItem(Context, this, null, null);

        /// <summary>The items; a query's first Eq condition (field and value) filters them.</summary>
        public ListItemCollection GetItems(CamlQuery query)
        {
            // Only the first Eq in the view XML is applied, and its value matches the stored text
            // case-insensitively. And, Or, other operators, ordering and row limits are ignored,
            // whereas SharePoint evaluates the whole CAML query.
            var eq = XElement.Parse(query.ViewXml).Descendants("Eq").FirstOrDefault();
            var name = eq?.Element("FieldRef")?.Attribute("Name")?.Value;
            var value = eq?.Element("Value")?.Value;
            return new ListItemCollection(Context, () => Xml.Elements("Item")
                .Where(i => eq == null || i.Elements("Value").Any(v => v.Attribute("Name")?.Value == name && string.Equals(v.Value, value, StringComparison.OrdinalIgnoreCase)))
                .Select(i => new ListItem(Context, this, i.Attribute("FileRef")?.Value, (int)i.Attribute("Id"))).ToList(), Check);
        }

        /// <summary>The item of a file, added when missing.</summary>
        internal void EnsureItem(string fileRef)
        {
            var xml = Xml;
            if (xml.Elements("Item").All(i => i.Attribute("FileRef")?.Value != fileRef))
            {
                xml.Add(new XElement("Item", new XAttribute("Id", NextId(xml)), new XAttribute("FileRef", fileRef)));
                Save(xml);
            }
        }

        internal static int NextId(XElement xml) => xml.Elements("Item").Select(i => (int)i.Attribute("Id")).DefaultIfEmpty(0).Max() + 1;
    }

    public class ListItemCollection : ClientObjectCollection<ListItem>
    {
        internal ListItemCollection(ClientRuntimeContext context, Func<IEnumerable<ListItem>> items, Action check) : base(context, items, check) { }
    }

    public class ListItem : ClientObject
    {
        private readonly List _list;
        private readonly string _fileRef;
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();
        private int? _id;

        internal ListItem(ClientRuntimeContext context, List list, string fileRef, int? id) : base(context)
        {
            _list = list;
            _fileRef = fileRef;
            _id = id;
        }

        /// <summary>
        /// Write-only here, unlike SharePoint's ListItem, whose indexer also reads field values.
        /// </summary>
        public object this[string fieldName]
        {
            set => _values[fieldName] = value;
        }

        public AttachmentCollection AttachmentFiles => new AttachmentCollection(this);

        internal XElement Find(XElement xml) => xml.Elements("Item").FirstOrDefault(i => _id.HasValue
            ? (int)i.Attribute("Id") == _id.Value
            : _fileRef != null && i.Attribute("FileRef")?.Value == _fileRef);

        internal int Id => _id ?? throw new ServerException("Item does not exist. It may have been deleted by another user.");

        internal List List => _list;

        /// <summary>Queues the values set on the item; a new item is added then.</summary>
        public void Update()
        {
            var values = _values.ToList();
            _values.Clear();
            Context.Enqueue(() =>
            {
                var xml = _list.Xml;
                var item = Find(xml);
                if (item == null)
                {
                    if (_fileRef != null)
                        throw new ServerException("File Not Found.");
                    _id = List.NextId(xml);
                    xml.Add(item = new XElement("Item", new XAttribute("Id", _id)));
                }
                foreach (var value in values)
                {
                    if (xml.Elements("Field").All(f => f.Attribute("Name")?.Value != value.Key))
                        throw new ServerException($"Column '{value.Key}' does not exist. It may have been deleted by another user.");
                    item.Elements("Value").Where(v => v.Attribute("Name")?.Value == value.Key).Remove();
                    item.Add(new XElement("Value", new XAttribute("Name", value.Key), Convert.ToString(value.Value)));
                }
                _list.Save(xml);
            });
        }

        /// <summary>Queues the deletion of the item, with its file or attachments.</summary>
        public void DeleteObject()
        {
            Context.Enqueue(() =>
            {
                var xml = _list.Xml;
                var item = Find(xml) ?? throw new ServerException("Item does not exist. It may have been deleted by another user.");
                if (Directory.Exists(_list.AttachmentFolder((int)item.Attribute("Id"))))
                    Directory.Delete(_list.AttachmentFolder((int)item.Attribute("Id")), true);
                item.Remove();
                _list.Save(xml);
                if (_fileRef != null)
                    System.IO.File.Delete(Store.LocalPath(_fileRef));
            });
        }
    }

    public class AttachmentCollection
    {
        private readonly ListItem _item;

        internal AttachmentCollection(ListItem item)
        {
            _item = item;
        }

        /// <summary>
        /// Returns nothing here, whereas SharePoint's AttachmentCollection.Add returns the new
        /// Attachment.
        /// </summary>
        public void Add(AttachmentCreationInformation attachmentCreationInfo)
        {
            _item.Context.Enqueue(() =>
            {
                var folder = Directory.CreateDirectory(_item.List.AttachmentFolder(_item.Id)).FullName;
                var path = Path.Combine(folder, attachmentCreationInfo.FileName);
                if (System.IO.File.Exists(path))
                    throw new ServerException("A file with the name " + attachmentCreationInfo.FileName + " already exists.");
                using (var file = System.IO.File.Create(path))
                    attachmentCreationInfo.ContentStream.CopyTo(file);
            });
        }
    }

    public enum FieldType
    {
        Invalid = 0,
        Integer = 1,
        Text = 2,
        Note = 3,
        DateTime = 4,
        Choice = 6,
        Lookup = 7,
        Boolean = 8,
        Number = 9,
        URL = 11,
        MultiChoice = 15,
        File = 18,
        User = 20
    }

    public class FieldCollection : ClientObjectCollection<Field>
    {
        private readonly List _list;

        internal FieldCollection(ClientRuntimeContext context, List list)
            : base(context, () => list.Xml.Elements("Field").Select(f => Field.Typed(new Field(context, () => f))), list.Check)
        {
            _list = list;
        }

        public Field GetByInternalNameOrTitle(string strName) => new Field(Context, () =>
            _list.Xml.Elements("Field").FirstOrDefault(f => f.Attribute("Name")?.Value == strName)
            ?? _list.Xml.Elements("Field").FirstOrDefault(f => f.Attribute("DisplayName")?.Value == strName)
            ?? throw new ServerException($"Column '{strName}' does not exist. It may have been deleted by another user."));
    }

    /// <summary>A field, read from its schema XML (ID, Name, DisplayName, Type, Hidden, ReadOnly, Sealed, CHOICES).</summary>
    public class Field : ClientObject
    {
        private readonly Func<XElement> _schema;

        internal Field(ClientRuntimeContext context, Func<XElement> schema) : base(context)
        {
            _schema = schema;
        }

        internal Field(Field field) : this(field.Context, field._schema)
        {
        }

        internal static Field Typed(Field field)
        {
            switch (field.TypeAsString)
            {
                case "TaxonomyFieldType":
                case "TaxonomyFieldTypeMulti":
                    return new TaxonomyField(field);
                case "Choice":
                    return new FieldChoice(field);
                case "MultiChoice":
                    return new FieldMultiChoice(field);
                default:
                    return field;
            }
        }

        internal XElement Schema => _schema();

        internal override void Check() => _ = Schema;

        public Guid Id => Guid.TryParse(Schema.Attribute("ID")?.Value, out var id) ? id : Guid.Empty;

        public string Title => Schema.Attribute("DisplayName")?.Value;

        public string InternalName => Schema.Attribute("Name")?.Value;

        public string TypeAsString => Schema.Attribute("Type")?.Value;

        public string SchemaXml => Schema.ToString();

        public bool Hidden => Schema.Attribute("Hidden")?.Value == "TRUE";

        public bool ReadOnlyField => Schema.Attribute("ReadOnly")?.Value == "TRUE";

        public bool CanBeDeleted => Schema.Attribute("Sealed")?.Value != "TRUE";

        /// <summary>
        /// Only the type names in the enum above parse, so types such as Counter or Currency give
        /// Invalid here, unlike SharePoint.
        /// </summary>
        public FieldType FieldTypeKind => Enum.TryParse(TypeAsString, out FieldType type) ? type : FieldType.Invalid;
    }

    public class FieldMultiChoice : Field
    {
        internal FieldMultiChoice(Field field) : base(field)
        {
        }

        public string[] Choices => Schema.Elements("CHOICES").Elements("CHOICE").Select(c => c.Value).ToArray();
    }

    public class FieldChoice : FieldMultiChoice
    {
        internal FieldChoice(Field field) : base(field)
        {
        }
    }

    public class Folder : ClientObject
    {
        private readonly Func<string> _url;

        internal Folder(ClientRuntimeContext context, Func<string> url) : base(context)
        {
            _url = url;
        }

        public string ServerRelativeUrl => _url();

        public string Name => Store.Name(ServerRelativeUrl);

        internal string LocalPath => Store.LocalPath(ServerRelativeUrl);

        public FolderCollection Folders => new FolderCollection(this);

        public FileCollection Files => new FileCollection(this);

        internal override void Check()
        {
            if (!Directory.Exists(LocalPath))
                throw new ServerException("File Not Found.");
        }
    }

    public class FolderCollection : ClientObjectCollection<Folder>
    {
        private readonly Folder _parent;

        internal FolderCollection(Folder parent)
            : base(parent.Context, () => Directory.GetDirectories(parent.LocalPath).OrderBy(d => d)
                .Select(d => new Folder(parent.Context, () => parent.ServerRelativeUrl + "/" + Path.GetFileName(d))), parent.Check)
        {
            _parent = parent;
        }

        /// <summary>Queues the folder's creation; the URL is relative to this folder or server-relative.</summary>
        public Folder Add(string url)
        {
            Context.Enqueue(() => Directory.CreateDirectory(Store.LocalPath(Store.Combine(_parent.ServerRelativeUrl, url))));
            return new Folder(Context, () => Store.Combine(_parent.ServerRelativeUrl, url));
        }
    }

    public class FileCollection : ClientObjectCollection<File>
    {
        private readonly Folder _folder;

        internal FileCollection(Folder folder)
            : base(folder.Context, () => Directory.GetFiles(folder.LocalPath).OrderBy(f => f)
                .Select(f => new File(folder.Context, folder.ServerRelativeUrl + "/" + Path.GetFileName(f))), folder.Check)
        {
            _folder = folder;
        }

        public File Add(FileCreationInformation parameters)
        {
            var url = Store.Combine(_folder.ServerRelativeUrl, parameters.Url);
            Context.Enqueue(() => File.Save(Context, url, parameters.ContentStream, parameters.Overwrite));
            return new File(Context, url);
        }
    }

    public class File : ClientObject
    {
        private readonly string _url;

        internal File(ClientRuntimeContext context, string url) : base(context)
        {
            _url = url;
        }

        public string Name => Store.Name(_url);

        public ListItem ListItemAllFields => new ListItem(Context, List.Containing(Context, _url), _url, null);

        public CheckOutType CheckOutType
        {
            get
            {
                var list = List.Containing(Context, _url);
                // SharePoint can also report Offline, but this stub gives only Online or None.
                return list != null && ListItemAllFields.Find(list.Xml)?.Attribute("CheckedOut")?.Value == "true" ? CheckOutType.Online : CheckOutType.None;
            }
        }

        internal override void Check()
        {
            if (!System.IO.File.Exists(Store.LocalPath(_url)))
                throw new ServerException("File Not Found.");
        }

        public void CheckOut() => Context.Enqueue(() => SetCheckedOut(true));

        /// <summary>
        /// The comment and check-in type are ignored, so no version or comment is recorded, unlike
        /// SharePoint.
        /// </summary>
        public void CheckIn(string comment, CheckinType checkInType) => Context.Enqueue(() => SetCheckedOut(false));

        private void SetCheckedOut(bool checkedOut)
        {
            var list = List.Containing(Context, _url) ?? throw new ServerException("File Not Found.");
            var xml = list.Xml;
            var item = ListItemAllFields.Find(xml) ?? throw new ServerException("File Not Found.");
            if ((item.Attribute("CheckedOut")?.Value == "true") == checkedOut)
                throw new ServerException($"The file \"{_url}\" is {(checkedOut ? "" : "not ")}checked out.");
            item.SetAttributeValue("CheckedOut", checkedOut ? "true" : null);
            list.Save(xml);
        }

        public void DeleteObject() => ListItemAllFields.DeleteObject();

        /// <summary>
        /// The upload id, and in the later calls the file offset, are ignored, so chunks are
        /// written in queue order. SharePoint uses the id to tie the chunks to one upload session.
        /// </summary>
        public ClientResult<long> StartUpload(Guid uploadId, Stream stream) => Write(stream, FileMode.Create);

        public ClientResult<long> ContinueUpload(Guid uploadId, long fileOffset, Stream stream) => Write(stream, FileMode.Append);

        /// <summary>
        /// Unlike Save, the chunked upload never adds the file's list item, whereas a file uploaded
        /// to a SharePoint library gets one.
        /// </summary>
        public File FinishUpload(Guid uploadId, long fileOffset, Stream stream)
        {
            Write(stream, FileMode.Append);
            return this;
        }

        private ClientResult<long> Write(Stream stream, FileMode mode)
        {
            var result = new ClientResult<long>();
            Context.Enqueue(() =>
            {
                using (var file = new FileStream(Store.LocalPath(_url), mode))
                {
                    stream.CopyTo(file);
                    result.Value = file.Length;
                }
            });
            return result;
        }

        public static void SaveBinaryDirect(ClientContext context, string serverRelativeUrl, Stream stream, bool overwriteIfExists) =>
            Save(context, serverRelativeUrl, stream, overwriteIfExists);

        internal static void Save(ClientRuntimeContext context, string serverRelativeUrl, Stream stream, bool overwrite)
        {
            var path = Store.LocalPath(serverRelativeUrl);
            if (!Directory.Exists(Path.GetDirectoryName(path)))
                throw new ServerException("File Not Found.");
            if (System.IO.File.Exists(path) && !overwrite)
                throw new ServerException($"A file with the name {serverRelativeUrl} already exists.");
            using (var file = System.IO.File.Create(path))
                stream.CopyTo(file);
            List.Containing(context, serverRelativeUrl)?.EnsureItem(serverRelativeUrl);
        }
    }
}
