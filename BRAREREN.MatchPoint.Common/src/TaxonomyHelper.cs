/*
 * Wraps SharePoint taxonomy client calls: binding a field to a term set, getting the default site
 * collection term store, and ensuring, deprecating and renaming terms. ConnectTaxonomyField,
 * EnsureTermStore and EnsureChildTerm execute their requests. DeprecateTerm and RenameTerm only
 * queue theirs on the context and leave execution to the caller. The static constructor runs
 * SPFix.Taxonomy once, before the first use of any member.
 */
namespace BRAREREN.MatchPoint.Common
{
    using System;
    using System.Linq;
    using Microsoft.SharePoint.Client;
    using Microsoft.SharePoint.Client.Taxonomy;

    public class TaxonomyHelper
    {
        static TaxonomyHelper()
        {
            SPFix.Taxonomy();
        }

        /// <summary>
        /// Checks that the term store is online and that the term set exists before casting, so a
        /// missing term set throws before the field is changed. On success the field points at the
        /// store and term set, with TargetTemplate and AnchorId emptied, and is saved and reloaded.
        /// </summary>
        public static TaxonomyField ConnectTaxonomyField(Field field, Guid termSetId)
        {
            var context = field.Context;

            var termStore = EnsureTermStore(context);
            var termSetExists = DoesTermSetExist(context, termStore, termSetId);
            if (termSetExists == false)
            {
                throw new Exception(
                    string.Format(
                        "Termset with ID {0} does not exist.",
                        termSetId
                    )
                );
}

            var taxField = context.CastTo<TaxonomyField>(field);

            taxField.SspId = termStore.Id;
            taxField.TermSetId = termSetId;
            taxField.TargetTemplate = string.Empty;
            taxField.AnchorId = Guid.Empty;
            taxField.Update();

            context.Load(taxField);
            context.ExecuteQuery();

            return taxField;
        }

        public static TermStore EnsureTermStore(ClientRuntimeContext ctx)
        {
            var session = TaxonomySession.GetTaxonomySession(ctx);
            var termStore = session.GetDefaultSiteCollectionTermStore();
            // Only Id, IsOnline and DefaultLanguage are loaded on the returned store.
            ctx.Load(termStore, ts => ts.Id, ts => ts.IsOnline, ts => ts.DefaultLanguage);
            ctx.ExecuteQueryRetry();

            if (!termStore.IsOnline)
            {
                throw new Exception("Termstore not online");
            }

            return termStore;
        }

        private static bool DoesTermSetExist(ClientRuntimeContext ctx, TermStore termStore, Guid termSetId)
        {
            TermSet set = termStore.GetTermSet(termSetId);
            ctx.Load(set);
            ctx.ExecuteQuery();
            // ServerObjectIsNull is true when no term set has that ID, which counts as not
            // existing.
            return !set.ServerObjectIsNull.Value;
        }

        /// <summary>
        /// Finds a direct child of parentTerm named exactly termName, or creates one with a new
        /// GUID in language lcid. Either way, the returned term ends up unavailable for tagging and
        /// not deprecated.
        /// </summary>
        public static Term EnsureChildTerm(ClientContext ctx, Term parentTerm, string termName, int lcid)
        {
            var termStore = TaxonomySession.GetTaxonomySession(ctx).GetDefaultSiteCollectionTermStore();
            ctx.Load(parentTerm);
            ctx.ExecuteQueryRetry();
            var terms = parentTerm.Terms;
            // The Where filter is sent with the request, so only matching children are loaded.
            ctx.Load(terms, ts => ts.Where(t => t.Name == termName));
            ctx.ExecuteQueryRetry();
            var term = terms.FirstOrDefault();
            term = term ?? parentTerm.CreateTerm(termName, lcid, Guid.NewGuid());
            // Term store changes persist only when committed in the same request.
            termStore.CommitAll();
            ctx.Load(term);
            ctx.ExecuteQueryRetry();
            term.IsAvailableForTagging = false;
            if (term.IsDeprecated)
            {
                term.Deprecate(false);
            }

            // The second commit saves the tagging and deprecation changes made after the term was
            // loaded.
            termStore.CommitAll();
            ctx.ExecuteQueryRetry();

            return term;
        }

        /// <summary>
        /// The deprecation takes effect only when the caller executes the query on ctx.
        /// </summary>
        public static void DeprecateTerm(ClientContext ctx, Guid termGuid)
        {
            var session = TaxonomySession.GetTaxonomySession(ctx);
            var termStore = session.GetDefaultSiteCollectionTermStore();
            var term = termStore.GetTerm(termGuid);
            term.Deprecate(true);
            termStore.CommitAll();
        }

        /// <summary>
        /// Like DeprecateTerm, the rename is queued but not executed here. UpdateUsedTermsOnSite is
        /// queued after the commit so that tagged values on the site follow the new name.
        /// </summary>
        public static Term RenameTerm(ClientContext ctx, Guid termGuid, string newName)
        {
            var session = TaxonomySession.GetTaxonomySession(ctx);
            var termStore = session.GetDefaultSiteCollectionTermStore();
            // The returned term is not loaded, and its new Name exists only on the client until
            // the query runs.
            var term = termStore.GetTerm(termGuid);
            term.Name = newName;
            termStore.CommitAll();
            termStore.UpdateUsedTermsOnSite(ctx.Site);
            return term;
        }
    }
}
