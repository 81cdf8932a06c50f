/*
 * Carries the data for one term's tooltip: the constructor sets each public field straight from
 * its matching argument, with no checks or defaults.
 */
using System.Collections.Generic;

namespace Grasp.ServiceLibrary.Data
{
    /// <summary>What a term's tooltip shows (term_tooltip.js reads these names).</summary>
    public class TermTooltipData
    {
        public string termSetName;
        public string groupName;
        public string description;
        /// <summary>
        /// A null list stays null here, since nothing checks or replaces it.
        /// </summary>
        public List<string> parentLabels;
        public List<string> synonyms;

        public TermTooltipData(string termSetName, string groupName, string description, List<string> parentLabels, List<string> synonyms)
        {
            this.termSetName = termSetName;
            this.groupName = groupName;
            this.description = description;
            this.parentLabels = parentLabels;
            this.synonyms = synonyms;
        }
    }
}
