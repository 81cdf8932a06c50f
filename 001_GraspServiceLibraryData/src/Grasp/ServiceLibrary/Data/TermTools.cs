using System;
using System.Linq;
using Microsoft.SharePoint.Taxonomy;
using Grasp.ServiceLibrary.Tools;

namespace Grasp.ServiceLibrary.Data
{
    /// <summary>
    /// Static helpers that keep lists of term GUIDs and a tagging rule in a term's custom
    /// properties, split across numbered keys such as "parent0", "parent1" and so on.
    /// </summary>
    public class TermTools
    {
        /// <summary>
        /// Upper bound on numbered keys per list, so at most ten keys ("parent0" to "parent9") are
        /// read or written for one list.
        /// </summary>
        private static int N = 10;


        /// <summary>
        /// Separator after every stored value, so a key holding two GUIDs reads "a|b|" with a
        /// trailing delimiter.
        /// </summary>
        private const char DELIM = '|';

        /***** Custom Property Handling **************************************************************/

        private static string[] getValues(Term t, String customProperty)
        {
            // Joins all numbered keys into one string and splits it once; RemoveEmptyEntries drops
            // the empty piece left after the final delimiter.
            string p = "";
            for (int i = 0; i < N; i++)
            {
                string name = customProperty + i;
                if (t.CustomProperties.ContainsKey(name))
                {
                    p += t.CustomProperties[name] + DELIM;
                }
                else
                {
                    // Keys are expected to be contiguous from 0; a gap ends the scan, so values in
                    // later keys are not returned.
                    break;
                }
            }

            return p.Split(new char[] { DELIM }, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>
        /// Only key 0 is checked, which relies on lists always starting at index 0.
        /// </summary>
        private static bool hasValues(Term t, String customProperty)
        {
            return t.CustomProperties.ContainsKey(customProperty + "0");
        }

        private static bool containsValue(Term t, String value, String customProperty)
        {

            for (int i = 0; i < N; i++)
            {
                string name = customProperty + i;
                if (t.CustomProperties.ContainsKey(name))
                {
                    // This is a substring match on the whole stored string, not a comparison of
                    // single entries.
                    if (t.CustomProperties[name].Contains(value))
                    {
                        return true;
                    }
                }
                else
                {
                    break;
                }
            }

            return false;
        }


        private static void clearValues(Term t, String customProperty)
        {
            // Unlike the readers, this does not stop at a gap and deletes every numbered key up to
            // N.
            for (int i = 0; i < N; i++)
            {
                string name = customProperty + i;
                if (t.CustomProperties.ContainsKey(name))
                {
                    t.DeleteCustomProperty(name);
                }
            }
        }

        private static void addValue(Term t, String value, String customProperty)
        {
            // Already-present values are skipped, so the same GUID is not stored twice.
            if (containsValue(t, value, customProperty))
            {
                return;
            }

            for (int i = 0; i < N; i++)
            {
                string name = customProperty + i;
                bool found = t.CustomProperties.ContainsKey(name);
                // A key is treated as full once its text plus the new value and delimiter would
                // pass 254 characters; for a 36-character GUID that means a key over 217
                // characters is skipped.
                if (found && t.CustomProperties[name].Length > 253 - value.Length)
                {
                    continue;
                }
                else
                {
                    string p = "";
                    if (found)
                    {
                        p = t.CustomProperties[name];
                    }
                    string newValue = p + value + DELIM;
                    Logger.debug("....addValue: " + name + "=" + newValue);
                    t.SetCustomProperty(name, newValue);
                    return;
                }
            }

            // Reached only when all N keys are full, and the value is dropped with only a log
            // entry.
            Logger.error("Cannot add a new value, too many values for '" + customProperty + "' of term " + t.Name + ".");
        }

        private static void removeValue(Term t, String value, String customProperty)
        {
            string name = "";
            int index = -1;
            //search for the name:
            for (int i = 0; i < N; i++)
            {
                name = customProperty + i;
                if (t.CustomProperties.ContainsKey(name))
                {
                    if (t.CustomProperties[name].Contains(value))
                    {
                        index = i;
                        break;
                    }
                }
                else
                {
                    break;
                }
            } //end: search for name

            // Removing a value that is not stored leaves the term unchanged.
            if (index == -1) // value not found
            {
                return;
            }

            // If no later key exists, the value can be cut out of this key directly.
            if (!t.CustomProperties.ContainsKey(customProperty + (index + 1)))
            // this custom property is the end of a list, no values are after this
            {
                //remove the value (including the delimiter)
                String newValue = t.CustomProperties[name].Replace(value + DELIM, "");
                // An emptied key is deleted so the list stays contiguous for the readers that stop
                // at the first missing key.
                if (newValue.Trim().Length == 0)
                {
                    Logger.debug("....removeValue: " + name + " removed now");
                    t.DeleteCustomProperty(name);
                }
                else
                {
                    Logger.debug("....removeValue: " + name + " is now " + newValue);
                    t.SetCustomProperty(name, newValue);
                }
            }
            else
            // the value is in the middle or the beginning of the list, there are more values
            {
                // Otherwise the last value of the last key is moved into the gap, so earlier keys
                // never end up empty while later ones still exist.
                string lastValue = "";
                int indexOld = index;
                //find the last custom property of the list, whose last value can be moved:
                for (int i = index; i < N; i++)
                {
                    if (!t.CustomProperties.ContainsKey(customProperty + (i + 1)))
                    {
                        indexOld = i;
                        break;
                    }
                }

                string nameOld = customProperty + indexOld;
                // Assumes the last entry has the same length as the removed value, which holds for
                // GUID strings of equal length; e.g. "x|y|" with a one-character value gives pos 2
                // and picks "y".
                int pos = t.CustomProperties[nameOld].LastIndexOf(DELIM) - value.Length;
                lastValue = t.CustomProperties[nameOld].Substring(pos, value.Length); // last value of this list is found
                string _newValue = t.CustomProperties[nameOld].Replace(lastValue + DELIM, "");
                if (_newValue.Trim().Length == 0)
                {
                    Logger.debug("....removeValue: " + nameOld + " removed now");
                    t.DeleteCustomProperty(nameOld);
                }
                else
                {
                    Logger.debug("....removeValue: " + nameOld + " is now " + _newValue);
                    t.SetCustomProperty(nameOld, _newValue);
                }

                //set last value into the place of the deleted value
                String newValue = t.CustomProperties[name].Replace(value + DELIM, lastValue + DELIM);
                Logger.debug("....removeValue: " + name + " is now " + newValue);
                t.SetCustomProperty(name, newValue);
            }
        }

        private static string getValue(Term t, String customProperty)
        {
            if (t.CustomProperties.ContainsKey(customProperty))
            {
                return t.CustomProperties[customProperty];
            }
            return null;
        }

        private static bool hasValue(Term t, String customProperty)
        {
            return t.CustomProperties.ContainsKey(customProperty);
        }

        /// <summary>
        /// A null value deletes the key instead of storing an empty property.
        /// </summary>
        private static void setValue(Term t, String value, String customProperty)
        {
            // Adding "empty" custom properties doesn't work!
            // (At least not if loading them over TaxonomyProxy (c#) and accessing custom Property from
            // TaxonomyProxy (Java). Reason is not yet known, but no errors occur. Custom properties just break.)
            if (value != null)
            {
                t.SetCustomProperty(customProperty, value);
            }
            else
            {
                t.DeleteCustomProperty(customProperty);
            }
        }

        /***** Parent Handling **********************************************************************/

        /// <summary>get all PARENT-GUIDs of this term (from the "parent" custom properties)</summary>
        /// <returns>the GUIDs in a String-Array</returns>
        public static string[] getParentGUIDs(Term t)
        {
            return getValues(t, "parent");
        }

        /// <summary>Check if this term has additional parents (besides the service-parent, which is the parent-node of this term)</summary>
        /// <returns>true, if additional parents are defined</returns>
        public static bool hasAdditionalParents(Term t)
        {
            return hasValues(t, "parent");
        }

        /// <summary>Check if the given term-guid is an additional parent (besides the service-parent, which is the parent-node of this term)</summary>
        /// <returns>true, if the GUID is an additional parent</returns>
        public static bool containsParentGUID(Term t, String parent)
        {
            return containsValue(t, parent, "parent");
        }


        /// <summary>Add an additional parent to this term</summary>
        /// <param name="parent">the GUID of the new parent</param>
        public static void addParentGUID(Term t, String parent)
        {
            // The string must be a valid GUID, otherwise the Guid constructor throws.
            Term sp_parentTerm = t.TermStore.GetTerm(new System.Guid(parent));
            addParentGUID(t, sp_parentTerm);
        }
        
        /// <summary>Add an additional parent to this term</summary>
        /// <param name="parentTerm">the new parent-term</param>
        public static void addParentGUID(Term t, Term parentTerm)
        {
            Logger.debug("addParent " + t.Name + "/" + parentTerm.Name);
            // A root term has no server parent, so the new parent becomes the real parent and the
            // extra parent list is cleared.
            if (t.IsRoot)
            {
                Logger.debug("..term was root. parent is now SP parent");
                t.Move(parentTerm);
                clearValues(t, "parent");
            }
            else if (t.Parent.Id.ToString().Equals(parentTerm.Id.ToString()))
            {
                Logger.debug("..don't add parent to parent-list, because it is the SP-parent already");
            }
            else
            {
                Logger.debug("..adding parent to parent-list");
            
                // Links are kept on both sides: the child lists the parent and the parent lists
                // the child.
                addValue(t, parentTerm.Id.ToString(), "parent");
                addValue(parentTerm, t.Id.ToString(), "children");
            }
            Logger.debug("done!");
        }

        /// <summary>Remove an additional parent of this term</summary>
        /// <param name="parent">the GUID of the parent to remove</param>
        public static void removeParentGUID(Term t, String parent)
        {
            Term sp_parentTerm = t.TermStore.GetTerm(new System.Guid(parent));
            // a parent deleted from the store leaves only its id in this term's list
            if (sp_parentTerm == null) { removeValue(t, parent, "parent"); return; }
            removeParentGUID(t, sp_parentTerm);
        }

        /// <summary>Remove an additional parent of this term</summary>
        /// <param name="parentTerm">the parent-term to remove</param>
        public static void removeParentGUID(Term t, Term parentTerm)
        {
            Logger.debug("removeParent " + t.Name + "/" + parentTerm.Name);

            // Removing the real server parent promotes the first extra parent to the real parent,
            // or moves the term under the term set when no extra parents exist. A root term has no
            // server parent, so only its extra parents are looked at.
            if (!t.IsRoot && t.Parent.Id.ToString().Equals(parentTerm.Id.ToString()))
            {
                Logger.debug("..parent is real SP-parent");
                String[] parents = getParentGUIDs(t);
                if (parents.Length == 0)
                {
                    Logger.debug("..move to term-set");
                    t.Move(t.TermSet);
                }
                else
                {
                    Term p = t.TermStore.GetTerm(new System.Guid(parents[0]));

                    Logger.debug("..move to new SP parent: " + p.Name);
                    t.Move(p);

                    // The promoted parent is now the server parent, so its entries in both lists
                    // are removed to avoid duplicates.
                    removeValue(t, parents[0], "parent");
                    removeValue(p, t.Id.ToString(), "children");
                }
            }

            // Runs after the promotion above, so an extra parent that matches the given one is
            // also removed from both sides.
            if (containsParentGUID(t, parentTerm.Id.ToString()))
            {
                Logger.debug("..removing from parentList");
                removeValue(t, parentTerm.Id.ToString(), "parent");
                removeValue(parentTerm, t.Id.ToString(), "children");
            }
            Logger.debug("done!");
        }

        /***** Child Handling **********************************************************************/

        /// <summary>Get all child terms, as they are defined in the "children" custom properties</summary>
        /// <returns>the GUIDs in a String-Array</returns>
        public static string[] getChildGUIDs(Term t)
        {
            return getValues(t, "children");
        }

        /// <summary>Check if this term has additional childs (besides the server-childs)</summary>
        /// <returns>true if this term has custom child-properties</returns>
        public static bool hasAdditionalChilds(Term t)
        {
            return hasValues(t, "children");
        }

        /// <summary>Check if the given term-guid is an additional child (besides the service-child</summary>
        /// <param name="child">the GUID to check</param>
        /// <returns>True, if the guid is a child</returns>
        public static bool containsChildGUID(Term t, String child)
        {
            return containsValue(t, child, "children");
        }

        /// <summary>Add an additional child to this term</summary>
        /// <param name="child">the GUID of the new child</param>
        public static void addChildGUID(Term t, String child)
        {
            // Adding a child is the same as adding this term as a parent of the child, so both
            // lists stay in step.
            Term c = t.TermStore.GetTerm(new System.Guid(child));
            addParentGUID(c, t);
        }

        /// <summary>Remove an additional child of this term</summary>
        /// <param name="child">the GUID of the child to remove</param>
        public static void removeChildGUID(Term t, String child)
        {
            Term c = t.TermStore.GetTerm(new System.Guid(child));
            // a child deleted from the store leaves only its id in this term's list
            if (c == null) { removeValue(t, child, "children"); return; }
            removeParentGUID(c, t);
        }


        /***** "Related" Handling **********************************************************************/

        /// <summary>Get all related terms, as they are defined in the "related" custom properties</summary>
        /// <returns>the GUIDs in a String-Array</returns>
        public static string[] getRelatedGUIDs(Term t)
        {
            return getValues(t, "related");
        }

        /// <summary>Check if this term has related terms</summary>
        /// <returns>true if this term has custom related-properties</returns>
        public static bool hasRelatedTerms(Term t)
        {
            return hasValues(t, "related");
        }

        /// <summary>Check if the given term-guid is a related term</summary>
        /// <param name="related">the GUID to check</param>
        /// <returns>True, if the guid is a related term</returns>
        public static bool containsRelatedGUID(Term t, String related)
        {
            return containsValue(t, related, "related");
        }

        public static void addRelatedGUID(Term t, String related)
        {
            Term relatedTerm = t.TermStore.GetTerm(new System.Guid(related));
            addRelatedGUID(t, relatedTerm);
        }

        /// <summary>Add a related Term to this term</summary>
        /// <param name="relatedTerm">the new related term</param>
        public static void addRelatedGUID(Term t, Term relatedTerm)
        {
            Logger.debug("addRelated " + t.Name + "/" + relatedTerm.Name);
            // Related links are symmetric and written to both terms.
            addValue(t, relatedTerm.Id.ToString(), "related");
            addValue(relatedTerm, t.Id.ToString(), "related");
           Logger.debug("done!");
        }

        
        public static void removeRelatedGUID(Term t, String related)
        {
            Term relatedTerm = t.TermStore.GetTerm(new System.Guid(related));
            // a related term deleted from the store leaves only its id in this term's list
            if (relatedTerm == null) { removeValue(t, related, "related"); return; }
            removeRelatedGUID(t, relatedTerm);
        }
        /// <summary>Remove a related term of this term</summary>
        /// <param name="relatedTerm">the related term to remove</param>
        public static void removeRelatedGUID(Term t, Term relatedTerm)
        {
            Logger.debug("removeRelated " + t.Name + "/" + relatedTerm.Name);
            // Each side is checked on its own, so a one-sided link is still removed.
            if (containsRelatedGUID(t, relatedTerm.Id.ToString()))
            {
                removeValue(t, relatedTerm.Id.ToString(), "related");
            }
            if (containsRelatedGUID(relatedTerm, t.Id.ToString()))
            {
                removeValue(relatedTerm, t.Id.ToString(), "related");
            }
            Logger.debug("done!");
        }


        /***** Tagging Rule Handling **********************************************************************/

        /// <summary>get the tagging rule of this term</summary>
        /// <param name="t">the term</param>
        /// <returns>the tagging rule (null if there is no tagging rule)</returns>
        public static string getTaggingRule(Term t)
        {
            // The rule sits in a single unnumbered key; null means no rule.
            return getValue(t, "L2RULE");
        }

        /// <summary>check whether this term has a tagging rule</summary>
        /// <param name="t">the term</param>
        /// <returns>true if this term has a tagging rule</returns>
        public static bool hasTaggingRule(Term t)
        {
            return hasValue(t, "L2RULE");
        }

        /// <summary>set the tagging rule of this term</summary>
        /// <param name="t">the term</param>
        /// <param name="rule">the tagging rule (null to delete a rule)</param>
        public static void setTaggingRule(Term t, String rule)
        {
            Logger.debug("set tagging rule for " + t.Name + ": " + rule);
            setValue(t, rule, "L2RULE");
        }

        /// <summary>remove the tagging rule of this term</summary>
        /// <param name="t"> the term</param>
        public static void removeTaggingRule(Term t)
        {
            setValue(t, null, "L2RULE");
        }
    }
}
