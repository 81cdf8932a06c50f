/*
 * Registers a SPARQL-backed external content type in the Business Data Connectivity catalog by
 * building its model through the administration object model rather than from XML. createModel
 * borrows the LobSystem of the already deployed SPARQLBDCModel model and creates a new model and
 * entity named after the caller's name. It gives the entity a ReadList finder and a ReadItem
 * specific finder, each returning one typed field per variable-mapping entry plus the
 * SparqlResultContent identifier, built with the helpers in Extensions. The entity is validated
 * last. RemoveModel deletes models by name from the same catalog address.
 */
using Microsoft.SharePoint;
using System;
using System.Collections.Generic;
using System.Linq;
using SharePointBCS = Microsoft.SharePoint.BusinessData.Administration.Client;

namespace GraspServiceApplication.SPARQLBDCModel
{
    /// <summary>
    /// Static helpers only; each call opens the catalog afresh, so nothing is kept between calls.
    /// </summary>
    class SPARQLContentTypeCreator
    {
        /// <summary>
        /// Deletes every model that GetModels returns for the name; an empty result deletes
        /// nothing.
        /// </summary>
        static void RemoveModel(string modelName)
        {
            var bdc = SharePointBCS.AdministrationMetadataCatalog.GetCatalog("http://bcs-server.example:4711/");
            var models = bdc.GetModels(modelName);
            foreach (var model in models)
            {
                model.Delete();
            }
        }

