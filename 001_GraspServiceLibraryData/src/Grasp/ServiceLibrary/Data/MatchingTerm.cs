/*
 * Describes a matching term with its preferred and alternative labels, description, GUID, term
 * store name and URI, and serializes its private fields to JSON.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Grasp.ServiceLibrary.Data
{
    [JsonObject(MemberSerialization.OptIn)]
    public class MatchingTerm
    {
        [JsonProperty]
        private String _preferredLabel;
        [JsonProperty]
        private List<String> _altLabels;
        [JsonProperty]
        private String _description;
        [JsonProperty]
        private Guid _termGuid;
        [JsonProperty]
        private String _termStoreName;
        [JsonProperty]
        private String _termURI;

        public MatchingTerm(String preferredLabel, Guid termGuid, String termStoreName)
        {
            _preferredLabel = preferredLabel;
            _termGuid = termGuid;
            _altLabels = new List<String>();
            _termStoreName = termStoreName;
            // Description and URI start as empty strings rather than null, so the JSON holds a
            // string for them until a setter is passed null.
            _description = "";
            _termURI = "";
        }

        public void setDescription(String description)
        {
            _description = description;
        }

        public void setTermURI(String termURI)
        {
            _termURI = termURI;
        }

        public void addAltLabel(String altLabel)
        {
            _altLabels.Add(altLabel);
        }

        public String PreferredLabel
        {
            get { return _preferredLabel; }
        }

        public String Description
        {
            get { return _description; }
        }

        public Guid TermGUID
        {
            get { return _termGuid; }
        }

        public String TermStoreName
        {
            get { return _termStoreName; }
        }

        public String TermURI
        {
            get { return _termURI; }
        }

        public List<String> AltLabels
        {
            // Returns the stored list itself, so any change made through this property shows up in
            // the serialized output.
            get { return _altLabels; }
        }
    }
}
