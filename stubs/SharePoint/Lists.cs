// Stand-in for SharePoint 2010's list object model (Microsoft.SharePoint): lists and document
// libraries of a web, their fields, content types, items and files, as the project calls them;
// kept in the farm (see README).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.SharePoint.Administration;

namespace Microsoft.SharePoint
{
    public enum SPListTemplateType { GenericList = 100, DocumentLibrary = 101, WebPartCatalog = 113 }

    public enum SPFieldType { Text = 2, Note = 3, DateTime = 4, Number = 9, Boolean = 8, URL = 11, Invalid = 0 }

    public class SPException : Exception
    {
        public SPException(string message) : base(message) { }
    }

    public class SPListCollection : IEnumerable<SPList>
    {
        private readonly SPWeb web;

        internal SPListCollection(SPWeb web)
        {
            this.web = web;
        }

        public int Count { get { return web.lists.Count; } }

        public SPList this[string title]
        {
            get
            {
                SPList list = TryGetList(title);
                if (list == null) throw new ArgumentException("List '" + title + "' does not exist at site with URL '" + web.Url + "'.");
                return list;
            }
        }

        public SPList this[Guid id] { get { return GetList(id, true); } }

        public SPList TryGetList(string title)
        {
            return web.lists.FirstOrDefault(l => string.Equals(l.Title, title, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// fetchMetadata is ignored in this stub; in SharePoint it says whether the list's metadata
        /// is loaded along with the list.
        /// </summary>
        public SPList GetList(Guid id, bool fetchMetadata)
        {
            SPList list = web.lists.FirstOrDefault(l => l.ID == id);
            if (list == null) throw new SPException("List does not exist.");
            return list;
        }

        public Guid Add(string title, string description, SPListTemplateType templateType)
        {
            if (TryGetList(title) != null) throw new SPException("A list, survey, discussion board, or document library with the specified title already exists in this Web site.");
            SPList list = new SPList(web, title, description, templateType);
            web.lists.Add(list);
            SPFarm.Save();
            return list.ID;
        }

        public IEnumerator<SPList> GetEnumerator() { return web.lists.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public class SPList
    {
        private Guid id = Guid.NewGuid();
        private SPWeb web;
        private string title;
        private string description;
        private SPListTemplateType templateType;
        private bool contentTypesEnabled;
        internal List<SPField> fields = new List<SPField>();
        internal List<SPContentType> contentTypes = new List<SPContentType>();
        internal List<SPListItem> items = new List<SPListItem>();
        private int lastItemId;

        internal SPList(SPWeb web, string title, string description, SPListTemplateType templateType)
        {
            this.web = web;
            this.title = title;
            this.description = description;
            this.templateType = templateType;
            // A new list here gets only a Title field, unlike SharePoint, where every list also
            // has built-in fields such as ID, Created and Modified.
            fields.Add(new SPField("Title", "Title", SPFieldType.Text));
        }

        public Guid ID { get { return id; } }
        public string Title { get { return title; } set { title = value; } }
        public string Description { get { return description; } set { description = value; } }
        public SPWeb ParentWeb { get { return web; } }
        public SPListTemplateType BaseTemplate { get { return templateType; } }
        public bool ContentTypesEnabled { get { return contentTypesEnabled; } set { contentTypesEnabled = value; } }
        public SPFieldCollection Fields { get { return new SPFieldCollection(fields, this); } }
        public SPContentTypeCollection ContentTypes { get { return new SPContentTypeCollection(contentTypes, this); } }
        public SPListItemCollection Items { get { return new SPListItemCollection(items); } }
        public int ItemCount { get { return items.Count; } }
        public SPFolder RootFolder { get { return new SPFolder(this); } }

        /// <summary>The list's address below its web: the title for a document library, _catalogs/wp for the
        /// web-part gallery, Lists/title else.</summary>
        internal string RelativeUrl
        {
            get { return templateType == SPListTemplateType.WebPartCatalog ? "_catalogs/wp" : (templateType == SPListTemplateType.DocumentLibrary ? "" : "Lists/") + title; }
        }

        public SPListItem GetItemById(int id)
        {
            SPListItem item = items.FirstOrDefault(i => i.ID == id);
            if (item == null) throw new ArgumentException("Item does not exist. It may have been deleted by another user.");
            return item;
        }

        internal SPListItem AddItem(SPFile file)
        {
            SPListItem item = new SPListItem(this, ++lastItemId, file);
            items.Add(item);
            return item;
        }

        public void Update()
        {
            SPFarm.Save();
        }

        public void Delete()
        {
            web.lists.Remove(this);
            SPFarm.Save();
        }
    }

    public class SPListItemCollection : IEnumerable<SPListItem>
    {
        private readonly List<SPListItem> items;

        internal SPListItemCollection(List<SPListItem> items)
        {
            this.items = items.ToList();
        }

        public int Count { get { return items.Count; } }
        public SPListItem this[int index] { get { return items[index]; } }
        public IEnumerator<SPListItem> GetEnumerator() { return items.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public class SPFolder
    {
        private readonly SPList list;

        internal SPFolder(SPList list)
        {
            this.list = list;
        }

        public string Url { get { return list.RelativeUrl; } }
        public SPFileCollection Files { get { return new SPFileCollection(list); } }
    }

    public class SPFileCollection : IEnumerable<SPFile>
    {
        private readonly SPList list;

        internal SPFileCollection(SPList list)
        {
            this.list = list;
        }

        public int Count { get { return list.items.Count(i => i.File != null); } }

        /// <summary>Adds a file (its name the last part of urlOfFile) to the library, or replaces the one of
        /// that name; the list's event receivers run before and after (Events.cs).</summary>
        public SPFile Add(string urlOfFile, byte[] file, bool overwrite)
        {
            string name = urlOfFile.Substring(urlOfFile.LastIndexOf('/') + 1);
            SPListItem existing = list.items.FirstOrDefault(i => i.File != null && string.Equals(i.File.Name, name, StringComparison.OrdinalIgnoreCase));
            if (existing != null)
            {
                if (!overwrite) throw new SPException("A file with the name " + name + " already exists.");
                SPEventReceivers.Fire(list, SPEventReceiverType.ItemUpdating, existing, existing.File.Url);
                existing.File.SaveBinary(file);
                SPEventReceivers.Fire(list, SPEventReceiverType.ItemUpdated, existing, existing.File.Url);
                return existing.File;
            }
            SPEventReceivers.Fire(list, SPEventReceiverType.ItemAdding, null, list.RelativeUrl + "/" + name);
            SPFile added = new SPFile(name, file);
            SPListItem item = list.AddItem(added);
            added.item = item;
            SPFarm.Save();
            SPEventReceivers.Fire(list, SPEventReceiverType.ItemAdded, item, added.Url);
            return added;
        }

        public SPFile Add(string urlOfFile, Stream file, bool overwrite)
        {
            MemoryStream content = new MemoryStream();
            file.CopyTo(content);
            return Add(urlOfFile, content.ToArray(), overwrite);
        }

        public IEnumerator<SPFile> GetEnumerator() { return list.items.Where(i => i.File != null).Select(i => i.File).GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public class SPFile
    {
        private string name;
        private byte[] content;
        internal SPListItem item;

        /// <summary>
        /// SharePoint gives SPFile no public constructor; this stub lets a file be built outside
        /// any library.
        /// </summary>
        public SPFile(string name, byte[] content)
        {
            this.name = name;
            this.content = content;
        }

        public string Name { get { return name; } }
        public long Length { get { return content.LongLength; } }
        public SPListItem Item { get { return item; } }
        public string Url { get { return item == null ? name : item.ParentList.RelativeUrl + "/" + name; } }
        /// <summary>
        /// Built from the library's address only, so the web's path is not in it, unlike
        /// SharePoint, whose server-relative URL includes the path of the site and web.
        /// </summary>
        public string ServerRelativeUrl { get { return "/" + Url; } }

        public Stream OpenBinaryStream()
        {
            return new MemoryStream(content, false);
        }

        public byte[] OpenBinary()
        {
            return (byte[])content.Clone();
        }

        public void SaveBinary(byte[] file)
        {
            // The array is kept, not copied, so later changes to it show up in the file, unlike
            // SharePoint, which stores its own copy of the bytes.
            content = file;
            SPFarm.Save();
        }
    }

    public partial class SPListItem
    {
        private SPList list;
        private int id;
        private SPFile file;
        private Dictionary<string, object> values = new Dictionary<string, object>();

        /// <summary>An item that belongs to no list: only its file and values.</summary>
        public SPListItem(SPFile file)
        {
            this.file = file;
        }

        internal SPListItem(SPList list, int id, SPFile file)
        {
            this.list = list;
            this.id = id;
            this.file = file;
        }

        public int ID { get { return id; } }
        public SPList ParentList { get { return list; } }
        public SPFile File { get { return file; } }
        public string Name { get { return file != null ? file.Name : Title; } }
        public string Title { get { return this["Title"] as string; } }
        public string Url { get { return file != null ? file.Url : list.RelativeUrl + "/" + id; } }
        public SPFieldCollection Fields { get { return new SPFieldCollection(list == null ? new List<SPField>() : list.fields, list); } }

        /// <summary>A field's value by its display name or internal name.</summary>
        public object this[string fieldName]
        {
            get { object value; return values.TryGetValue(key(fieldName), out value) ? value : null; }
            set { values[key(fieldName)] = value; }
        }

        private string key(string fieldName)
        {
            if (list == null) return fieldName;
            SPField field = list.fields.FirstOrDefault(f => f.InternalName == fieldName) ?? list.fields.FirstOrDefault(f => f.Title == fieldName);
            if (field == null) throw new ArgumentException("Value does not fall within the expected range.", fieldName);
            return field.InternalName;
        }

        /// <summary>
        /// Only saves the farm here and runs no event receivers, unlike SharePoint, where updating
        /// an item raises ItemUpdating and ItemUpdated.
        /// </summary>
        public void Update()
        {
            SPFarm.Save();
        }

        public void Delete()
        {
            // No ItemDeleting or ItemDeleted receivers run here, as they do in SharePoint; the
            // farm is saved at once.
            list.items.Remove(this);
            SPFarm.Save();
        }
    }

    public class SPField
    {
        private Guid id = Guid.NewGuid();
        private string title;
        private string internalName;
        private SPFieldType type;

        internal SPField(string title, string internalName, SPFieldType type)
        {
            this.title = title;
            this.internalName = internalName;
            this.type = type;
        }

        public SPField(SPFieldCollection fields, string fieldName) : this(fieldName, fieldName.Replace(" ", ""), SPFieldType.Text) { }

        public Guid Id { get { return id; } }
        public string Title { get { return title; } set { title = value; } }
        public string InternalName { get { return internalName; } }
        public SPFieldType Type { get { return type; } }
    }

    public class SPFieldCollection : IEnumerable<SPField>
    {
        private readonly List<SPField> fields;
        private readonly SPList list;

        internal SPFieldCollection(List<SPField> fields, SPList list)
        {
            this.fields = fields;
            this.list = list;
        }

        public int Count { get { return fields.Count; } }

        public bool ContainsField(string fieldName)
        {
            return find(fieldName) != null;
        }

        public SPField GetField(string fieldName)
        {
            SPField field = find(fieldName);
            if (field == null) throw new ArgumentException("Value does not fall within the expected range.", fieldName);
            return field;
        }

        public SPField this[string displayName] { get { return GetField(displayName); } }

        public SPField this[Guid id]
        {
            get
            {
                SPField field = fields.FirstOrDefault(f => f.Id == id);
                if (field == null) throw new ArgumentException("Value does not fall within the expected range.");
                return field;
            }
        }

        /// <summary>Adds a field named displayName of the given type; its internal name is the name without spaces.</summary>
        public string Add(string displayName, SPFieldType type, bool required)
        {
            // Spaces are dropped from the internal name and required is ignored in this stub,
            // whereas SharePoint encodes each space as _x0020_ and keeps the required setting.
            SPField field = new SPField(displayName, displayName.Replace(" ", ""), type);
            fields.Add(field);
            return field.InternalName;
        }

        public string Add(SPField field)
        {
            if (!fields.Contains(field)) fields.Add(field);
            return field.InternalName;
        }

        private SPField find(string fieldName)
        {
            return fields.FirstOrDefault(f => f.InternalName == fieldName) ?? fields.FirstOrDefault(f => f.Title == fieldName);
        }

        public IEnumerator<SPField> GetEnumerator() { return fields.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public class SPContentType
    {
        private string name;
        private List<SPField> fields = new List<SPField>();

        public SPContentType(SPContentType parentContentType, SPContentTypeCollection contentTypes, string name)
        {
            this.name = name;
            if (parentContentType != null) fields.AddRange(parentContentType.fields);
        }

        public string Name { get { return name; } }
        public SPFieldCollection Fields { get { return new SPFieldCollection(fields, null); } }

        public void Update() { SPFarm.Save(); }
    }

    public class SPContentTypeCollection : IEnumerable<SPContentType>
    {
        private readonly List<SPContentType> contentTypes;
        private readonly SPList list;

        internal SPContentTypeCollection(List<SPContentType> contentTypes, SPList list)
        {
            this.contentTypes = contentTypes;
            this.list = list;
        }

        /// <summary>The content type of that name; null when there is none.</summary>
        public SPContentType this[string name]
        {
            get { return contentTypes.FirstOrDefault(c => c.Name == name); }
        }

        /// <summary>Adds the content type; on a list, its fields become the list's fields.</summary>
        public SPContentType Add(SPContentType contentType)
        {
            if (this[contentType.Name] != null) throw new SPException("A duplicate content type name \"" + contentType.Name + "\" was found.");
            contentTypes.Add(contentType);
            if (list != null) foreach (SPField field in contentType.Fields) list.Fields.Add(field);
            return contentType;
        }

        public IEnumerator<SPContentType> GetEnumerator() { return contentTypes.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }
}
