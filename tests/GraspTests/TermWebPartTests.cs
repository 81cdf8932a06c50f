/*
 * Tests the term tree and term details web parts through PageHost, against a fresh farm per test
 * whose constructor commits one term store with Nature, Animals, Mammal, Dog and Puppy, Dog
 * carrying an alternative label, a description and a uri property. Tests fetch pages, read hidden
 * field values and select options out of the HTML, and post forms back with chosen fields
 * overridden, then assert what the parts render or persist. The tool pane tests first enable the
 * Grasp feature through a shell command, then open a part's pane with editWebPart and submit its
 * settings. The last test checks what the feature puts in the web part gallery and that
 * deactivation removes it.
 */
extern alias app;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using app::GraspServiceApplication.TermTreeView;
using Grasp.ServiceLibrary.Data;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Taxonomy;
using Xunit;

namespace GraspTests
{
    /// <summary>The term tree and term details web parts on their pages, served in this process.</summary>
    public class TermWebPartTests
    {
        /// <summary>
        /// Page path relative to the portal; some steps append ?term= and a term id to open that
        /// term directly.
        /// </summary>
        private const string Browser = "_layouts/GraspServiceApplication/TermTreeBrowserForSite.aspx";
        /// <summary>
        /// Field initializers run before the constructor body, so the new farm exists before the
        /// constructor reads its term store; xUnit makes a new instance for each test, so each test
        /// gets its own farm.
        /// </summary>
        private readonly SPSite site = TestFarm.NewFarm();
        private readonly TermStore store;
        private readonly Group group;
        private readonly TermSet set;
        private readonly Term dog;

        public TermWebPartTests()
        {
            store = new TaxonomySession(site).TermStores[0];
            group = store.CreateGroup("Nature");
            set = group.CreateTermSet("Animals");
            Term mammal = set.CreateTerm("Mammal", 1033);
            dog = mammal.CreateTerm("Dog", 1033);
            dog.CreateTerm("Puppy", 1033);
            // The false keeps Doggy from being the default label, so it is listed among the
            // alternative labels rather than replacing Dog as the name.
            dog.CreateLabel("Doggy", 1033, false);
            dog.SetDescription("A barking mammal", 1033);
            dog.SetCustomProperty("uri", "http://example.org/dog");
            // Commits everything made above; each test commits again after its own changes before
            // it fetches a page.
            store.CommitAll();
        }

        /// <summary>
        /// Finds the first select whose id ends with listId and returns its option texts
        /// HTML-decoded, in page order. The lazy match with Singleline stops at the first closing
        /// select tag even across lines. For a select with id ctl00_tdv_parents_content holding one
        /// option Mammal, the result is just Mammal. When no select matches, the captured group is
        /// empty and the list is empty.
        /// </summary>
        internal static List<string> options(string html, string listId)
        {
            string list = System.Text.RegularExpressions.Regex.Match(html, "<select[^>]*id=\"[^\"]*" + listId + "\"[^>]*>(.*?)</select>",
                System.Text.RegularExpressions.RegexOptions.Singleline).Groups[1].Value;
            return System.Text.RegularExpressions.Regex.Matches(list, "<option[^>]*>([^<]*)</option>").Cast<System.Text.RegularExpressions.Match>()
                .Select(m => System.Web.HttpUtility.HtmlDecode(m.Groups[1].Value)).ToList();
        }

