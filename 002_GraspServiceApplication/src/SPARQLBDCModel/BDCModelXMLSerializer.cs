/*
 * Supplies the text pieces for writing a SharePoint Business Data Connectivity model as XML
 * instead of through the object model. getBDCMTemplate returns a whole model with one entity, a
 * ReadItem specific finder and a ReadList finder. It leaves $$…$$ placeholders for the model name,
 * date, namespace, SPARQL query, variable mapping, endpoint and field list. getTypeToXMLmapping
 * gives, for each mapping type name, the TypeDescriptor fragment that goes into the $$TYPES$$ slot
 * once per mapped variable, with its own $$COUNTER$$ and $$LABEL$$ holes. Neither method
 * substitutes anything; both return fresh strings on each call and share no state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SharePointBCS = Microsoft.SharePoint.BusinessData.Administration.Client;

namespace GraspServiceApplication.SPARQLBDCModel
{
    /// <summary>
    /// Stateless holder of two static factories. The entity shape written here, with the string
    /// identifier SparqlResultContent and fields named by type plus a counter, is the one
    /// SPARQLContentTypeCreator builds through the object model.
    /// </summary>
    class BDCModelXMLSerializer
    {

        //Types mapping from Lobster to BDC data types
        public static Dictionary<string, string> getTypeToXMLmapping()
        {
            // A new dictionary is built on each call, so a caller may change or add entries
            // without affecting later calls. Keys are compared case-sensitively and are the same
            // seven type names createModel switches on. Looking up any other name with the indexer
            // throws KeyNotFoundException.
            Dictionary<string, string> dict = new Dictionary<string, string>();

            // $$COUNTER$$ numbers fields per type, so the second Boolean variable becomes
            // Boolean2, matching the names createModel gives its child descriptors; $$LABEL$$
            // becomes the display name. The 26-space indent fits the ReadList element's
            // TypeDescriptors, and no fragment ends in a line break, so the caller chooses the
            // separators.
            dict["Boolean"] = "                          <TypeDescriptor TypeName=\"System.Boolean\" Name=\"Boolean$$COUNTER$$\" DefaultDisplayName=\"$$LABEL$$\"/>";
            // The only multi-line fragment: DateTime values are marked as UTC through a
            // NormalizeDateTime interpretation, which none of the other six types gets.
            dict["DateTime"] = "                          <TypeDescriptor TypeName=\"System.DateTime\" Name=\"DateTime$$COUNTER$$\" DefaultDisplayName=\"$$LABEL$$\">\r\n" +
                                "                            <Interpretation>\r\n" +
                                "                              <NormalizeDateTime LobDateTimeMode=\"UTC\" />\r\n" +
                                "                            </Interpretation>\r\n" +
                                "                          </TypeDescriptor>";
            // Integer maps to the 32-bit System.Int32 and Number to System.Double, so whole and
            // fractional values get different CLR types.
            dict["Integer"] = "                          <TypeDescriptor TypeName=\"System.Int32\" Name=\"Integer$$COUNTER$$\" DefaultDisplayName=\"$$LABEL$$\"/>";
            // Note, Text and URL all describe System.String; only the descriptor name prefix tells
            // them apart.
            dict["Note"] = "                          <TypeDescriptor TypeName=\"System.String\" Name=\"Note$$COUNTER$$\" DefaultDisplayName=\"$$LABEL$$\"/>";
            dict["Number"] = "                          <TypeDescriptor TypeName=\"System.Double\" Name=\"Number$$COUNTER$$\" DefaultDisplayName=\"$$LABEL$$\"/>";
            dict["Text"] = "                          <TypeDescriptor TypeName=\"System.String\" Name=\"Text$$COUNTER$$\" DefaultDisplayName=\"$$LABEL$$\"/>";
            dict["URL"] = "                          <TypeDescriptor TypeName=\"System.String\" Name=\"URL$$COUNTER$$\" DefaultDisplayName=\"$$LABEL$$\"/>";

            return dict;
        }

        /// <summary>
        /// Returns the model as one string with CRLF line ends. $$NAME$$ names the model, the
        /// entity and the method display names. $$TYPES$$ appears twice, once in ReadItem's return
        /// descriptor and once in ReadList's element descriptor, so replacing all occurrences fills
        /// both with the same fields ahead of the SparqlResultContent identifier.
        /// </summary>
        public static String getBDCMTemplate()
        {
            // Placeholders sit in attribute values, element text and an XML comment, so
            // substituted values need XML escaping, and the text put into the comment may not
            // contain a double hyphen. ReadList takes the query, variable mapping and endpoint URL
            // as In parameters whose defaults come from the placeholders. The Class property names
            // SPARQLResultEntityService in the SPARQLBDCModel assembly as the code behind both
            // methods.
            return "<?xml version=\"1.0\" standalone=\"yes\"?>\r\n" +
            "<!-- $$NAME$$: created by GRASP SPARQL-BDC ($$DATE$$) -->\r\n" +
            "<Model xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xsi:schemaLocation=\"http://schemas.microsoft.com/windows/2007/BusinessDataCatalog BDCMetadata.xsd\" Name=\"$$NAME$$\" xmlns=\"http://schemas.microsoft.com/windows/2007/BusinessDataCatalog\">\r\n" +
            "  <LobSystems>\r\n" +
            "    <LobSystem Type=\"DotNetAssembly\" Name=\"SPARQLBDCModel\">\r\n" +
            "      <LobSystemInstances>\r\n" +
            "        <LobSystemInstance Name=\"SPARQLBDCModel\" />\r\n" +
            "      </LobSystemInstances>\r\n" +
            "      <Entities>\r\n" +
            "        <Entity Namespace=\"$$NAMESPACE$$\" Version=\"1.0.0.0\" EstimatedInstanceCount=\"10000\" Name=\"$$NAME$$\" DefaultDisplayName=\"$$NAME$$: created by GRASP SPARQL-BDC\">\r\n" +
            "          <Properties>\r\n" +
            "            <Property Name=\"Class\" Type=\"System.String\">GraspServiceApplication.SPARQLBDCModel.SPARQLResultEntityService, SPARQLBDCModel</Property>\r\n" +
            "          </Properties>\r\n" +
            "          <Identifiers>\r\n" +
            "            <Identifier TypeName=\"System.String\" Name=\"SparqlResultContent\" />\r\n" +
            "          </Identifiers>\r\n" +
            "          <Methods>\r\n" +
            "            <Method IsStatic=\"false\" Name=\"ReadItem\">\r\n" +
            "              <Parameters>\r\n" +
            "                <Parameter Direction=\"In\" Name=\"id\">\r\n" +
            "                  <TypeDescriptor TypeName=\"System.String\" IdentifierName=\"SparqlResultContent\" Name=\"id\" />\r\n" +
            "                </Parameter>\r\n" +
            "                <Parameter Direction=\"Return\" Name=\"ReadItem\">\r\n" +
            "                  <TypeDescriptor TypeName=\"GraspServiceApplication.SPARQLBDCModel.SPARQLBDCEntity, SPARQLBDCModel\" Name=\"ReadItem\">\r\n" +
            "                    <TypeDescriptors>\r\n" +
                                   "$$TYPES$$" +
            "                      <TypeDescriptor TypeName=\"System.String\" ReadOnly=\"true\" IdentifierName=\"SparqlResultContent\" Name=\"SparqlResultContent\" />\r\n" +
            "                    </TypeDescriptors>\r\n" +
            "                  </TypeDescriptor>\r\n" +
            "                </Parameter>\r\n" +
            "              </Parameters>\r\n" +
            "              <MethodInstances>\r\n" +
            "                <MethodInstance Type=\"SpecificFinder\" ReturnParameterName=\"ReadItem\" Default=\"true\" Name=\"ReadItem\" DefaultDisplayName=\"Read Item $$NAME$$\">\r\n" +
            "                  <Properties>\r\n" +
            "                    <Property Name=\"LastDesignedOfficeItemType\" Type=\"System.String\">None</Property>\r\n" +
            "                  </Properties>\r\n" +
            "                </MethodInstance>\r\n" +
            "              </MethodInstances>\r\n" +
            "            </Method>\r\n" +
            "            <Method IsStatic=\"false\" Name=\"ReadList\">\r\n" +
            "              <Parameters>\r\n" +
            "                <Parameter Direction=\"In\" Name=\"SPARQLquery\">\r\n" +
            "                  <TypeDescriptor TypeName=\"System.String\" Name=\"SPARQLquery\">\r\n" +
            "                    <DefaultValues>\r\n" +
            "                      <DefaultValue MethodInstanceName=\"ReadList\" Type=\"System.String\">$$SPARQL_QUERY$$</DefaultValue>\r\n" +
            "                    </DefaultValues>\r\n" +
            "                  </TypeDescriptor>\r\n" +
            "                </Parameter>\r\n" +
            "                <Parameter Direction=\"In\" Name=\"VariableMapping\">\r\n" +
            "                  <TypeDescriptor TypeName=\"System.String\" Name=\"VariableMapping\">\r\n" +
            "                    <DefaultValues>\r\n" +
            "                      <DefaultValue MethodInstanceName=\"ReadList\" Type=\"System.String\">$$VARIABLE_MAPPINGS$$</DefaultValue>\r\n" +
            "                    </DefaultValues>\r\n" +
            "                  </TypeDescriptor>\r\n" +
            "                </Parameter>\r\n" +
            "                <Parameter Direction=\"In\" Name=\"endpointURL\">\r\n" +
            "                  <TypeDescriptor TypeName=\"System.String\" Name=\"endpointURL\">\r\n" +
            "                    <DefaultValues>\r\n" +
            "                      <DefaultValue MethodInstanceName=\"ReadList\" Type=\"System.String\">$$ENDPOINT_URL$$</DefaultValue>\r\n" +
            "                    </DefaultValues>\r\n" +
            "                  </TypeDescriptor>\r\n" +
            "                </Parameter>\r\n" +
            "                <Parameter Direction=\"Return\" Name=\"ReadList\">\r\n" +
            "                  <TypeDescriptor TypeName=\"System.Collections.Generic.List`1[[GraspServiceApplication.SPARQLBDCModel.SPARQLBDCEntity, SPARQLBDCModel]], mscorlib, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089\" IsCollection=\"true\" Name=\"ReadList\">\r\n" +
            "                    <TypeDescriptors>\r\n" +
            "                      <TypeDescriptor TypeName=\"GraspServiceApplication.SPARQLBDCModel.SPARQLBDCEntity, SPARQLBDCModel\" Name=\"ReadListElement\">\r\n" +
            "                        <TypeDescriptors>\r\n" +
                                      "$$TYPES$$" +
            "                          <TypeDescriptor TypeName=\"System.String\" ReadOnly=\"true\" IdentifierName=\"SparqlResultContent\" Name=\"SparqlResultContent\" />\r\n" +
            "                        </TypeDescriptors>\r\n" +
            "                      </TypeDescriptor>\r\n" +
            "                    </TypeDescriptors>\r\n" +
            "                  </TypeDescriptor>\r\n" +
            "                </Parameter>\r\n" +
            "              </Parameters>\r\n" +
            "              <MethodInstances>\r\n" +
            "                <MethodInstance Type=\"Finder\" ReturnParameterName=\"ReadList\" Default=\"true\" Name=\"ReadList\" DefaultDisplayName=\"Read List $$NAME$$\">\r\n" +
            "                  <Properties>\r\n" +
            "                    <Property Name=\"UseClientCachingForSearch\" Type=\"System.String\"></Property>\r\n" +
            "                    <Property Name=\"RootFinder\" Type=\"System.String\"></Property>\r\n" +
            "                  </Properties>\r\n" +
            "                </MethodInstance>\r\n" +
            "              </MethodInstances>\r\n" +
            "            </Method>\r\n" +
            "          </Methods>\r\n" +
            "        </Entity>\r\n" +
            "      </Entities>\r\n" +
            "    </LobSystem>\r\n" +
            "  </LobSystems>\r\n" +
            "</Model>";
        }
    }
}
