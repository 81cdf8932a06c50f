/*
 * Runs as a farm-level PowerShell cmdlet. UpdateDataObject loads the ClaML document, builds the
 * whole RDF tree in memory with LINQ to XML and saves it in a single step at the end, so an error
 * while reading or converting writes no output file.
 */
using System;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.PowerShell;
namespace GraspServiceApplication.cmdlet {

    /// <summary>
    /// Translates a ClaML file into SKOS (RDF/XML), written beside it with the extension .rdf: the
    /// classification (its Title) becomes a concept scheme, each Class a concept with its code as
    /// notation, the labels of its preferred Rubric as prefLabels and its SuperClass as broader.
    /// </summary>
    [Cmdlet(VerbsData.Push, "GraspClaML2SKOS",SupportsShouldProcess = false)]
    [System.Runtime.InteropServices.Guid("4B219848-E3F2-462A-9FBF-F876B61FB585")]
    internal class GraspClaML2SKOS : SPSetCmdletBase<SPFarm> {

        [Parameter(Mandatory = true, ValueFromPipeline = false, Position = 0)]
        public string FileName { get; set; }

        protected override void UpdateDataObject() {
            Console.WriteLine("Translating ClaML file into SKOS format...");
            XNamespace rdf = "http://www.w3.org/1999/02/22-rdf-syntax-ns#", skos = "http://www.w3.org/2004/02/skos/core#";
            string file = Path.GetFullPath(FileName);
            XElement claml = XDocument.Load(file).Root;
            XElement title = claml.Element("Title");
            // The scheme URI is the escaped name attribute of Title, or the file name without
            // extension when Title or its name attribute is missing. For example, the name ICD 10
            // gives urn:claml:ICD%2010.
            string scheme = "urn:claml:" + Uri.EscapeDataString((string)title?.Attribute("name") ?? Path.GetFileNameWithoutExtension(file));
            // Concept URIs append the escaped code to the scheme, so code A00.1 gives
            // urn:claml:ICD%2010/A00.1. A Class or SuperClass without a code attribute makes
            // EscapeDataString throw.
            Func<XElement, XAttribute> resource = c => new XAttribute(rdf + "resource", scheme + "/" + Uri.EscapeDataString((string)c.Attribute("code")));
            XElement skosFile = new XElement(rdf + "RDF", new XAttribute(XNamespace.Xmlns + "rdf", rdf), new XAttribute(XNamespace.Xmlns + "skos", skos),
                new XElement(skos + "ConceptScheme", new XAttribute(rdf + "about", scheme),
                    new XElement(skos + "prefLabel", title != null ? title.Value.Trim() : Path.GetFileNameWithoutExtension(file))));
            // Only direct Class children of the root are read. They, and the Rubric, Label and
            // SuperClass elements below them, are matched by unqualified name.
            foreach (XElement c in claml.Elements("Class")) {
                // Whitespace runs in each label collapse to single spaces, so "  Cholera\n   due
                // to" becomes "Cholera due to", and the label's xml:lang is copied when present. A
                // Class without a SuperClass is marked topConceptOf the scheme; the null parts are
                // skipped by XElement.
                skosFile.Add(new XElement(skos + "Concept", new XAttribute(rdf + "about", resource(c).Value),
                    new XElement(skos + "notation", (string)c.Attribute("code")),
                    c.Elements("Rubric").Where(r => (string)r.Attribute("kind") == "preferred").Elements("Label").Select(l =>
                        new XElement(skos + "prefLabel", l.Attribute(XNamespace.Xml + "lang"), Regex.Replace(l.Value, "\\s+", " ").Trim())),
                    c.Elements("SuperClass").Select(s => new XElement(skos + "broader", resource(s))),
                    c.Element("SuperClass") == null ? new XElement(skos + "topConceptOf", new XAttribute(rdf + "resource", scheme)) : null));
            }
            // Writes the result beside the input with the extension .rdf, replacing any existing
            // file of that name.
            skosFile.Save(Path.ChangeExtension(file, ".rdf"));
            Console.WriteLine("done.");
        }
    }

}