        [Fact]
        public void TermPickedInTheTreeShowsInTheConnectedDetails()
        {
            // an extra parent that is gone from the store is left out
            Term gone = set.CreateTerm("Gone", 1033);
            // Gone becomes an extra parent of Dog and is then deleted, so Dog keeps a reference to
            // a term that no longer exists; the parents list checked further down must still show
            // only Mammal.
            TermTools.addParentGUID(dog, gone);
            gone.Delete();
            store.CommitAll();
            string html = PageHost.Get(Browser);
            // With no term picked yet, the tree posts back on selection and the details show an
            // empty preferred name.
            Assert.Equal("true", PageHost.Value(html, "grasp_term_tree_dopostback"));
            Assert.Equal("", PageHost.Value(html, "tdv_term__prefered_content"));

            // the tree's script writes the picked term's id into the hidden field and posts back
            html = PageHost.PostBack(Browser, html, new Dictionary<string, string> { { PageHost.Name(html, "grasp_term_tree_view_guid"), dog.Id.ToString() } });

            // The name and the store, group and set shown come from the term id posted in the
            // tree's hidden field.
            Assert.Equal("Dog", PageHost.Value(html, "tdv_term__prefered_content"));
            Assert.Contains(">Managed Metadata Service<", html);
            Assert.Contains(">Nature<", html);
            Assert.Contains(">Animals<", html);
            Assert.Equal(new[] { "Doggy" }, options(html, "tdv_alternative_labels_content"));
            Assert.Contains("A barking mammal", html);
            // Only the real parent Mammal is listed; the deleted extra parent is skipped.
            Assert.Equal(new[] { "Mammal" }, options(html, "tdv_parents_content"));
            Assert.Equal(new[] { "Puppy" }, options(html, "tdv_children_content"));
            Assert.Contains("http://example.org/dog", html);

            // a term that is not in the store shows an error, not the page's failure
            Assert.Contains("is not in the term store", PageHost.Get(Browser + "?term=" + Guid.NewGuid()));

            // a linked term shows in the language chosen on its page
            store.AddLanguage(1031);
            // The language has to be added to the store before a label can be made in it; true
            // makes Hund the default label for 1031, which is what the details show as the
            // preferred name.
            dog.CreateLabel("Hund", 1031, true);
            store.CommitAll();
            html = PageHost.Get(Browser + "?term=" + dog.Id);
            string language = PageHost.Name(html, "tdv_language_selector");
            // Naming the selector's form field as __EVENTTARGET, with 1031 as its value, posts
            // back as if the dropdown had been changed.
            html = PageHost.PostBack(Browser + "?term=" + dog.Id, html, new Dictionary<string, string> { { "__EVENTTARGET", language }, { language, "1031" } });
            Assert.Equal("Hund", PageHost.Value(html, "tdv_term__prefered_content"));
        }

        [Fact]
        public void TreeSchemaNamesTheValuesItSends()
        {
            // FilterVariable is set so the sent values carry the variable name.
            TermTreeView tree = new TermTreeView { FilterVariable = "Animal" };
            IDictionary sent = null;
            // The assertion below needs the callback to have run before GetParametersData returns;
            // otherwise sent would still be null.
            tree.GetParametersData(values => sent = values);
            // The keys sent must equal the schema's property names in the same order, since
            // Assert.Equal compares the sequences item by item.
            Assert.Equal(sent.Keys.Cast<string>(), tree.Schema.Cast<PropertyDescriptor>().Select(d => d.Name));
        }

        /// <summary>
        /// Fetches the page, then posts it back with event target ctl00$m and the part's id as the
        /// argument; the tests rely on the response showing that part's settings pane.
        /// </summary>
        private static string editWebPart(string url, string part)
        {
            string html = PageHost.Get(url);
            return PageHost.PostBack(url, html, new Dictionary<string, string> { { "__EVENTTARGET", "ctl00$m" }, { "__EVENTARGUMENT", part } });
        }

        private void activateGraspFeature()
        {
            Environment.SetEnvironmentVariable("GRASP_SETUP_PATH", PageHost.Setup);
            string output;
            // The shell command's exit code must be 0; its output becomes the failure message.
            Assert.True(Shell.Run(out output, "Enable-SPFeature", "GraspServiceApplication_Grasp", "-Url", TestFarm.PortalUrl) == 0, output);
        }

