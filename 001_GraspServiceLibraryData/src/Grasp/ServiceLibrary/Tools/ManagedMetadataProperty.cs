using Microsoft.SharePoint;

namespace Grasp.ServiceLibrary.Tools
{
    /// <summary>A managed-metadata (taxonomy) field of a site: a site column (List null) or a list's field.</summary>
    public class ManagedMetadataProperty
    {
        public SPField Field { get; private set; }
        public SPList List { get; private set; }

        public ManagedMetadataProperty(SPField field, SPList list)
        {
            Field = field;
            List = list;
        }
    }
}
