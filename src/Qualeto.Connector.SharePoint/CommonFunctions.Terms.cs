using System;
using System.Net;
using Microsoft.SharePoint.Client;
using Microsoft.SharePoint.Client.Taxonomy;

namespace Qualeto.Connector.SharePoint
{
    public static partial class CommonFunctions
    {
        /// <summary>
        /// Find the id of the term with the given label in a term set
        /// </summary>
        /// <param name="label">Term label</param>
        /// <param name="context">Sharepoint client context</param>
        /// <param name="url">Sharepoint URL</param>
        /// <param name="credentials">Credentials for the term store</param>
        /// <param name="termStoreId">Term store id</param>
        /// <param name="termSetId">Term set id</param>
        /// <returns>Term guid of the first match, null for no match found</returns>
        public static Guid? GetTermGuid(string label, ClientRuntimeContext context, string url, NetworkCredential credentials,
            Guid termStoreId, Guid termSetId)
        {
            // Only the top-level terms are loaded here. Nested terms are loaded by the recursive
            // overload, one round trip per term that has children.
            var termSet = TaxonomySession.GetTaxonomySession(context).TermStores.GetById(termStoreId).GetTermSet(termSetId);
            context.Load(termSet.Terms);
            context.ExecuteQuery();

            // The search is depth-first in collection order, so when labels repeat the first match
            // found wins.
            foreach (Term term in termSet.Terms)
            {
                Guid? termId = GetTermGuid(term, label, context);
                if (termId.HasValue)
                {
                    return termId;
                }
            }

            return null;
        }
    }
}
