using System;
using Microsoft.SharePoint.BusinessData.Administration.Client;
using Microsoft.BusinessData.MetadataModel;


namespace GraspServiceApplication.SPARQLBDCModel
{
    /// <summary>
    /// Holds optional settings for a type descriptor. Each property has a matching "specified"
    /// flag, so callers can tell a value left unset from one set explicitly, even when it was set
    /// to null, false or zero.
    /// </summary>
    public class TypeDescriptorParams
    {
        private string _name;
        private bool _isCached;
        private Type _type;
        private string _lobName;
        private IdentifierReference _identifierReference;
        private FilterDescriptor _filterDescriptor;
        private TypeDescriptorFlags _flags;
        private AssociationReference _associationReference;
        private AdministrationMetadataCatalog _metadataCatalog;

        /// <summary>
        /// The setter sets this flag on any assignment, including null. Nothing resets it, so once
        /// a property is assigned it stays specified.
        /// </summary>
        private bool _isNameSpecified = false;
        /// <summary>
        /// Gets or Sets the Name of the TypeDescriptor.
        /// </summary>
        public string Name
        {
            get { return this._name; }
            set
            {
                this._isNameSpecified = true;
                this._name = value;
            }
        }

        private bool _isIsCachedSpecified = false;
        /// <summary>
        /// Gets or Sets the IsCache parameter of the type descriptor.
        /// </summary>
        public bool IsCached
        {
            get { return this._isCached; }
            set
            {
                this._isIsCachedSpecified = true;
                this._isCached = value;
            }
        }

        private bool _isTypeSpecified = false;
        /// <summary>
        /// Gets or Sets the Type Parameter of the Type Descriptor.
        /// </summary>
        public Type Type
        {
            get { return this._type; }
            set
            {
                this._isTypeSpecified = true;
                this._type = value;
            }
        }

        private bool _isLobNameSpecified = false;
        /// <summary>
        /// Gets or Sets the Lob Name of the Type Descriptor.
        /// </summary>
        public string LobName
        {
            get { return this._lobName; }
            set
            {
                this._isLobNameSpecified = true;
                this._lobName = value;
            }
        }

        private bool _isIdentifierReferenceSpecified = false;
        /// <summary>
        /// Gets or Sets the IdentifierReference of the Type Descriptor.
        /// </summary>
        public IdentifierReference IdentifierReference
        {
            get { return this._identifierReference; }
            set
            {
                this._isIdentifierReferenceSpecified = true;
                this._identifierReference = value;
            }
        }

        private bool _isFilterDescriptorSpecified = false;
        /// <summary>
        /// Gets or Sets the FilterDescriptor of the Type Descriptor.
        /// </summary>
        public FilterDescriptor FilterDescriptor
        {
            get { return this._filterDescriptor; }
            set
            {
                this._isFilterDescriptorSpecified = true;
                this._filterDescriptor = value;
            }
        }

        private bool _isFlagsSpecified = false;
        /// <summary>
        /// Gets or Sets the Flags of the Type Descriptor.
        /// </summary>
        public TypeDescriptorFlags Flags
        {
            get { return this._flags; }
            set
            {
                this._isFlagsSpecified = true;
                this._flags = value;
            }
        }

        private bool _isAssociationReferenceSpecified = false;
        /// <summary>
        /// Gets or Sets the Association of the Type Descriptor.
        /// </summary>
        public AssociationReference AssociationReference
        {
            get { return this._associationReference; }
            set
            {
                this._isAssociationReferenceSpecified = true;
                this._associationReference = value;
            }
        }

        private bool _isMetadataCatalogSpecified = false;
        /// <summary>
        /// Gets or Sets the Metadata catalog of the Type Descriptor.
        /// </summary>
        public AdministrationMetadataCatalog MetadataCatalog
        {
            get { return this._metadataCatalog; }
            set
            {
                this._isMetadataCatalogSpecified = true;
                this._metadataCatalog = value;
            }
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        public TypeDescriptorParams() { }

        /// <summary>
        /// Does a copy of TypeDescriptorParams based on another TypeDescriptorParams.
        /// </summary>
        /// <param name="explicitParams">Explicit TypeDescriptorParams.</param>
        public TypeDescriptorParams(TypeDescriptorParams explicitParams)
        {
            // Copies only the properties the source marked as specified. The rest keep their
            // defaults and stay unspecified here too, so ResolveNames sees the same gaps. Values
            // are assigned as they are, with no deep copy. The source must not be null.
            if (explicitParams._isNameSpecified)
                this.Name = explicitParams.Name;
            if (explicitParams._isIsCachedSpecified)
                this.IsCached = explicitParams.IsCached;
            if (explicitParams._isTypeSpecified)
                this.Type = explicitParams.Type;
            if (explicitParams._isLobNameSpecified)
                this.LobName = explicitParams.LobName;
            if (explicitParams._isIdentifierReferenceSpecified)
                this.IdentifierReference = explicitParams.IdentifierReference;
            if (explicitParams._isFilterDescriptorSpecified)
                this.FilterDescriptor = explicitParams.FilterDescriptor;
            if (explicitParams._isFlagsSpecified)
                this.Flags = explicitParams.Flags;
            if (explicitParams._isAssociationReferenceSpecified)
                this.AssociationReference = explicitParams.AssociationReference;
            if (explicitParams._isMetadataCatalogSpecified)
                this.MetadataCatalog = explicitParams.MetadataCatalog;
        }

        /// <summary>
        /// If Entity Name is not specified, then it uses the Lob Name. If Lob Name isn't specified, then it uses the Entity Name.
        /// </summary>
        public void ResolveNames()
        {
            // Fills in whichever of Name and LobName is missing from the other. If both or neither
            // are specified, nothing changes. Example: Name "Customer" with no LobName gives
            // LobName "Customer", and both then count as specified.
            if (this._isNameSpecified && !this._isLobNameSpecified)
            {
                this.LobName = this.Name;
            }
            else if (!this._isNameSpecified && this._isLobNameSpecified)
            {
                this.Name = this.LobName;
            }
        }
    }
}