        /// <summary>
        /// The name becomes both the model name and the entity name. endPointURL, queryText and
        /// variableMapping are stored as ReadList properties and as parameter defaults, and
        /// variableMapping also decides the fields of both methods.
        /// </summary>
        public static void createModel(string name, string endPointURL, string queryText, string variableMapping)
        {
            var bdc = SharePointBCS.AdministrationMetadataCatalog.GetCatalog("http://bcs-server.example:4711/");

            // The SPARQLBDCModel model must already be in the catalog: its LobSystem of the same
            // name is reused, and First throws InvalidOperationException if no referenced
            // LobSystem has that name.
            var sparqlModel = bdc.GetModel("SPARQLBDCModel");
            SharePointBCS.LobSystem system = sparqlModel.AllReferencedLobSystems.First(m => m.Name.Equals("SPARQLBDCModel"));

            SharePointBCS.Model model = SharePointBCS.Model.Create(name, true, bdc);
            // The entity goes into the fixed namespace GraspServiceApplication.SPARQLBDCModel
            // under the borrowed LobSystem, so all entities made here share both and differ only
            // by name.
            var entity = SharePointBCS.Entity.Create(name, "GraspServiceApplication.SPARQLBDCModel", true, new Version(1, 0, 0, 0), 1000, 0, system, model, bdc);
            // The class whose methods the LobSystem's connector calls.
            entity.Properties.Add("Class", typeof(SPARQLResultEntityService).FullName + ", " + system.Name);

            var entityReference = entity.GetReference();

            // The identifier is a string named SparqlResultContent; its reference ties the
            // ReadItem input and the identifier field of both return types to it.
            var SparqlResultContent = entity.CreateIdentifier("SparqlResultContent", true, typeof(string));
            var SparqlResultContentReference = SparqlResultContent.GetReference();

            var readMethod = entity.Methods.Create("ReadList", true, true, "ReadList");
            // These same three values are set again below as parameter defaults once the ReadList
            // method instance exists.
            readMethod.Properties.Add("EndpointURL", endPointURL);
            readMethod.Properties.Add("SPARQLquery", queryText);
            readMethod.Properties.Add("VariableMapping", variableMapping);

            //Type descriptors that will be used few times during the model creation.
            var tidString = new TypeDescriptorParams() { IsCached = true, Type = typeof(string), Flags = 0 };
            // tidString and the other shared params are only handed to the TypeDescriptorParams
            // constructor, never to a create call directly, and each use sets its own Name.
            var tidDateTime = new TypeDescriptorParams() { IsCached = true, Type = typeof(DateTime), Flags = 0 };
            var tidBool = new TypeDescriptorParams() { IsCached = true, Type = typeof(bool), Flags = 0 };
            var tidInteger = new TypeDescriptorParams() { IsCached = true, Type = typeof(int), Flags = 0 };
            var tidNumber = new TypeDescriptorParams() { IsCached = true, Type = typeof(double), Flags = 0 };

            // Create a filter parameter to be used as an input value.
            // The value will be provided at run time from the default instance.
            var queryTextParam = readMethod.Parameters.Create("SPARQLquery", true,
                Microsoft.BusinessData.MetadataModel.DirectionType.In);
            // Each input parameter gets a single string root descriptor; because it is a root, it
            // carries the catalog.
            queryTextParam.CreateRootTypeDescriptor(
                new TypeDescriptorParams(tidString)
                {
                    Name = "SPARQLquery",
                    MetadataCatalog = bdc
                });

            var variableMappingParam = readMethod.Parameters.Create("VariableMapping", true,
                Microsoft.BusinessData.MetadataModel.DirectionType.In);
            variableMappingParam.CreateRootTypeDescriptor(
                new TypeDescriptorParams(tidString)
                {
                    Name = "VariableMapping",
                    MetadataCatalog = bdc
                });

            var endpointURLParam = readMethod.Parameters.Create("EndpointURL", true,
                Microsoft.BusinessData.MetadataModel.DirectionType.In);
            endpointURLParam.CreateRootTypeDescriptor(
                new TypeDescriptorParams(tidString)
                {
                    Name = "EndpointURL",
                    MetadataCatalog = bdc
                });

            // Create a return parameter that will be set to the IEnumerable return value for the call.
            var returnParam = readMethod.Parameters.Create("SparqlResult", true,
                Microsoft.BusinessData.MetadataModel.DirectionType.Return);

            // Create a root type descriptor for the return parameter.
            var tdParamsRoot = new TypeDescriptorParams()
            {
                Name = "SPARQLBDCEntity",
                IsCached = true,
                Type = typeof(SPARQLBDCEntity),
                Flags = 0
            };

            // The collection root shares its name with the element descriptor that gets created
            // under it. It is the list of entities that ReadList returns, flagged as the list.
            var tdParamsRootIEnumerable = new TypeDescriptorParams(tdParamsRoot)
            {
                Type = typeof(List<SPARQLBDCEntity>),
                Flags = Microsoft.BusinessData.MetadataModel.TypeDescriptorFlags.IsCollection,
                MetadataCatalog = bdc
            };

            // The collection root is created first, then the element descriptor under it from
            // tdParamsRoot, which needs no catalog because child creation takes none.
            var tdReadListReturnRoot = returnParam.CreateRootTypeDescriptor(tdParamsRootIEnumerable);
            // Create a child type descriptor for the IEnumerable part.
            var tdReadListReturnRootElement = tdReadListReturnRoot.CreateChildTypeDescriptor(tdParamsRoot);

            // mappingString is a comma-separated list of name=type entries; only the part after
            // the first '=' is read, and it picks the field type.
            string mappingString = variableMapping;
            // There is one counter per type, so names are numbered per type: "s=Text,p=URL,o=Text"
            // gives Text1, URL1, Text2, the same names that the XML fragments' $$COUNTER$$ yields.
            int noteCounter = 1;
            int textCounter = 1;
            int urlCounter = 1;
            int integerCounter = 1;
            int numberCounter = 1;
            int booleanCounter = 1;
            int dateTimeCounter = 1;
            foreach (string mapping in mappingString.Split(','))
            {
                string[] mappingTokens = mapping.Split('=');
                // Each entry must contain '='; otherwise index 1 is out of range and
                // IndexOutOfRangeException ends the call, as with an empty string or a trailing
                // comma. Type names are matched exactly, so "o = Text" yields " Text" and, with no
                // default case, adds no field.
                switch (mappingTokens[1])
                {
                    case "URL":
                        // URL, Text and Note fields are all built from tidString and differ only
                        // by name prefix.
                        tdReadListReturnRootElement.CreateChildTypeDescriptor(
                            new TypeDescriptorParams(tidString)
                            {
                                Name = "URL" + urlCounter
                            });
                        urlCounter++;
                        break;
                    case "Text":
                        tdReadListReturnRootElement.CreateChildTypeDescriptor(
                            new TypeDescriptorParams(tidString)
                            {
                                Name = "Text" + textCounter
                            });
                        textCounter++;
                        break;
                    case "Note":
                        tdReadListReturnRootElement.CreateChildTypeDescriptor(
                             new TypeDescriptorParams(tidString)
                             {
                                 Name = "Note" + noteCounter
                             });
                        noteCounter++;
                        break;
                    case "Integer":
                        tdReadListReturnRootElement.CreateChildTypeDescriptor(
                            new TypeDescriptorParams(tidInteger)
                            {
                                Name = "Integer" + integerCounter
                            });
                        integerCounter++;
                        break;
                    case "Number":
                        tdReadListReturnRootElement.CreateChildTypeDescriptor(
                            new TypeDescriptorParams(tidNumber)
                            {
                                Name = "Number" + numberCounter
                            });
                        numberCounter++;
                        break;
                    case "Boolean":
                        tdReadListReturnRootElement.CreateChildTypeDescriptor(
                            new TypeDescriptorParams(tidBool)
                            {
                                Name = "Boolean" + booleanCounter
                            });
                        booleanCounter++;
                        break;
                    case "DateTime":
                        tdReadListReturnRootElement.CreateChildTypeDescriptor(
                            new TypeDescriptorParams(tidDateTime)
                            {
                                Name = "DateTime" + dateTimeCounter
                            });
                        dateTimeCounter++;
                        break;
                }
            }
            // The identifier of each row, after its fields, as in the model file.
            tdReadListReturnRootElement.CreateChildTypeDescriptor(
                new TypeDescriptorParams(tidString) { Name = "SparqlResultContent", IdentifierReference = SparqlResultContentReference });
            
            // The Finder instance returns the collection root. Its Id is needed for the defaults
            // below, so they can only be set after it exists.
            var readMethodInstance = readMethod.MethodInstances.Create(readMethod.Name, true, tdReadListReturnRoot,
                Microsoft.BusinessData.MetadataModel.MethodInstanceType.Finder, true);
            // Defaults are attached per method instance Id, here the ReadList Finder's.
            endpointURLParam.RootTypeDescriptor.SetDefaultValue(readMethodInstance.Id, endPointURL);
            queryTextParam.RootTypeDescriptor.SetDefaultValue(readMethodInstance.Id, queryText);
            variableMappingParam.RootTypeDescriptor.SetDefaultValue(readMethodInstance.Id, variableMapping);

            // ReadItem follows ReadList's shape, but takes the identifier value as input and
            // returns one SPARQLBDCEntity instead of a list.
            var readItemMethod = entity.Methods.Create("ReadItem", true, true, "ReadItem");
            // The input is bound to the identifier through SparqlResultContentReference, which
            // makes it the specific finder's key.
            var idParam2 = readItemMethod.Parameters.Create("@SparqlResultContent", true, Microsoft.BusinessData.MetadataModel.DirectionType.In);
            idParam2.CreateRootTypeDescriptor(
                new TypeDescriptorParams(tidString)
                {
                    Name = "SparqlResultContent",
                    IdentifierReference = SparqlResultContentReference,
                    MetadataCatalog = bdc
                });

            // Create a return parameter that will be set to the specific returned entity.
            var returnParam2 = readItemMethod.Parameters.Create("SparqlResult", true, Microsoft.BusinessData.MetadataModel.DirectionType.Return);

            // A separate params object is used here because this descriptor is a root and so must
            // carry the catalog, unlike the ReadList element.
            var tdParamsRoot2 = new TypeDescriptorParams()
            {
                Name = "SPARQLBDCEntity",
                IsCached = true,
                Type = typeof(SPARQLBDCEntity),
                Flags = 0,
                MetadataCatalog = bdc
            };

            // Create a root type descriptor for the return parameter.
            var tdReadItemReturnRootElement = returnParam2.CreateRootTypeDescriptor(tdParamsRoot2);

            // The counters restart at 1 so that the ReadItem fields get the same names as the
            // ReadList element's; without the reset, two Text entries would make the first
            // ReadItem field Text3.
            mappingString = variableMapping;
            noteCounter = 1;
            textCounter = 1;
            urlCounter = 1;
            integerCounter = 1;
            numberCounter = 1;
            booleanCounter = 1;
            dateTimeCounter = 1;
            foreach (string mapping in mappingString.Split(','))
            {
                string[] mappingTokens = mapping.Split('=');
                switch (mappingTokens[1])
                {
                    case "URL":
                        tdReadItemReturnRootElement.CreateChildTypeDescriptor(
                            new TypeDescriptorParams(tidString)
                            {
                                Name = "URL" + urlCounter
                            });
                        urlCounter++;
                        break;
                    case "Text":
                        tdReadItemReturnRootElement.CreateChildTypeDescriptor(
                            new TypeDescriptorParams(tidString)
                            {
                                Name = "Text" + textCounter
                            });
                        textCounter++;
                        break;
                    case "Note":
                        tdReadItemReturnRootElement.CreateChildTypeDescriptor(
                             new TypeDescriptorParams(tidString)
                             {
                                 Name = "Note" + noteCounter
                             });
                        noteCounter++;
                        break;
                    case "Integer":
                        tdReadItemReturnRootElement.CreateChildTypeDescriptor(
                            new TypeDescriptorParams(tidInteger)
                            {
                                Name = "Integer" + integerCounter
                            });
                        integerCounter++;
                        break;
                    case "Number":
                        tdReadItemReturnRootElement.CreateChildTypeDescriptor(
                            new TypeDescriptorParams(tidNumber)
                            {
                                Name = "Number" + numberCounter
                            });
                        numberCounter++;
                        break;
                    case "Boolean":
                        tdReadItemReturnRootElement.CreateChildTypeDescriptor(
                            new TypeDescriptorParams(tidBool)
                            {
                                Name = "Boolean" + booleanCounter
                            });
                        booleanCounter++;
                        break;
                    case "DateTime":
                        tdReadItemReturnRootElement.CreateChildTypeDescriptor(
                            new TypeDescriptorParams(tidDateTime)
                            {
                                Name = "DateTime" + dateTimeCounter
                            });
                        dateTimeCounter++;
                        break;
                }
            }
            // The identifier field comes last here too, matching the ReadList element.
            tdReadItemReturnRootElement.CreateChildTypeDescriptor(
                new TypeDescriptorParams(tidString) { Name = "SparqlResultContent", IdentifierReference = SparqlResultContentReference });

            // The SpecificFinder instance returns the single-entity root rather than a collection.
            var readItemMethodInstance = readItemMethod.MethodInstances.Create(readItemMethod.Name, true, tdReadItemReturnRootElement,
        Microsoft.BusinessData.MetadataModel.MethodInstanceType.SpecificFinder, true);

            // An entity that does not validate is not left in the catalog: its model is deleted and
            // the caller gets the errors.
            var errors = entity.Validate();
            // Validate returns an array of messages; an empty array means the entity passed.
            var isValid = errors.Length == 0;
            if (!isValid)
            {
                model.Delete();
                throw new InvalidOperationException(String.Join(" ", errors));
            }
        }
    }
}