        [Fact]
        public void TreeToolPartKeepsStoreGroupTermSetTermVariableAndPostback()
        {
            activateGraspFeature();
            const string page = "_layouts/webpartpage.aspx?parts=TermTreeView";
            string html = editWebPart(page, "TermTreeView_0");
            Assert.Contains("TermTreeView Webpart settings", html);

            // Field names are found by the end of their form names; the hidden tree selection is
            // also posted with Dog's id, so the assertion below shows that saving new settings
            // clears it.
            html = PageHost.PostBack(page, html, new Dictionary<string, string> {
                { PageHost.Name(html, "$ToolPart2termstore"), store.Id.ToString() }, { PageHost.Name(html, "$ToolPart2group"), group.Id.ToString() },
                { PageHost.Name(html, "$ToolPart2termset"), set.Id.ToString() }, { PageHost.Name(html, "$ToolPart2term"), "Dog" },
                { PageHost.Name(html, "$ToolPart2filtervariable"), "Animal" }, { "MSOTlPn_Button", "OK" },
                { PageHost.Name(html, "grasp_term_tree_view_guid"), dog.Id.ToString() } });
            // OK closes the settings pane.
            Assert.DoesNotContain("TermTreeView Webpart settings", html);
            // the term picked before is not opened in the tree of the new settings
            Assert.Equal("", PageHost.Value(html, "grasp_term_tree_view_guid"));

            // A fresh GET shows the settings were stored, not just echoed in the postback.
            html = PageHost.Get(page);
            Assert.Equal(store.Id.ToString(), PageHost.Value(html, "grasp_term_tree_termstore"));
            Assert.Equal(group.Id.ToString(), PageHost.Value(html, "grasp_term_tree_group"));
            Assert.Equal(set.Id.ToString(), PageHost.Value(html, "grasp_term_tree_termset"));
            Assert.Equal("Dog", PageHost.Value(html, "grasp_term_tree_term"));
            // The doPostback checkbox was not posted, and a browser sends nothing for an unchecked
            // box, so it is saved as false.
            Assert.Equal("false", PageHost.Value(html, "grasp_term_tree_dopostback"));
            html = editWebPart(page, "TermTreeView_0");
            Assert.Equal("Animal", PageHost.Value(html, "grasp_treeview_webpart_filter_variable_name"));

            // "on" is what a checked checkbox submits by default; Apply saves the setting, and the
            // fresh GET two lines down confirms it was stored.
            html = PageHost.PostBack(page, html, new Dictionary<string, string> {
                { PageHost.Name(html, "$ToolPart2doPostback"), "on" }, { "MSOTlPn_Button", "Apply" } });
            Assert.Equal("true", PageHost.Value(html, "grasp_term_tree_dopostback"));
            Assert.Equal("true", PageHost.Value(PageHost.Get(page), "grasp_term_tree_dopostback"));
        }

        [Fact]
        public void DetailsToolPartKeepsItsVariable()
        {
            activateGraspFeature();
            const string page = "_layouts/webpartpage.aspx?parts=TermTreeView,TermDetailsView&connect=0>1";
            string html = editWebPart(page, "TermDetailsView_1");
            // Before any edit, the details part's variable is TermNode.
            Assert.Equal("TermNode", PageHost.Value(html, "grasp_treeviewdetails_webpart_filter_variable_name"));

            // The response is not used; the pane is reopened below to read the stored value.
            PageHost.PostBack(page, html, new Dictionary<string, string> { { PageHost.Name(html, "$ToolPart2variable"), "Animal" }, { "MSOTlPn_Button", "OK" } });

            // the tree sends no Animal values: the details show no term
            html = editWebPart(page, "TermDetailsView_1");
            Assert.Equal("Animal", PageHost.Value(html, "grasp_treeviewdetails_webpart_filter_variable_name"));
        }

        [Fact]
        public void GraspFeatureFillsTheGalleryAndItsDeactivationEmptiesIt()
        {
            activateGraspFeature();
            SPList gallery = new SPSite(TestFarm.PortalUrl).RootWeb.GetCatalog(SPListTemplateType.WebPartCatalog);
            // Names are sorted before comparing, so the gallery's item order does not matter, but
            // it must hold exactly these four files.
            Assert.Equal(new[] { "DocumentList.webpart", "SPARQLQueryWebPart.webpart", "TermDetailsView.webpart", "TermTreeView.webpart" },
                gallery.Items.Select(i => i.Name).OrderBy(n => n));

            string output;
            // -Confirm:$false keeps the command from waiting for a confirmation prompt.
            Assert.True(Shell.Run(out output, "Disable-SPFeature", "GraspServiceApplication_Grasp", "-Url", TestFarm.PortalUrl, "-Confirm:$false") == 0, output);

            // New SPSite objects are opened so the gallery and features are read as they stand
            // after deactivation.
            Assert.Equal(0, new SPSite(TestFarm.PortalUrl).RootWeb.GetCatalog(SPListTemplateType.WebPartCatalog).ItemCount);
            // The features indexer gives null when the feature is not active on the site.
            Assert.Null(new SPSite(TestFarm.PortalUrl).Features[new Guid("f56916c7-dbef-4a47-b605-5b66a2c6d08b")]);
        }
    }
}
