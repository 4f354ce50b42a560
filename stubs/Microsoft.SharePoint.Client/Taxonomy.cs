// Stand-in for SharePoint's client library (CSOM Taxonomy), written for this project: the one term
// store of the in-memory SharePoint, term sets, terms, taxonomy fields and values.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.SharePoint.Client.Taxonomy
{
    public class TaxonomyItem : ClientObject
    {
        /// <summary>
        /// The object path is ignored and no term store data is bound, so the object resolves to
        /// nothing.
        /// </summary>
        public TaxonomyItem(ClientRuntimeContext context, ObjectPath objectPath) { ctx = context; }

        internal TaxonomyItem() { }
    }

    public class TaxonomySession : TaxonomyItem
    {
        internal TaxonomySession() { }

        public static TaxonomySession GetTaxonomySession(ClientRuntimeContext context) => new TaxonomySession { ctx = context, data = InMemorySharePoint.TermStore };

        public TermStore GetDefaultSiteCollectionTermStore() => ctx.Wrap<TermStore>(InMemorySharePoint.TermStore);
    }

    public class TermStore : TaxonomyItem
    {
        internal TermStoreData S => D<TermStoreData>();

        public Guid Id => S.Id;
        public string Name => S.Name;
        public bool IsOnline => S.IsOnline;
        public int DefaultLanguage => S.DefaultLanguage;

        public TermSet GetTermSet(Guid termSetId) => ctx.Lazy<TermSet>(() => S.Sets.FirstOrDefault(s => s.Id == termSetId));

        public Term GetTerm(Guid termId) => ctx.Lazy<Term>(() => S.AllTerms.FirstOrDefault(t => t.Id == termId));

        /// <summary>
        /// Empty here. In the stub, term changes reach the model at once or at ExecuteQuery, while
        /// CSOM saves term store changes only through CommitAll.
        /// </summary>
        public void CommitAll() { }

        /// <summary>Sets the labels of the taxonomy values stored in the site's items to the current term names.</summary>
        public void UpdateUsedTermsOnSite(Site currentSite) => ctx.Enqueue(() =>
        {
            var terms = S.AllTerms.ToDictionary(t => t.Id.ToString());
            var site = currentSite.S;
            var values = InMemorySharePoint.Webs.Where(w => w.SiteData == site).SelectMany(w => w.Lists).SelectMany(l => l.Items).SelectMany(i => i.Values.Values)
                .SelectMany(v => v is TaxonomyFieldValue t ? new[] { t } : v as IEnumerable<TaxonomyFieldValue> ?? new TaxonomyFieldValue[0]);
            foreach (var v in values.Where(v => v.TermGuid != null && terms.ContainsKey(v.TermGuid)))
            {
                v.Label = terms[v.TermGuid].Name;
            }
        });
    }

    public class TermSet : TaxonomyItem
    {
        internal override bool MayBeNull => true;

        public Guid Id => D<TermSetData>().Id;
        public string Name => D<TermSetData>().Name;
    }

    public class Term : TaxonomyItem
    {
        internal TermData T => D<TermData>();
        internal override string MissingMessage => "Specified argument was out of the range of valid values. The term does not exist.";

        public Guid Id => T.Id;
        /// <summary>
        /// Setting the name changes the term at once, not at ExecuteQuery.
        /// </summary>
        public string Name { get => T.Name; set => T.Name = value; }
        public bool IsDeprecated => T.IsDeprecated;
        public bool IsAvailableForTagging { get => T.IsAvailableForTagging; set => T.IsAvailableForTagging = value; }
        public TermSet TermSet => ctx.Wrap<TermSet>(T.Set);
        public TermCollection Terms => ClientObjectCollection<Term>.Create<TermCollection>(ctx, () => T.Terms.Select(t => ctx.Wrap<Term>(t)));

        public void Deprecate(bool doDeprecate) => ctx.Enqueue(() => T.IsDeprecated = doDeprecate);

        /// <summary>Creates the child term at ExecuteQuery; a sibling with the same name fails.</summary>
        public Term CreateTerm(string name, int lcid, Guid newTermId)
        {
            // The lcid is ignored, and the name is stored as the term's only label.
            ctx.Enqueue(() =>
            {
                if (T.Terms.Any(t => t.Name == name))
                {
                    throw new ServerException("There is already a term with the same default label and parent term.");
                }

                T.Terms.Add(new TermData { Id = newTermId, Name = name, Set = T.Set });
            });
            return ctx.Lazy<Term>(() => InMemorySharePoint.TermStore.AllTerms.FirstOrDefault(t => t.Id == newTermId));
        }
    }

    public class TermCollection : ClientObjectCollection<Term> { internal TermCollection() { } }

    public class TaxonomyField : Field
    {
        internal TaxonomyField() { }

        public Guid SspId { get => F.SspId; set => F.SspId = value; }
        public Guid TermSetId { get => F.TermSetId; set => F.TermSetId = value; }
        public Guid AnchorId { get => F.AnchorId; set => F.AnchorId = value; }
        public string TargetTemplate { get => F.TargetTemplate; set => F.TargetTemplate = value; }
        public bool IsTermSetValid => InMemorySharePoint.TermStore.Sets.Any(s => s.Id == F.TermSetId);

        /// <summary>Also switches the field type between TaxonomyFieldType and TaxonomyFieldTypeMulti.</summary>
        public bool AllowMultipleValues
        {
            get => F.AllowMultipleValues;
            set
            {
                F.AllowMultipleValues = value;
                F.TypeAsString = value ? "TaxonomyFieldTypeMulti" : "TaxonomyFieldType";
            }
        }
    }

    public class TaxonomyFieldValue
    {
        public string Label { get; set; }
        public string TermGuid { get; set; }
    }

    public class TaxonomyFieldValueCollection : List<TaxonomyFieldValue>
    {
        internal TaxonomyFieldValueCollection(IEnumerable<TaxonomyFieldValue> values) : base(values) { }
    }
}
