// Stand-in for SharePoint 2010's managed metadata object model (Microsoft.SharePoint.Taxonomy):
// term stores, groups, term sets, terms and labels, held in the farm (see README). CommitAll
// saves the farm.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;

namespace Microsoft.SharePoint.Taxonomy
{
    /// <summary>
    /// Keeps the taxonomy in memory as linked objects: a session lists the farm's term stores, each
    /// store holds groups, groups hold term sets, and term sets and terms hold child terms, with
    /// labels on terms. The collections that properties return are copies taken from those lists,
    /// so later changes do not show in a collection already returned. Lookups by id walk the whole
    /// store through AllTermSets and AllTerms, parents before children, and the create methods
    /// refuse an id already used anywhere in that store. Edits act on the objects at once and
    /// update their modified dates, and CommitAll just saves the farm.
    /// </summary>
    public class TaxonomySession
    {
        private TermStoreCollection termStores;

        /// <summary>
        /// The site argument is ignored, so every term store of the farm is returned. SharePoint
        /// instead gives only the term stores of the managed metadata services connected to the
        /// site's web application.
        /// </summary>
        public TaxonomySession(SPSite site)
        {
            termStores = new TermStoreCollection(SPFarm.Local.TermStores);
        }

        public TermStoreCollection TermStores { get { return termStores; } }
    }

    /// <summary>Items of a taxonomy collection, by position, name or id.</summary>
    public class TaxonomyItemCollection<T> : IEnumerable<T> where T : TaxonomyItem
    {
        private readonly List<T> items;

        internal TaxonomyItemCollection(IEnumerable<T> items)
        {
            this.items = items.ToList();
        }

        public int Count { get { return items.Count; } }
        public T this[int index] { get { return items[index]; } }

        public T this[string name]
        {
            get
            {
                T item = items.FirstOrDefault(i => string.Equals(i.Name, name, StringComparison.OrdinalIgnoreCase));
                if (item == null) throw new ArgumentOutOfRangeException("name", name);
                return item;
            }
        }

        public T this[Guid id]
        {
            get
            {
                T item = items.FirstOrDefault(i => i.Id == id);
                if (item == null) throw new ArgumentOutOfRangeException("id", id.ToString());
                return item;
            }
        }

        public IEnumerator<T> GetEnumerator() { return items.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return items.GetEnumerator(); }
    }

    public class TermStoreCollection : TaxonomyItemCollection<TermStore> { internal TermStoreCollection(IEnumerable<TermStore> i) : base(i) { } }
    public class GroupCollection : TaxonomyItemCollection<Group> { internal GroupCollection(IEnumerable<Group> i) : base(i) { } }
    public class TermSetCollection : TaxonomyItemCollection<TermSet> { internal TermSetCollection(IEnumerable<TermSet> i) : base(i) { } }
    public class TermCollection : TaxonomyItemCollection<Term> { internal TermCollection(IEnumerable<Term> i) : base(i) { } }

    public abstract class TaxonomyItem
    {
        private Guid id;
        protected string name;
        private DateTime createdDate = DateTime.Now;
        private DateTime lastModifiedDate = DateTime.Now;

        protected TaxonomyItem(string name, Guid id)
        {
            this.name = name;
            this.id = id;
        }

        public Guid Id { get { return id; } }
        public virtual string Name { get { return name; } set { name = value; Touch(); } }
        public DateTime CreatedDate { get { return createdDate; } }
        public DateTime LastModifiedDate { get { return lastModifiedDate; } }

        protected void Touch()
        {
            lastModifiedDate = DateTime.Now;
        }
    }

    public class TermStore : TaxonomyItem
    {
        private int defaultLanguage;
        private int workingLanguage;
        private List<int> languages = new List<int>();
        internal List<Group> groups = new List<Group>();

        internal TermStore(string name, int defaultLanguage) : base(name, Guid.NewGuid())
        {
            this.defaultLanguage = defaultLanguage;
            this.workingLanguage = defaultLanguage;
            languages.Add(defaultLanguage);
        }

        public int DefaultLanguage { get { return defaultLanguage; } set { defaultLanguage = value; } }
        public int WorkingLanguage { get { return workingLanguage; } set { workingLanguage = value; } }
        public ReadOnlyCollection<int> Languages { get { return languages.AsReadOnly(); } }
        public GroupCollection Groups { get { return new GroupCollection(groups); } }

