/*
 * Exercises the ontology library in three settings, split by the divider comments: on a new farm
 * in this process, on the started web host through its list page, and through the shell cmdlets.
 * Each test instance draws an eight-character id that names its temp folder, the ontology IRI and
 * its files, so runs on the shared host farm do not collide. The web tests record what they add in
 * files and groups. Dispose then removes those items, drops the IRI's graph and deletes those
 * groups. Web tests call openList first, which sets listUrl and html. upload and menu then post
 * from the current html and replace it with the answer, so each step sees the page the previous
 * one returned.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using Grasp.ServiceLibrary;
using Grasp.ServiceLibrary.Client;
using Grasp.ServiceLibrary.Maintenance;
using Grasp.ServiceLibrary.TimerJobs;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Taxonomy;
using Xunit;

namespace GraspTests
{
    /// <summary>
    /// The ontology library: made by Initialize, uploads checked and described by its receiver,
    /// items loaded into the triple store (Virtuoso) and the term store by DeployOntologyHandler on
    /// the stand-in's list page (list.aspx, on the started web host), the sync (timer job, cmdlet)
    /// and the cmdlets that work on an item's address.
    /// </summary>
    public class OntologyLibraryTests : IDisposable
    {
        private const string LibraryName = "GRASP ontologies";
        private readonly string id = Guid.NewGuid().ToString("N").Substring(0, 8);
        /// <summary>
        /// Names of the items uploaded and the groups created through the web host. Tests on a new
        /// farm leave files empty, so Dispose returns early for them.
        /// </summary>
        private readonly List<string> files = new List<string>(), groups = new List<string>();

        private string iri { get { return "http://example.org/test/" + id; } }

        /// <summary>An ontology in Turtle: its header, a class, a property, an individual and SKOS concepts.</summary>
        private string ontology(string version, params string[] concepts)
        {
            // Always the same header with the given version, plus one concept per name, each in
            // the Animals scheme. The counts and term names asserted below follow from this
            // layout.
            return "@prefix owl: <http://www.w3.org/2002/07/owl#> .\n@prefix rdfs: <http://www.w3.org/2000/01/rdf-schema#> .\n"
                + "@prefix skos: <http://www.w3.org/2004/02/skos/core#> .\n@prefix ex: <" + iri + "#> .\n"
                + "<" + iri + "> a owl:Ontology ; rdfs:label \"Test " + id + "\" ; owl:versionInfo \"" + version + "\" ; rdfs:comment \"About animals.\" .\n"
                + "ex:Animal a owl:Class .\nex:eats a owl:ObjectProperty .\nex:rex a ex:Animal .\nex:scheme a skos:ConceptScheme ; skos:prefLabel \"Animals\"@en .\n"
                + string.Concat(concepts.Select(c => "ex:" + c + " a skos:Concept ; skos:inScheme ex:scheme ; skos:prefLabel \"" + c + "\"@en .\n"));
        }

        private string file(string name, string content)
        {
            // Files go into a folder named by the test's id, which Dispose deletes.
            string path = Path.Combine(Path.GetTempPath(), id, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, content);
            return path;
        }

        /// <summary>A Grasp service application on the local Virtuoso, reached from the farm's sites.</summary>
        private static GraspServiceApplication application()
        {
            SPFarm farm = SPFarm.Local;
            GraspServiceApplication application = null;
            try
            {
                // Looks up the application id through the portal's service context. An
                // InvalidOperationException there leaves application null, and a new one is made.
                application = (GraspServiceApplication)farm.GetObject(new Guid(new GraspClient(SPServiceContext.GetContext(new SPSite(TestFarm.PortalUrl))).GetGraspSAGUID()));
            }
            catch (InvalidOperationException) { }
            if (application == null) application = TestFarm.NewServiceApplication("Grasp");
            // The SPARQL settings and password are stored on every call, for a found application
            // and a new one alike.
            SPARQLSettingsStorage.storeSettings(application, TestFarm.SparqlUrl, "virtuoso", "dba");
            SPARQLSettingsStorage.storePasswordForTS(application, TestFarm.Password);
            return application;
        }

        /// <summary>The library in the portal site, after the Grasp feature (from the host's setup folder).</summary>
        private static SPList library(SPSite site)
        {
            // Set before the feature is added, pointing it at the host's setup folder.
            Environment.SetEnvironmentVariable("GRASP_SETUP_PATH", Path.Combine(Shell.Root, ".run/setup"));
            // The feature is added only when it is not yet active on the site.
            if (site.Features[new Guid("f56916c7-dbef-4a47-b605-5b66a2c6d08b")] == null) site.Features.Add(new Guid("f56916c7-dbef-4a47-b605-5b66a2c6d08b"));
            // Called even when the library exists: a repeat call answers with an exists-already
            // message instead of throwing.
            Initialize.initializeDatamodel(site, LibraryName);
            return site.RootWeb.Lists[LibraryName];
        }

        private static bool inTripleStore(string graph, string triplePattern = "?s ?p ?o")
        {
            // LIMIT 1 turns the query into a yes or no answer, since any match gives one row.
            return new GraspClient(SPServiceContext.GetContext(new SPSite(TestFarm.PortalUrl))).Sparql("SELECT * WHERE { GRAPH <" + graph + "> { " + triplePattern + " } } LIMIT 1").Count > 0;
        }

        public void Dispose()
        {
            // The temp folder always goes. The farm is left untouched when nothing was uploaded
            // through the web host.
            if (Directory.Exists(Path.Combine(Path.GetTempPath(), id))) Directory.Delete(Path.Combine(Path.GetTempPath(), id), true);
            if (files.Count == 0) return;
            SPList list = library(WebHost.Farm());
            // ToList copies the matching items before any is deleted, so the list is not changed
            // while it is enumerated.
            foreach (SPListItem item in list.Items.Where(i => files.Contains(i.Name)).ToList()) item.Delete();
            // DROP SILENT does not fail when the graph was never loaded or is already gone.
            new Grasp.ServiceLibrary.Services.NowShare.NowShareService(application()).Sparqlupdate("DROP SILENT GRAPH <" + iri + ">");
            TermStore store = new TaxonomySession(WebHost.Farm()).TermStores["Managed Metadata Service"];
            foreach (Group group in store.Groups.Where(g => groups.Contains(g.Name)).ToList())
            {
                // Term sets are deleted before their group, and one CommitAll writes all the
                // deletions.
                foreach (TermSet set in group.TermSets.ToList()) set.Delete();
                group.Delete();
            }
            store.CommitAll();
        }

        // ---- in this process, on a new farm

        [Fact]
        public void InitializeMakesTheLibraryWithTheContentTypeAndItsFields()
        {
            SPSite site = TestFarm.NewFarm();
            // Without the feature the data model cannot be built. The library helper below adds
            // the feature first, and the same call then succeeds.
            Assert.Throws<InvalidOperationException>(() => Initialize.initializeDatamodel(site, LibraryName));

            SPList list = library(new SPSite(TestFarm.PortalUrl));

            Assert.Equal(SPListTemplateType.DocumentLibrary, list.BaseTemplate);
            Assert.NotNull(list.ContentTypes["OntologyMetadata"]);
            foreach (string field in new[] { "Ontology ID", "Upload status", "Number of triples", "Deployed to termstore", "Deployed to group" })
                Assert.True(list.Fields.ContainsField(field), field);
            // A second initialize on the same site reports that the library exists instead of
            // throwing.
            Assert.Contains("exists already", Initialize.initializeDatamodel(new SPSite(TestFarm.PortalUrl), LibraryName));
        }

        [Fact]
        public void UploadedOntologyFillsItsFieldsInAnySyntax()
        {
            SPList list = library(TestFarm.NewFarm());

            // Adding the file runs the library's receiver, which fills the item's fields before
            // the asserts read them.
            SPListItem turtle = list.RootFolder.Files.Add("animals.ttl", File.ReadAllBytes(file("animals.ttl", ontology("1.2", "Dog", "Cat"))), true).Item;
            SPListItem xml = list.RootFolder.Files.Add("o.rdf", System.Text.Encoding.UTF8.GetBytes("<rdf:RDF xmlns:rdf=\"http://www.w3.org/1999/02/22-rdf-syntax-ns#\" "
                + "xmlns:owl=\"http://www.w3.org/2002/07/owl#\"><owl:Ontology rdf:about=\"http://example.org/o\"/></rdf:RDF>"), true).Item;

            Assert.Equal(iri, turtle["Ontology ID"]);
            Assert.Equal("Test " + id, turtle["Title"]);
            Assert.Equal("1.2", turtle["Ontology version"]);
            Assert.Equal("About animals.", turtle["Documentation"]);
            Assert.Equal("Turtle", turtle["Ontology syntax"]);
            Assert.Equal(1, turtle["Number of classes"]);
            Assert.Equal(1, turtle["Number of object properties"]);
            Assert.Equal(1, turtle["Number of properties"]);
            // Four matches the typed resources besides the class, the property and the header:
            // rex, the scheme, Dog and Cat.
            Assert.Equal(4, turtle["Number of individuals"]);
            // Fifteen triples: 4 in the header, 1 each for Animal, eats and rex, 2 for the scheme,
            // and 3 for each of the two concepts.
            Assert.Equal(15, turtle["Number of triples"]);
            // A new upload starts as not uploaded.
            Assert.Equal("not uploaded", turtle["Upload status"]);
            // The RDF/XML file holds only an ontology header, and its ID comes from rdf:about.
            Assert.Equal("http://example.org/o", xml["Ontology ID"]);
            Assert.Equal("RDF/XML", xml["Ontology syntax"]);
        }

        // ---- on the started web host: the list page, as a browser posts it

        private string listUrl;
        /// <summary>
        /// Set by openList, then replaced by each upload and menu call.
        /// </summary>
        private string html;

        /// <summary>The host's library (its service application on Virtuoso) on the list page.</summary>
        private SPList openList()
        {
            SPSite site = WebHost.Farm();
            // Called so the SPARQL settings are stored before the page is used.
            application();
            SPList list = library(site);
            listUrl = TestFarm.PortalUrl + "_layouts/list.aspx?List=" + list.ID;
            html = WebHost.Get(listUrl);
            return list;
        }

        private string upload(string name, string content)
        {
            files.Add(name);
            // Posts the current page's form with the file under FileToUpload. The answer becomes
            // the new html, and its final path is returned so callers can see a redirect to the
            // error page.
            HttpResponseMessage response = WebHost.PostBack(listUrl, html, "UploadButton", new Dictionary<string, string>(), "FileToUpload", file(name, content));
            html = response.Content.ReadAsStringAsync().Result;
            return response.RequestMessage.RequestUri.AbsolutePath;
        }

        private SPListItem item(string name)
        {
            return library(WebHost.Farm()).Items.Single(i => i.Name == name);
        }

        /// <summary>An item menu entry: its script's postback to DeployOntologyHandler.</summary>
        private void menu(string target, string name, string options = null)
        {
            SPListItem i = item(name);
            // First checks that the page script calls the matching GRASP.dialogs function with the
            // item id and the braced list id, quotes encoded as &#39;. The load target maps to
            // loadOntology, the unload target to unloadOntology and any other target to
            // importTerms.
            Assert.Contains("GRASP.dialogs." + (target == "LoadOntologyIntoTriplestore" ? "loadOntology" : target == "UnloadOntologyIntoTriplestore" ? "unloadOntology" : "importTerms")
                + "(" + i.ID + ",&#39;{" + i.ParentList.ID + "}&#39;)", html);
            // The argument starts with unload only for the unload target and with load for every
            // other, the term import included. Then come the item id, the braced list id and any
            // options.
            string argument = (target == "UnloadOntologyIntoTriplestore" ? "unload," : "load,") + i.ID + ",{" + i.ParentList.ID + "}" + (options == null ? "" : "," + options);
            // No button is named. The post carries only __EVENTTARGET and __EVENTARGUMENT, as the
            // menu script's postback would.
            html = WebHost.PostBack(listUrl, html, null, new Dictionary<string, string> { { "__EVENTTARGET", target }, { "__EVENTARGUMENT", argument } })
                .Content.ReadAsStringAsync().Result;
        }

        [Fact]
        public void InvalidUploadIsRefusedWithTheReason()
        {
            openList();

            // The statement has a subject and a predicate but no object, so parsing fails.
            string page = upload("broken-" + id + ".ttl", "@prefix ex: <http://example.org/> .\nex:a ex:b .");

            // The upload ends on the error handler page, which shows the parser's message.
            Assert.EndsWith("/UploadOntologyErrorHandler.aspx", page);
            Assert.Contains("Unexpected Dot", html);
            // The broken file must not remain in the library.
            Assert.DoesNotContain(library(WebHost.Farm()).Items, i => i.Name.StartsWith("broken-" + id));
        }

        [Fact]
        public void LoadAndUnloadChangeTheGraphAndTheStatus()
        {
            openList();
            string name = "onto-" + id + ".ttl";
            upload(name, ontology("1", "Dog"));
            // After the upload, the list page shows the item's Ontology ID.
            Assert.Contains(">" + iri + "<", html);

            menu("LoadOntologyIntoTriplestore", name);
            Assert.Contains("Ontology successfully uploaded!", html);
            Assert.Equal("uploaded", item(name)["Upload status"]);
            Assert.Contains(new Uri(iri), new GraspClient(SPServiceContext.GetContext(WebHost.Farm())).ListGraphs());

            menu("UnloadOntologyIntoTriplestore", name);
            Assert.Contains("Ontology successfully unloaded!", html);
            Assert.Equal("not uploaded", item(name)["Upload status"]);
            Assert.False(inTripleStore(iri));

            // an item whose Ontology ID was never set loads under its file's address
            SPListItem unset = item(name);
            // With Ontology ID cleared, loading and unloading must still succeed, using the file's
            // address as the graph.
            unset["Ontology ID"] = null;
            unset.Update();
            menu("LoadOntologyIntoTriplestore", name);
            Assert.Contains("Ontology successfully uploaded!", html);
            menu("UnloadOntologyIntoTriplestore", name);
            Assert.Contains("Ontology successfully unloaded!", html);
        }

        [Fact]
        public void ReplacingAnUploadedOntologyReplacesItsGraph()
        {
            openList();
            string name = "onto-" + id + ".ttl";
            upload(name, ontology("1", "Dog"));
            menu("LoadOntologyIntoTriplestore", name);
            Assert.True(inTripleStore(iri, "<" + iri + "#Dog> ?p ?o"));

            // Uploading again under the same name, while uploaded, swaps the graph's content and
            // keeps the status uploaded.
            upload(name, ontology("2", "Cat"));

            Assert.True(inTripleStore(iri, "<" + iri + "#Cat> ?p ?o"));
            Assert.False(inTripleStore(iri, "<" + iri + "#Dog> ?p ?o"));
            Assert.Equal("uploaded", item(name)["Upload status"]);
        }

        [Fact]
        public void LoadKeepsTheBlankNodesOfARestrictionAndAList()
        {
            openList();
            string name = "onto-" + id + ".ttl";
            // A restriction blank node whose someValuesFrom holds a second blank node with a
            // two-item RDF list.
            upload(name, ontology("1") + "ex:Dog rdfs:subClassOf [ a owl:Restriction ; owl:onProperty ex:eats ; owl:someValuesFrom [ owl:unionOf ( ex:Animal ex:Plant ) ] ] .\n");

            menu("LoadOntologyIntoTriplestore", name);

            Assert.True(inTripleStore(iri, "<" + iri + "#Dog> ?sub [ ?on <" + iri + "#eats> ; ?from [ ?union ( <" + iri + "#Animal> <" + iri + "#Plant> ) ] ]"));
            // Eighteen triples: 9 from the bare ontology (4 header, 3 for Animal, eats and rex, 2
            // for the scheme). The rest are 1 subClassOf, 3 on the restriction, 1 unionOf, and 2
            // for each list cell's first and rest.
            Assert.Equal(18, new GraspClient(SPServiceContext.GetContext(WebHost.Farm())).Sparql("SELECT * WHERE { GRAPH <" + iri + "> { ?s ?p ?o } }").Count);
        }

        [Fact]
        public void ReplacingAFileWithoutIriReplacesTheGraphAtItsAddress()
        {
            openList();
            string name = "no-iri-" + id + ".ttl";
            upload(name, "<urn:dog-" + id + "> a <urn:Animal> .");
            menu("LoadOntologyIntoTriplestore", name);
            // With no ontology IRI, the graph name comes from graphFor on the item's file, read
            // before the second upload.
            string graph = Grasp.ServiceLibrary.Services.NowShare.NowShareService.graphFor(item(name).File).AbsoluteUri;

            upload(name, "<urn:cat-" + id + "> a <urn:Animal> .");

            bool cat = inTripleStore(graph, "<urn:cat-" + id + "> ?p ?o"), dog = inTripleStore(graph, "<urn:dog-" + id + "> ?p ?o");
            // Dropped before the asserts so a failure cannot leave the graph behind, since Dispose
            // drops only the IRI's graph.
            new Grasp.ServiceLibrary.Services.NowShare.NowShareService(application()).Sparqlupdate("DROP SILENT GRAPH <" + graph + ">");
            Assert.True(cat);
            Assert.False(dog);
        }

        [Fact]
        public void LoadIntoTermStoreImportsIntoTheChosenGroupWithTheOptions()
        {
            openList();
            // The .tbx file is the sample glossary from the shell's data folder.
            string name = "onto-" + id + ".ttl", tbx = "glossary-" + id + ".tbx", group = "Onto " + id;
            upload(name, ontology("1", "Dog", "Cat"));
            upload(tbx, File.ReadAllText(Path.Combine(Shell.DataFolder, "sample.tbx")));

            // Recorded before the import so Dispose deletes the group even if an assert fails.
            groups.Add(group);
            // Options are five flags, then the store name and the group. The later call turns on
            // the third flag.
            menu("LoadTermsIntoTriplestore", name, "false,false,false,false,false,Managed Metadata Service," + group);
            Assert.Contains("Terms successfully imported!", html);
            Assert.Equal("Managed Metadata Service", item(name)["Deployed to termstore"]);
            Assert.Equal(group, item(name)["Deployed to group"]);
            // Reads through a fresh session each time, so the later check sees the reimport.
            Func<TermSet> animals = () => new TaxonomySession(WebHost.Farm()).TermStores["Managed Metadata Service"].Groups[group].TermSets["Animals"];
            Assert.Equal(new[] { "Cat", "Dog" }, animals().Terms.Select(t => t.Name).OrderBy(n => n));

            // the option deleteObsoleteTerms removes the term whose concept has left the ontology
            upload(name, ontology("2", "Dog"));
            menu("LoadTermsIntoTriplestore", name, "false,false,true,false,false,Managed Metadata Service," + group);
            Assert.Equal(new[] { "Dog" }, animals().Terms.Select(t => t.Name));

            // a new version of the glossary replaces the file
            upload(tbx, File.ReadAllText(Path.Combine(Shell.DataFolder, "sample.tbx")));
            // __createnew__ makes a new group, whose name is then read back from the item's
            // Deployed to group field.
            menu("LoadTermsIntoTriplestore", tbx, "false,false,false,false,false,Managed Metadata Service,__createnew__");
            Assert.Contains("Terms successfully imported!", html);
            string tbxGroup = (string)item(tbx)["Deployed to group"];
            groups.Add(tbxGroup);
            TermSet glossary = new TaxonomySession(WebHost.Farm()).TermStores["Managed Metadata Service"].Groups[tbxGroup].TermSets.Single();
            // The glossary's car term must sit under vehicle.
            Assert.Equal("vehicle", glossary.GetTerms("car", false).Single().Parent.Name);
        }

        [Fact]
        public void SyncTimerJobRunsWhenDueAndBringsTheGraphBack()
        {
            openList();
            string name = "onto-" + id + ".ttl";
            upload(name, ontology("1", "Dog"));
            menu("LoadOntologyIntoTriplestore", name);
            // The graph is dropped after loading, so only the sync can bring it back.
            new Grasp.ServiceLibrary.Services.NowShare.NowShareService(application()).Sparqlupdate("DROP SILENT GRAPH <" + iri + ">");

            // as Manage.aspx's "sync" schedules it
            GraspSyncAllTimerJob job = new GraspSyncAllTimerJob();
            // A one-time schedule at the current time makes the job due at once.
            job.Schedule = new SPOneTimeSchedule(DateTime.Now);
            job.Update();
            Assert.Contains(SPAdministrationWebApplication.Local.JobDefinitions, j => j.Name == "GraspSyncAllJob");

            // the timer removes the job when it has run
            for (int i = 0; i < 240 && SPAdministrationWebApplication.Local.JobDefinitions.Any(j => j.Id == job.Id); i++) Thread.Sleep(500);
            Assert.DoesNotContain(SPAdministrationWebApplication.Local.JobDefinitions, j => j.Id == job.Id);
            Assert.True(inTripleStore(iri, "<" + iri + "#Dog> ?p ?o"));
        }

        // ---- through the management-shell stand-in, on a new farm

        [Fact]
        public void ImportAndUpdateCmdletsWorkOnAnItemUrl()
        {
            SPList list = library(TestFarm.NewFarm());
            SPListItem item = list.RootFolder.Files.Add("animals.ttl", File.ReadAllBytes(file("animals.ttl", ontology("1", "Dog", "Cat"))), true).Item;
            // The item's URL is escaped and appended to the portal root, the form the cmdlets
            // take.
            string url = TestFarm.PortalUrl + Uri.EscapeUriString(item.Url);
            string output;

            // The cmdlet exits with 0 even while it reports that the item has no term store yet.
            Assert.Equal(0, Shell.Run(out output, "Push-GraspUpdateOntologyInTermStore", url));
            Assert.Contains("Error: ontology-item does not have an associated Termstore.", output);
            Assert.Equal(0, Shell.Run(out output, "Push-GraspImportOntologyIntoTermStore", "-Url", url, "-TermStore", "Managed Metadata Service", "-Group", "G"));
            Assert.EndsWith("done.", output.Trim());
            item = new SPSite(TestFarm.PortalUrl).RootWeb.GetListItem(url);
            Assert.Equal("G", item["Deployed to group"]);

            // The new version replaces Cat with Horse. The update must reuse the store and group
            // that the import recorded.
            item.File.Item.ParentList.RootFolder.Files.Add("animals.ttl", File.ReadAllBytes(file("animals.ttl", ontology("2", "Dog", "Horse"))), true);
            Assert.Equal(0, Shell.Run(out output, "Push-GraspUpdateOntologyInTermStore", "-Url", url));

            TermSet animals = new TaxonomySession(new SPSite(TestFarm.PortalUrl)).TermStores[0].Groups["G"].TermSets["Animals"];
            Assert.Equal(new[] { "Dog", "Horse" }, animals.Terms.Select(t => t.Name).OrderBy(n => n));
        }

        [Fact]
        public void SyncAllCmdletBringsItemsBackIntoTheTripleStoreAndTheTermStore()
        {
            SPList list = library(TestFarm.NewFarm());
            application();
            SPListItem item = list.RootFolder.Files.Add("animals.ttl", File.ReadAllBytes(file("animals.ttl", ontology("1", "Dog"))), true).Item;
            // The fields are set as if the item had been loaded and deployed before, which gives
            // the sync a graph and a group to restore.
            item["Upload status"] = "uploaded";
            item["Deployed to termstore"] = "Managed Metadata Service";
            item["Deployed to group"] = "Synced";
            item.Update();
            string output;

            Assert.Equal(0, Shell.Run(out output, "Push-GraspSyncAll"));

            Assert.Contains("loaded into the triple store graph <" + iri + ">", output);
            Assert.Contains("Synchronized 1 of 1 ontologies.", output);
            Assert.True(inTripleStore(iri, "<" + iri + "#Dog> ?p ?o"));
            // The graph is dropped here because Dispose skips cleanup when files is empty.
            new Grasp.ServiceLibrary.Services.NowShare.NowShareService(application()).Sparqlupdate("DROP SILENT GRAPH <" + iri + ">");
            Assert.Equal("Dog", new TaxonomySession(new SPSite(TestFarm.PortalUrl)).TermStores[0].Groups["Synced"].TermSets["Animals"].Terms.Single().Name);
        }
    }
}
