/*
 * Drives three term store dialogs over HTTP on the started web host. Import and export each work
 * on a group named with a random six-character suffix, so repeated runs on the shared farm do not
 * collide. Each fetches its dialog first and then posts back that page's form with the button and
 * fields to submit. Import is checked in the term store afterwards, export by the downloaded
 * file's name and content. The parent dialog test goes through PageHost and reads the options of
 * tss_basket.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using Grasp.ServiceLibrary.Data;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Taxonomy;
using Xunit;

namespace GraspTests
{
    /// <summary>The term store dialogs over HTTP, on the started web host.</summary>
    public class DialogTests
    {
        private const string Layouts = "_layouts/GraspServiceApplication/";

        [Fact]
        public void ImportDialogReadsAnUploadedFileIntoTheChosenGroup()
        {
            SPSite site = WebHost.Farm();
            TermStore store = new TaxonomySession(site).TermStores[0];
            // Format N has no dashes, so the six characters are all hex digits.
            string name = "Upload " + Guid.NewGuid().ToString("N").Substring(0, 6);
            Group group = store.CreateGroup(name);
            // Committed so the group exists in the store before the dialog is requested.
            store.CommitAll();
            string url = TestFarm.PortalUrl + Layouts + "TermStoreImportDialogFromFile.aspx?termstoreId=" + store.Id + "&groupId=" + group.Id;

            string html = WebHost.Get(url);
            // PostBack reuses the fetched page's form state, presses UploadButton and attaches the
            // sample file under the FileUpload field.
            HttpResponseMessage response = WebHost.PostBack(url, html, "UploadButton", new Dictionary<string, string>(), "FileUpload", SkosImporterTests.Sample);

            Assert.Contains("Import successful", response.Content.ReadAsStringAsync().Result);
            // A fresh session reads the store again, so the check sees what the dialog wrote
            // rather than the objects created above.
            Group imported = new TaxonomySession(WebHost.Farm()).TermStores[0].Groups[name];
            Assert.Equal(new[] { "Animals", "Plants" }, imported.TermSets.Select(s => s.Name));
        }

        [Fact]
        public void ExportDialogDownloadsTheChosenGroupInTheChosenFormat()
        {
            SPSite site = WebHost.Farm();
            string name = "Export " + Guid.NewGuid().ToString("N").Substring(0, 6);
            new SkosImporter("Managed Metadata Service", name).importTaxonomy(site, SkosImporterTests.Sample, false);
            TermStore store = new TaxonomySession(site).TermStores[0];
            string url = TestFarm.PortalUrl + Layouts + "TermStoreExportDialog.aspx?termstore=" + store.Id + "&group=" + Uri.EscapeDataString(name);

            string html = WebHost.Get(url);
            // The submit button must come without a disabled attribute before it is pressed.
            Assert.DoesNotMatch("ts_dialog_export_submitbutton\"[^>]*disabled", html);
            // The format dropdown's posted name is read from the markup, then set to TURTLE.
            HttpResponseMessage response = WebHost.PostBack(url, html, "ts_dialog_export_submitbutton",
                new Dictionary<string, string> { { WebHost.Name(html, "ts_dialog_format"), "TURTLE" } });

            // Reads the file name from the parsed Content-Disposition when present. Otherwise it
            // uses the first raw response header line that contains filename.
            Assert.EndsWith(".ttl", response.Content.Headers.ContentDisposition?.FileName ?? response.Headers.ToString().Split('\n').First(l => l.Contains("filename")).Trim());
            string skos = response.Content.ReadAsStringAsync().Result;
            Assert.Contains("http://example.org/dog", skos);
            Assert.Contains("http://example.org/tree", skos);
        }

        [Fact]
        public void ParentDialogFillsTheBasketWithTheTermsParents()
        {
            TermSet set = TestFarm.NewTermSet();
            // Dog is Mammal's real child and gets Pet as an extra parent through TermTools, so the
            // basket must list both.
            Term mammal = set.CreateTerm("Mammal", 1033), pet = set.CreateTerm("Pet", 1033), dog = mammal.CreateTerm("Dog", 1033);
            TermTools.addParentGUID(dog, pet);
            set.TermStore.CommitAll();
            string url = Layouts + "TermStoreParentOrChildSelectDialog.aspx?editType=parents&termStoreId=" + set.TermStore.Id + "&termId=";

            // Basket options are compared in order, Mammal before Pet.
            Assert.Equal(new[] { "Mammal", "Pet" }, TermWebPartTests.options(PageHost.Get(url + dog.Id), "tss_basket"));
            // a term no longer in the store leaves the basket empty
            Assert.Empty(TermWebPartTests.options(PageHost.Get(url + Guid.NewGuid()), "tss_basket"));
        }
    }
}