        internal IEnumerable<TermSet> AllTermSets { get { return groups.SelectMany(g => g.termSets); } }

        public void AddLanguage(int lcid)
        {
            if (!languages.Contains(lcid)) languages.Add(lcid);
        }

        public Group CreateGroup(string name)
        {
            if (groups.Any(g => string.Equals(g.Name, name, StringComparison.OrdinalIgnoreCase)))
                throw new TermStoreOperationException("A group named \"" + name + "\" already exists.");
            Group group = new Group(this, name);
            groups.Add(group);
            return group;
        }

        public TermSet GetTermSet(Guid id)
        {
            return AllTermSets.FirstOrDefault(s => s.Id == id);
        }

        public Term GetTerm(Guid id)
        {
            return AllTermSets.SelectMany(s => s.AllTerms).FirstOrDefault(t => t.Id == id);
        }

        public Term GetTerm(Guid termSetId, Guid termId)
        {
            TermSet termSet = GetTermSet(termSetId);
            return termSet == null ? null : termSet.GetTerm(termId);
        }

        public void CommitAll()
        {
            SPFarm.Save();
        }
    }

    public class Group : TaxonomyItem
    {
        private TermStore termStore;
        private string description = "";
        internal List<TermSet> termSets = new List<TermSet>();

        internal Group(TermStore termStore, string name) : base(name, Guid.NewGuid())
        {
            this.termStore = termStore;
        }

        public TermStore TermStore { get { return termStore; } }
        public string Description { get { return description; } set { description = value ?? ""; } }
        public TermSetCollection TermSets { get { return new TermSetCollection(termSets); } }

        public TermSet CreateTermSet(string name)
        {
            return CreateTermSet(name, Guid.NewGuid());
        }

        public TermSet CreateTermSet(string name, Guid id)
        {
            if (termStore.GetTermSet(id) != null) throw new TermStoreOperationException("A term set with the id " + id + " already exists.");
            TermSet termSet = new TermSet(this, name, id);
            termSets.Add(termSet);
            Touch();
            return termSet;
        }

        public void Delete()
        {
            if (termSets.Count > 0) throw new TermStoreOperationException("The group \"" + Name + "\" still holds term sets.");
            termStore.groups.Remove(this);
        }
    }

    /// <summary>What term sets and terms share: child terms and custom properties.</summary>
    public abstract class TermSetItem : TaxonomyItem
    {
        internal List<Term> terms = new List<Term>();
        private Dictionary<string, string> customProperties = new Dictionary<string, string>();
        private bool isAvailableForTagging = true;
        private string owner = "SHAREPOINT\\system";

        protected TermSetItem(string name, Guid id) : base(name, id) { }

        public TermCollection Terms { get { return new TermCollection(terms); } }
        public ReadOnlyDictionary<string, string> CustomProperties { get { return new ReadOnlyDictionary<string, string>(customProperties); } }
        public bool IsAvailableForTagging { get { return isAvailableForTagging; } set { isAvailableForTagging = value; Touch(); } }
        public string Owner { get { return owner; } set { owner = value; Touch(); } }

        internal abstract TermSet OwningTermSet { get; }
        public abstract TermStore TermStore { get; }

        public void SetCustomProperty(string name, string value)
        {
            if (name == null || name.Length > 255) throw new ArgumentException("A custom property name must have 1 to 255 characters.", "name");
            if (value == null || value.Length > 255) throw new ArgumentException("A custom property value must have 0 to 255 characters.", "value");
            customProperties[name] = value;
            Touch();
        }

        public void DeleteCustomProperty(string name)
        {
            customProperties.Remove(name);
            Touch();
        }

        public Term CreateTerm(string name, int lcid)
        {
            return CreateTerm(name, lcid, Guid.NewGuid());
        }

        public Term CreateTerm(string name, int lcid, Guid id)
        {
            if (TermStore.GetTerm(id) != null) throw new TermStoreOperationException("A term with the id " + id + " already exists.");
            Term term = new Term(OwningTermSet, this as Term, id);
            term.CreateLabel(name, lcid, true);
            terms.Add(term);
            Touch();
            return term;
        }
    }

    public class TermSet : TermSetItem
    {
        private Group group;
        private string description = "";

