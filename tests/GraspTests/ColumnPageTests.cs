/*
 * Checks a list's managed-metadata column editing page. One test builds a term set with an anchor
 * term and binds a taxonomy column to it. It reads the list URL from the column page's markup,
 * then opens both term dialogs with the query strings the page's script sends and checks the term
 * set, anchor and picked term each dialog echoes back. The other test fetches every script the
 * portal page references and requires each to answer with success. The library helper reuses the
 * Columns library or creates it, so the tests can run in either order.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Taxonomy;
using Xunit;

namespace GraspTests
{
    /// <summary>A list's managed-metadata column page: its scripts and the term dialogs it opens.</summary>
    public class ColumnPageTests
    {
        private const string Layouts = "_layouts/GraspServiceApplication/";

        /// <summary>
        /// TryGetList gives null when the library is absent, so the library is created only on
        /// first use. Lists.Add returns the new list's id, which the indexer then resolves.
        /// </summary>
        private static SPList library(SPWeb web)
        {
            return web.Lists.TryGetList("Columns") ?? web.Lists[web.Lists.Add("Columns", "", SPListTemplateType.DocumentLibrary)];
        }

        [Fact]
        public void DialogsOpenedForTheColumnShowItsTermSetAnchorAndTerms()
        {
            TermStore store = TestFarm.NewStore();
            TermSet set = store.CreateGroup("Nature").CreateTermSet("Animals");
            Term animal = set.CreateTerm("Animal", 1033), pet = animal.CreateTerm("Pet", 1033);
            store.CommitAll();
            SPList list = library(new SPSite(TestFarm.PortalUrl).RootWeb);
            // SspId, TermSetId and AnchorId point the column at this store, the Animals set and
            // the Animal term, which the select dialog must report back.
            list.Fields.Add(new TaxonomyField(list.Fields, "TaxonomyFieldType", "Topic") { SspId = store.Id, TermSetId = set.Id, AnchorId = animal.Id });
            list.Update();
            string column = PageHost.Get("_layouts/FldEditEx.aspx?List=" + list.ID + "&Field=Topic");
            // Takes the text between the element whose markup ends in ListUrl and the next tag. A
            // failed match gives an empty string, not an exception.
            string listUrl = Regex.Match(column, "ListUrl\">([^<]*)<").Groups[1].Value;

            // as edit_mmd_property.js opens them, with the anchor term picked so far
            string html = PageHost.Get(Layouts + "TermStoreSelectDialog.aspx?field=Topic&currentListUrl=" + Uri.EscapeDataString(listUrl) + "&terms=Pet|" + pet.Id);
            Assert.Equal(set.Id.ToString(), PageHost.Value(html, "tss_selectedtermset"));
            Assert.Equal(animal.Id.ToString(), PageHost.Value(html, "tss_selectedterm"));
            Assert.Contains("<option value=\"" + pet.Id + "\">Pet</option>", html);

            // The parent dialog is keyed by store and term id rather than by column, and it shows
            // the names of the group and term set that hold the term.
            html = PageHost.Get(Layouts + "TermStoreParentSelectDialog.aspx?termStoreId=" + store.Id + "&termId=" + pet.Id + "&terms=Pet|" + pet.Id);
            Assert.Contains(">Nature<", html);
            Assert.Contains(">Animals<", html);
            Assert.Contains("<option value=\"" + pet.Id + "\">Pet</option>", html);
        }

        [Fact]
        public void PortalPageLoadsOnlyScriptsThatAreThere()
        {
            string page = TestFarm.PortalUrl + "_layouts/FldEditEx.aspx?List=" + library(WebHost.Farm().RootWeb).ID;

            // Collects the src of each script tag, in page order. Relative paths are resolved
            // against the page URL below.
            string[] scripts = Regex.Matches(WebHost.Get(page), "<script[^>]* src=\"([^\"]+)\"").Cast<Match>().Select(m => m.Groups[1].Value).ToArray();

            Assert.Contains(scripts, s => s.EndsWith("/basicsearch.js"));
            Assert.Contains(scripts, s => s.EndsWith("/edit_mmd_property.js"));
            foreach (string script in scripts)
            {
                // Result blocks so the loop stays synchronous. The status code goes into the
                // failure message so a missing script names itself.
                HttpResponseMessage response = WebHost.Client.GetAsync(new Uri(new Uri(page), script)).Result;
                Assert.True(response.IsSuccessStatusCode, script + ": " + (int)response.StatusCode);
            }
        }
    }
}
