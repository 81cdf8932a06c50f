/*
 * Extension helpers over the SharePoint Business Data Connectivity administration object model,
 * used when a model is built in code. The reference helpers rebuild identifier and entity
 * references from name, namespace and the owning catalog. That catalog is read by reflection from
 * the entity's method collection. The descriptor and identifier creators turn a
 * TypeDescriptorParams or a CLR Type into the type-name string the catalog stores, through
 * ResolveForBcs, before calling the library's Create methods.
 */
using System;
using System.Collections.Generic;

using SharePointBCS = Microsoft.SharePoint.BusinessData.Administration.Client;
using System.Reflection;
using Microsoft.SharePoint.Client;
using Microsoft.BusinessData.MetadataModel;
using Microsoft.SharePoint.BusinessData.Administration.Client;

namespace GraspServiceApplication.SPARQLBDCModel
{
    public static class Extensions
    {
        /// <summary>
        /// Returns a new dictionary with exactly the four keys Entity, EntityNamespace,
        /// LobSystemInstance and SpecificFinder; null arguments are stored as given.
        /// </summary>
        public static IDictionary<string, string> Initialize(this ListDataSource listDataSource, string entity,
            string entityNamespace, string lobSystemInstance, string specificFinder)
        {
            return new Dictionary<string, string>(4)
            {
                { "Entity", entity },
                { "EntityNamespace", entityNamespace },
                { "LobSystemInstance", lobSystemInstance },
                { "SpecificFinder", specificFinder }
            };
        }

        /// <summary>
        /// The reference is assembled from the identifier's name plus a reference to its entity, so
        /// it carries the same catalog that GetCatalog finds for that entity.
        /// </summary>
        public static IdentifierReference GetReference(this Identifier identifier)
        {
            if (identifier == null)
            {
                throw new ArgumentNullException("identifier");
            }

            Entity entity = identifier.Entity;
            EntityReference entityReference = entity.GetReference();

            return new IdentifierReference(identifier.Name, entityReference, entity.GetCatalog());
        }

        /// <summary>
        /// Builds the reference from namespace and name; if the entity's Methods is null, the
        /// catalog passed on is null.
        /// </summary>
        public static Microsoft.SharePoint.BusinessData.Administration.Client.EntityReference GetReference(this Microsoft.SharePoint.BusinessData.Administration.Client.Entity entity)
        {
            if (entity == null)
            {
                throw new ArgumentNullException("entity");
            }

            return new EntityReference(entity.Namespace, entity.Name, entity.GetCatalog());
        }

        /// <summary>
        /// The catalog is read from the non-public instance field metadataCatalog of the entity's
        /// MethodCollection, so this depends on that field name and type inside the library.
        /// Returns null when Methods is null.
        /// </summary>
        public static AdministrationMetadataCatalog GetCatalog(this Entity entity)
        {
            if (entity == null)
            {
                throw new ArgumentNullException("entity");
            }

            AdministrationMetadataCatalog metadataCatalog = null;
            MethodCollection methodCollection = entity.Methods;
            
            if (methodCollection != null)
            {
                var type = typeof(MethodCollection);
                FieldInfo fieldInfo = type.GetField("metadataCatalog", BindingFlags.NonPublic | BindingFlags.Instance);
                metadataCatalog = (AdministrationMetadataCatalog)fieldInfo.GetValue(methodCollection);
            }

            return metadataCatalog;
        }

        /// <summary>
        /// Unlike the root variant, no metadata catalog is passed, because the child is created
        /// through the parent's ChildTypeDescriptors collection.
        /// </summary>
        public static TypeDescriptor CreateChildTypeDescriptor(this TypeDescriptor typeDescriptor, 
            TypeDescriptorParams typeDescrParams)
        {
            if (typeDescriptor == null)
            {
                throw new ArgumentNullException("typeDescriptor");
            }

            // If one property is null we copy the other one into it
            typeDescrParams.ResolveNames();

            return typeDescriptor.ChildTypeDescriptors.Create(
                typeDescrParams.Name,
                typeDescrParams.IsCached,
                ResolveForBcs(typeDescrParams.Type),
                typeDescrParams.LobName,
                typeDescrParams.IdentifierReference,
                typeDescrParams.FilterDescriptor,
                typeDescrParams.Flags,
                typeDescrParams.AssociationReference);
        }

        /// <summary>
        /// The root variant forwards typeDescrParams.MetadataCatalog, and createModel sets it on
        /// every params object it uses for a root.
        /// </summary>
        public static TypeDescriptor CreateRootTypeDescriptor(this Parameter parameter,
            TypeDescriptorParams typeDescrParams)
        {
            if (parameter == null)
            {
                throw new ArgumentNullException("parameter");
            }

            // If one property is null we copy the other one into it
            typeDescrParams.ResolveNames();

            return parameter.CreateRootTypeDescriptor(
                typeDescrParams.Name,
                typeDescrParams.IsCached,
                ResolveForBcs(typeDescrParams.Type),
                typeDescrParams.LobName,
                typeDescrParams.IdentifierReference,
                typeDescrParams.FilterDescriptor,
                typeDescrParams.Flags,
                typeDescrParams.AssociationReference,
                typeDescrParams.MetadataCatalog);
        }

        /// <summary>
        /// Creates the identifier with its type in the string form that ResolveForBcs produces.
        /// </summary>
        public static Identifier CreateIdentifier(this Entity entity, string name, 
            bool isCached, Type type)
        {
            if (entity == null)
            {
                throw new ArgumentNullException("entity");
            }
            return entity.Identifiers.Create(name, isCached, ResolveForBcs(type));
        }

        /// <summary>
        /// Types from the core runtime library, whose module scope name is
        /// CommonLanguageRuntimeLibrary, keep their plain full name, e.g. typeof(string) gives
        /// System.String. Any other type gets its assembly-qualified name, e.g. SPARQLBDCEntity
        /// together with its assembly. A null type yields null.
        /// </summary>
        private static string ResolveForBcs(Type type)
        {
            string typeString = null;

            if (type != null)
            {
                typeString = (type.Module.ScopeName == "CommonLanguageRuntimeLibrary") ?
                    type.ToString() : type.AssemblyQualifiedName;
            }

            return typeString;
        }
    }
}