        internal TermSet(Group group, string name, Guid id) : base(name, id)
        {
            this.group = group;
        }

        public override TermStore TermStore { get { return group.TermStore; } }
        internal override TermSet OwningTermSet { get { return this; } }
        public Group Group { get { return group; } }
        public string Description { get { return description; } set { description = value ?? ""; Touch(); } }

        /// <summary>The term set's terms at every level, parents before children.</summary>
        internal IEnumerable<Term> AllTerms
        {
            get
            {
                Stack<Term> stack = new Stack<Term>(Enumerable.Reverse(terms));
                while (stack.Count > 0)
                {
                    Term t = stack.Pop();
                    yield return t;
                    foreach (Term child in Enumerable.Reverse(t.terms)) stack.Push(child);
                }
            }
        }

        public TermCollection GetAllTerms()
        {
            return new TermCollection(AllTerms);
        }

        public Term GetTerm(Guid id)
        {
            return AllTerms.FirstOrDefault(t => t.Id == id);
        }

        public TermCollection GetTerms(string termLabel, bool trimUnavailable)
        {
            // Searches the term store's default language, whereas SharePoint's overload without a
            // language searches the working language.
            return GetTerms(termLabel, TermStore.DefaultLanguage, trimUnavailable);
        }

        /// <summary>The terms with a label of the given text (case ignored) in the given language.</summary>
        public TermCollection GetTerms(string termLabel, int lcid, bool trimUnavailable)
        {
            return new TermCollection(AllTerms.Where(t => (!trimUnavailable || t.IsAvailableForTagging)
                && t.labels.Any(l => l.Language == lcid && string.Equals(l.Value, termLabel, StringComparison.OrdinalIgnoreCase))));
        }

        public TermCollection GetTermsWithCustomProperty(string customPropertyName, bool trimUnavailable)
        {
            return new TermCollection(AllTerms.Where(t => (!trimUnavailable || t.IsAvailableForTagging)
                && t.CustomProperties.ContainsKey(customPropertyName)));
        }

        public void Delete()
        {
            group.termSets.Remove(this);
        }
    }

    public class Term : TermSetItem
    {
        private TermSet termSet;
        private Term parent;
        internal List<Label> labels = new List<Label>();
        private Dictionary<int, string> descriptions = new Dictionary<int, string>();

        internal Term(TermSet termSet, Term parent, Guid id) : base(null, id)
        {
            this.termSet = termSet;
            this.parent = parent;
        }

        public override TermStore TermStore { get { return termSet.TermStore; } }
        internal override TermSet OwningTermSet { get { return termSet; } }
        public TermSet TermSet { get { return termSet; } }
        public Term Parent { get { return parent; } }
        public bool IsRoot { get { return parent == null; } }
        public int TermsCount { get { return terms.Count; } }
        public LabelCollection Labels { get { return new LabelCollection(labels); } }

        /// <summary>The default label in the working language, or else in the default language.</summary>
        public override string Name
        {
            get { return GetDefaultLabel(TermStore.WorkingLanguage) ?? GetDefaultLabel(TermStore.DefaultLanguage); }
            set
            {
                Label label = labels.FirstOrDefault(l => l.IsDefaultForLanguage && l.Language == TermStore.WorkingLanguage);
                if (label == null) CreateLabel(value, TermStore.WorkingLanguage, true); else label.Value = value;
            }
        }

        public string GetDefaultLabel(int lcid)
        {
            Label label = labels.FirstOrDefault(l => l.IsDefaultForLanguage && l.Language == lcid);
            return label == null ? null : label.Value;
        }

        public Label CreateLabel(string labelName, int lcid, bool isDefault)
        {
            if (string.IsNullOrEmpty(labelName) || labelName.Length > 255) throw new ArgumentException("A label must have 1 to 255 characters.", "labelName");
            Label existing = labels.FirstOrDefault(l => l.Language == lcid && l.Value == labelName);
            if (existing != null)
            {
                if (isDefault) existing.SetAsDefaultForLanguage();
                return existing;
            }
            if (isDefault) foreach (Label l in labels.Where(l => l.Language == lcid)) l.isDefault = false;
            Label label = new Label(this, labelName, lcid, isDefault || !labels.Any(l => l.Language == lcid));
            labels.Add(label);
            Touch();
            return label;
        }

