// Stand-in for SharePoint 2010's list object model (Microsoft.SharePoint): list items and their
// files, as the project calls them; kept in the farm (see README).
using System.Collections.Generic;
using System.IO;

namespace Microsoft.SharePoint
{
    public class SPFile
    {
        private string name;
        private byte[] content;

        public SPFile(string name, byte[] content)
        {
            this.name = name;
            this.content = content;
        }

        public string Name { get { return name; } }

        public Stream OpenBinaryStream()
        {
            return new MemoryStream(content, false);
        }
    }

    public class SPListItem
    {
        private SPFile file;
        private Dictionary<string, object> fields = new Dictionary<string, object>();

        public SPListItem(SPFile file)
        {
            this.file = file;
        }

        public SPFile File { get { return file; } }

        public object this[string fieldName]
        {
            get { object value; return fields.TryGetValue(fieldName, out value) ? value : null; }
            set { fields[fieldName] = value; }
        }
    }
}
