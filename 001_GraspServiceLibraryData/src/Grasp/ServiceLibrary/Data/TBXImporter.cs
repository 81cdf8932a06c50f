/*
 * Imports or updates a taxonomy from a TBX file. It runs the file through the tbx2skos XSLT
 * stylesheet and hands the resulting temporary SKOS file to a SkosImporter built for the same term
 * store and group. Each overload converts its input with createSKOSfile, calls the SkosImporter,
 * deletes the SKOS file and copies the SkosImporter's error messages. The list item overloads also
 * record the deployment. DTDs are replaced by a stub from IgnoreDTDResolver, and isTBXformat
 * recognizes a root element named martif.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Taxonomy;
using System.Xml.Xsl;
using System.Xml.XPath;
using System.Xml;
using System.IO;
using Grasp.ServiceLibrary.Tools;
using VDS.RDF;

namespace Grasp.ServiceLibrary.Data {
    public class TBXImporter : TermImporter {
        /// <summary>
        /// Does all the term store work; this class only converts the file.
        /// </summary>
        private SkosImporter skosImporter = null;

        public TBXImporter(TermStore termStore, Group group)
            : base(termStore.Name, group.Name) {
            skosImporter = new SkosImporter(termStore, group);
        }

        public TBXImporter(string termStoreName, string groupName)
            : base(termStoreName, groupName) {
            skosImporter = new SkosImporter(termStoreName, groupName);
        }

        public TBXImporter(Guid termStoreId, Guid groupId)
            : base(termStoreId, groupId) {
            skosImporter = new SkosImporter(termStoreId, groupId);
        }

        private string createSKOSfile(SPListItem item) {
            return createSKOSfile(item.File);
        }

        /// <summary>
        /// Copies the SharePoint file to a temporary file and closes it, so the transform reads a
        /// complete file. The copy is deleted whether or not the transform succeeds. The schema
        /// name is the file's Name, and the caller must delete the returned SKOS path.
        /// </summary>
        private string createSKOSfile(SPFile file) {
            String fileName = Path.GetTempFileName();
            Stream target = File.OpenWrite(fileName);

            using (Stream sourceStream = file.OpenBinaryStream()) {
                CopyStream(sourceStream, target);
                target.Close();
                // the copy is needed only for the transform
                try { return transform(fileName, file.Name); } finally { File.Delete(fileName); }
            }
        }

        private static void CopyStream(Stream input, Stream output) {
            // Copies in 32 KB chunks until Read returns 0.
            byte[] buffer = new byte[32768];
            int read;
            while ((read = input.Read(buffer, 0, buffer.Length)) > 0) {
                output.Write(buffer, 0, read);
            }
        }

        private String createSKOSfile(String fileName) {
            // A file path is transformed in place, with its last path segment, as cut by
            // cropFileName, used as the schema name.
            return transform(fileName, cropFileName(fileName));
        }

        String transform(String inputFileName, String schemaName) {
            // create tempfile
            String outputFileName = Path.GetTempFileName();
            Logger.log("Reading TBX File  :" + inputFileName);
            Logger.log("Creating SKOS File:" + outputFileName);
            Logger.log("Using schema name :" + schemaName);

            // open stylesheet
            string stylesheet = GeneralResources.tbx2skos;
            XmlReader xsl = XmlReader.Create(new StringReader(stylesheet));

            // create transform
            XslCompiledTransform transform = new XslCompiledTransform();
            transform.Load(xsl);

            // set arguments
            XsltArgumentList stylesheetArgs = new XsltArgumentList();
            // The stylesheet receives the name as parameter schemaName in no namespace.
            stylesheetArgs.AddParam("schemaName", "", schemaName);

            // create document and read from inputfile
            XmlReader input;
            // The reader comes back as an out parameter so that the using below closes it; doc
            // already holds the whole file.
            XPathDocument doc = openXmlDocument(inputFileName, out input);

            // prepare the output; the input and the output are closed also when the transform fails
            using (input)
            using (XmlWriter output = XmlWriter.Create(outputFileName, transform.OutputSettings))
            {
                // transform it
                transform.Transform(doc, stylesheetArgs, output);
                output.Flush();
                output.Close();

                StringWriter consoleoutput = new StringWriter();
                transform.Transform(doc, null, consoleoutput);

                input.Close();
            }
            // The caller deletes this file after the SKOS import.
            return outputFileName;
        }

        private static XPathDocument openXmlDocument(string inputFileName, out XmlReader xmlReader) {
            XmlReaderSettings settings = new XmlReaderSettings();
            // A DOCTYPE would throw XmlException with ProhibitDtd set, so DTDs are allowed here.
            // The resolver supplies a stub for them, and MaxCharactersFromEntities caps entity
            // expansion at ten million characters.
            settings.ProhibitDtd = false;
            settings.ValidationType = ValidationType.None;
            settings.XmlResolver = new IgnoreDTDResolver();
            settings.MaxCharactersFromEntities = 10000000L;
            // opened here, since the resolver hands out no document but the DTD stub
            settings.CloseInput = true;
            xmlReader = XmlReader.Create(File.OpenRead(inputFileName), settings);
            // a file that is no well-formed XML is closed before the error goes on
            try { return new XPathDocument(xmlReader); } catch { xmlReader.Close(); throw; }
        }

        /// <summary>
        /// The whole file is read into the XPathDocument before the stream is disposed, so the
        /// reader handed out only needs closing.
        /// </summary>
        private static XPathDocument openXmlDocument(SPFile inputFile, out XmlReader xmlReader) {
            XmlReaderSettings settings = new XmlReaderSettings();
            settings.ProhibitDtd = false;
            settings.ValidationType = ValidationType.None;
            settings.XmlResolver = new IgnoreDTDResolver();
            settings.MaxCharactersFromEntities = 10000000L;
            using (Stream stream = inputFile.OpenBinaryStream()) {
                xmlReader = XmlReader.Create(stream, settings);
                return new XPathDocument(xmlReader);
            }
        }

        /// <summary>
        /// Returns the last segment after either '/' or '\', after dropping one trailing separator.
        /// For example, "C:\data\terms.tbx" gives "terms.tbx" and "lists/a/b.xml/" gives "b.xml". A
        /// string with no separator, including the empty string, comes back unchanged.
        /// </summary>
        private string cropFileName(string inputFileName) {
            // cut everything except the file name itself
            if (inputFileName.EndsWith("/") || inputFileName.EndsWith("\\")) inputFileName = inputFileName.Remove(inputFileName.Length - 1);

            String fileName = inputFileName;
            int position = inputFileName.LastIndexOf("/");
            if (inputFileName.LastIndexOf("\\") > position) position = inputFileName.LastIndexOf("\\");
            if (position > -1) fileName = inputFileName.Substring(position + 1);
            return fileName;
        }

        /// <summary>
        /// The SKOS file is deleted after the import, and recordDeployment follows only for a list
        /// item.
        /// </summary>
        public override void importTaxonomy(SPSite site, SPListItem item, bool ignoreConstraints) {
            String skosFile = createSKOSfile(item);
            skosImporter.importTaxonomy(site, skosFile, ignoreConstraints);
            File.Delete(skosFile);
            skosImporter.recordDeployment(item);
            ErrorMessages.AddRange(skosImporter.ErrorMessages);
        }

        public override void importTaxonomy(SPSite site, string fileName, bool ignoreConstraints) {
            String skosFile = createSKOSfile(fileName);
            skosImporter.importTaxonomy(site, skosFile, ignoreConstraints);
            File.Delete(skosFile);
            ErrorMessages.AddRange(skosImporter.ErrorMessages);
        }

        public override void importTaxonomy(SPSite site, SPFile file, bool ignoreConstraints) {
            String skosFile = createSKOSfile(file);
            skosImporter.importTaxonomy(site, skosFile, ignoreConstraints);
            File.Delete(skosFile);
            ErrorMessages.AddRange(skosImporter.ErrorMessages);
        }

        /// <summary>
        /// Works like the import overloads, with the update options passed through unchanged.
        /// </summary>
        public override void updateTaxonomy(SPSite site, SPListItem item, bool ignoreConstraints, bool moveTerms, bool deleteObsoleteTerms, bool deleteManuallyCreatedTerms, bool deleteObsoleteLabels) {
            String skosFile = createSKOSfile(item);
            skosImporter.updateTaxonomy(site, skosFile, ignoreConstraints, moveTerms, deleteObsoleteTerms, deleteManuallyCreatedTerms, deleteObsoleteLabels);
            File.Delete(skosFile);
            skosImporter.recordDeployment(item);
            ErrorMessages.AddRange(skosImporter.ErrorMessages);
        }

        public override void updateTaxonomy(SPSite site, string fileName, bool ignoreConstraints, bool moveTerms, bool deleteObsoleteTerms, bool deleteManuallyCreatedTerms, bool deleteObsoleteLabels) {
            String skosFile = createSKOSfile(fileName);
            skosImporter.updateTaxonomy(site, skosFile, ignoreConstraints, moveTerms, deleteObsoleteTerms, deleteManuallyCreatedTerms, deleteObsoleteLabels);
            File.Delete(skosFile);
            ErrorMessages.AddRange(skosImporter.ErrorMessages);
        }

        public override void updateTaxonomy(SPSite site, SPFile file, bool ignoreConstraints, bool moveTerms, bool deleteObsoleteTerms, bool deleteManuallyCreatedTerms, bool deleteObsoleteLabels) {
            String skosFile = createSKOSfile(file);
            skosImporter.updateTaxonomy(site, skosFile, ignoreConstraints, moveTerms, deleteObsoleteTerms, deleteManuallyCreatedTerms, deleteObsoleteLabels);
            File.Delete(skosFile);
            ErrorMessages.AddRange(skosImporter.ErrorMessages);
        }

        public override IEnumerable<TermNode> readTermHierarchy(Graph g, out int numOfConcepts) {
            return skosImporter.readTermHierarchy(g, out numOfConcepts);
        }

        /// <summary>
        /// Loads the whole document and checks whether the root element's local name is martif, the
        /// TBX root element; any namespace prefix is ignored. A file that is not well-formed XML
        /// throws instead of returning false.
        /// </summary>
        public static bool isTBXformat(string inputFileName) {
            XmlReader xmlReader;
            XPathDocument doc = openXmlDocument(inputFileName, out xmlReader);
            XPathNavigator navigator = doc.CreateNavigator();
            navigator.MoveToRoot();
            navigator.MoveToChild(XPathNodeType.Element);

            if (navigator.LocalName.Equals("martif")) {
                xmlReader.Close();
                return true;
            } else {
                xmlReader.Close();
                return false;
            }
        }

        /// <summary>
        /// Same check for a SharePoint file, whose stream is already disposed by the time the
        /// reader is closed here.
        /// </summary>
        public static bool isTBXformat(SPFile inputFile) {
            XmlReader xmlReader;
            XPathDocument doc = openXmlDocument(inputFile, out xmlReader);
            XPathNavigator navigator = doc.CreateNavigator();
            navigator.MoveToRoot();
            navigator.MoveToChild(XPathNodeType.Element);

            if (navigator.LocalName.Equals("martif")) {
                xmlReader.Close();
                return true;
            } else {
                xmlReader.Close();
                return false;
            }
        }

        /// <summary>
        /// Any URI whose string ends in ".dtd" (case-sensitive) gets a stub DTD that declares
        /// martif with ANY content, so the DOCTYPE parses without fetching the real DTD. Validation
        /// is off, so other elements need no declaration.
        /// </summary>
        public class IgnoreDTDResolver : XmlUrlResolver {
            public override object GetEntity(Uri absoluteUri, string role, Type ofObjectToReturn) {
                if (absoluteUri.ToString().EndsWith(".dtd")) {
                    MemoryStream stream = new MemoryStream();
                    StreamWriter dudDtd = new StreamWriter(stream);
                    dudDtd.WriteLine("<!ELEMENT martif ANY>");
                    dudDtd.Flush();
                    // Rewound so that the parser reads the stub from its start.
                    stream.Position = 0;
                    return stream;
                } else {
                    // external entities are never resolved
                    return new MemoryStream();
                }
            }
        }
    }
}