        public string GetDescription()
        {
            return GetDescription(TermStore.WorkingLanguage);
        }

        public string GetDescription(int lcid)
        {
            string d;
            return descriptions.TryGetValue(lcid, out d) ? d : "";
        }

        public void SetDescription(string description, int lcid)
        {
            if (string.IsNullOrEmpty(description)) descriptions.Remove(lcid); else descriptions[lcid] = description;
            Touch();
        }

        public void Move(Term newParent)
        {
            if (newParent == this || newParent.ancestors().Contains(this)) throw new InvalidOperationException("A term cannot be moved below itself.");
            detach();
            newParent.terms.Add(this);
            parent = newParent;
            moveInto(newParent.termSet);
        }

        public void Move(TermSet newTermSet)
        {
            detach();
            newTermSet.terms.Add(this);
            parent = null;
            moveInto(newTermSet);
        }

        public void Delete()
        {
            detach();
        }

        private IEnumerable<Term> ancestors()
        {
            for (Term t = parent; t != null; t = t.parent) yield return t;
        }

        private void detach()
        {
            if (parent != null) { parent.terms.Remove(this); parent.Touch(); }
            else termSet.terms.Remove(this);
            Touch();
        }

        private void moveInto(TermSet newTermSet)
        {
            termSet = newTermSet;
            foreach (Term child in terms) child.moveInto(newTermSet);
        }

        internal void LabelChanged()
        {
            Touch();
        }
    }

    public class Label
    {
        private Term term;
        private string value;
        private int language;
        internal bool isDefault;

        internal Label(Term term, string value, int language, bool isDefault)
        {
            this.term = term;
            this.value = value;
            this.language = language;
            this.isDefault = isDefault;
        }

        public Term Term { get { return term; } }
        public int Language { get { return language; } }
        public bool IsDefaultForLanguage { get { return isDefault; } }
        public string Value { get { return value; } set { this.value = value; term.LabelChanged(); } }

        public void SetAsDefaultForLanguage()
        {
            foreach (Label l in term.labels.Where(l => l.language == language)) l.isDefault = l == this;
            term.LabelChanged();
        }

        public void Delete()
        {
            if (isDefault) throw new InvalidOperationException("The default label of a language cannot be deleted.");
            term.labels.Remove(this);
            term.LabelChanged();
        }
    }

    public class LabelCollection : IEnumerable<Label>
    {
        private readonly List<Label> labels;

        internal LabelCollection(IEnumerable<Label> labels) { this.labels = labels.ToList(); }

        public int Count { get { return labels.Count; } }
        public Label this[int index] { get { return labels[index]; } }
        public IEnumerator<Label> GetEnumerator() { return labels.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return labels.GetEnumerator(); }
    }

    public class TermStoreOperationException : Exception
    {
        public TermStoreOperationException(string message) : base(message) { }
    }
}

namespace Microsoft.SharePoint.Taxonomy
{
    /// <summary>A managed-metadata field: its values are terms of one term set (below an anchor term).</summary>
    public class TaxonomyField : SPField
    {
        private Guid sspId;
        private Guid termSetId;
        private Guid anchorId;
        private bool allowMultipleValues;

        /// <summary>
        /// The typeName argument is not passed on to the base. In SharePoint it names the field's
        /// type, such as TaxonomyFieldType or TaxonomyFieldTypeMulti.
        /// </summary>
        public TaxonomyField(SPFieldCollection fields, string typeName, string displayName) : base(fields, displayName) { }

        public Guid SspId { get { return sspId; } set { sspId = value; } }
        public Guid TermSetId { get { return termSetId; } set { termSetId = value; } }
        public Guid AnchorId { get { return anchorId; } set { anchorId = value; } }
        public bool AllowMultipleValues { get { return allowMultipleValues; } set { allowMultipleValues = value; } }
    }

    /// <summary>One term as a field value: its label and term id.</summary>
    public class TaxonomyFieldValue
    {
        private string label;
        private string termGuid;

        public TaxonomyFieldValue(SPField field) { }

        public string Label { get { return label; } set { label = value; } }
        public string TermGuid { get { return termGuid; } set { termGuid = value; } }
    }

    public class TaxonomyFieldValueCollection : List<TaxonomyFieldValue>
    {
        public TaxonomyFieldValueCollection(SPField field) { }
    }
}
