using System;
using System.Collections.Generic;
using Microsoft.SharePoint;
using VDS.RDF;

namespace Grasp.ServiceLibrary.Data
{
    /// <summary>
    /// Reads an ontology into a group of a term store, named or given by id. An empty group name
    /// (or an empty group id) makes a new group. Problems with single concepts are collected in
    /// ErrorMessages; the rest of the ontology is still imported.
    /// </summary>
    public abstract class TermImporter
    {
        protected string termStoreName;
        protected string groupName;
        protected Guid termStoreId = Guid.Empty;
        protected Guid groupId = Guid.Empty;
        private List<string> errorMessages = new List<string>();
        /// <summary>The term store and group of the last import.</summary>
        protected string importedTermStore, importedGroup;

        protected TermImporter(string termStoreName, string groupName)
        {
            this.termStoreName = termStoreName;
            this.groupName = groupName;
        }

        protected TermImporter(Guid termStoreId, Guid groupId)
        {
            this.termStoreId = termStoreId;
            this.groupId = groupId;
        }

        public List<string> ErrorMessages { get { return errorMessages; } }

        /// <summary>
        /// Marks an ontology library item with the term store and group of the last import (its
        /// fields DeployedToTermstore and DeployedToGroup, where it has them): the sync and the
        /// import dialog read them.
        /// </summary>
        internal void recordDeployment(SPListItem item)
        {
            if (importedGroup == null || !item.Fields.ContainsField("DeployedToTermstore") || !item.Fields.ContainsField("DeployedToGroup")) return;
            item["DeployedToTermstore"] = importedTermStore;
            item["DeployedToGroup"] = importedGroup;
            item.SystemUpdate(false);
        }

        public abstract void importTaxonomy(SPSite site, SPListItem item, bool ignoreConstraints);

        public abstract void importTaxonomy(SPSite site, string fileName, bool ignoreConstraints);

        public abstract void importTaxonomy(SPSite site, SPFile file, bool ignoreConstraints);

        public abstract void updateTaxonomy(SPSite site, SPListItem item, bool ignoreConstraints, bool moveTerms, bool deleteObsoleteTerms, bool deleteManuallyCreatedTerms, bool deleteObsoleteLabels);

        public abstract void updateTaxonomy(SPSite site, string fileName, bool ignoreConstraints, bool moveTerms, bool deleteObsoleteTerms, bool deleteManuallyCreatedTerms, bool deleteObsoleteLabels);

        public abstract void updateTaxonomy(SPSite site, SPFile file, bool ignoreConstraints, bool moveTerms, bool deleteObsoleteTerms, bool deleteManuallyCreatedTerms, bool deleteObsoleteLabels);

        public abstract IEnumerable<TermNode> readTermHierarchy(Graph g, out int numOfConcepts);
    }
}
