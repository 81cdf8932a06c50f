/*
 * Holds a term's ID, default label and property name, of which only the property name is exposed.
 */
using System;

namespace Grasp.ServiceLibrary.Data
{
    public class RelatedTerm
    {
        private Guid mTermId;
        private String mDefaultLabel;
        private String mPropertyName;

        public String PropertyName
        {
            get { return mPropertyName; }
        }

        public RelatedTerm(Guid termId, String defaultLabel, String propertyName)
        {
            mTermId = termId;
            mDefaultLabel = defaultLabel;
            mPropertyName = propertyName;
        }
    }
}
