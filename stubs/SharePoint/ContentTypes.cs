// Stand-in for SharePoint 2010's provisioning of site columns and content types (Microsoft.SharePoint):
// activating a site feature adds the Field and ContentType elements of its element manifests to the
// site's root web, those it does not hold yet (see README).
using System;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.SharePoint
{
    public partial class SPFeatureDefinition
    {
        /// <summary>The site columns (Name, DisplayName, Type) and content types (Name, FieldRefs by Name).</summary>
        internal void ProvisionContentTypes(SPWeb web)
        {
            foreach (XElement field in Elements("Field"))
            {
                string name = (string)field.Attribute("Name");
                if (web.Fields.ContainsField(name)) continue;
                SPFieldType type;
                if (!Enum.TryParse((string)field.Attribute("Type"), out type)) type = SPFieldType.Text;
                web.Fields.Add(new SPField((string)field.Attribute("DisplayName") ?? name, name, type));
            }
            foreach (XElement element in Elements("ContentType"))
            {
                if (web.ContentTypes[(string)element.Attribute("Name")] != null) continue;
                SPContentType contentType = new SPContentType(null, web.ContentTypes, (string)element.Attribute("Name"));
                foreach (XElement fieldRef in element.Descendants(Sp + "FieldRef"))
                {
                    contentType.Fields.Add(web.Fields.GetField((string)fieldRef.Attribute("Name")));
                }
                web.ContentTypes.Add(contentType);
            }
        }
    }
}
