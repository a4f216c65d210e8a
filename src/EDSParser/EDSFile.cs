using System;
using System.Collections.Generic;
using CommonTools.IO;
using Tools;
using EDSParser.EDS;
using System.Text.RegularExpressions;

namespace EDSParser
{
    /// <summary>
    /// Represents an Electronic Data Sheet file of communication protocol CANopen.
    /// </summary>
    internal class EDSFile
    {
        private string fileName;
        private UInt16 fileVersion;
        private UInt16 fileRevision;
        private string description;
        private string edsVersionSpecification;
        private readonly ProductReference productReference;
        /// <summary>
        /// Kept sorted by object index so output code can walk the PDO mapping ranges in ascending
        /// order with a single enumerator.
        /// </summary>
        private SortedDictionary<uint, CANIndex> objectsDictionary;

        /// <summary>
        /// Initializes a new instance of the <see cref="EDSFile" /> class.
        /// </summary>
        public EDSFile()
        {
            // Text fields start empty rather than null. The product reference is created here and
            // never replaced, since the field is readonly.
            description = String.Empty;
            edsVersionSpecification = String.Empty;
            fileName = String.Empty;
            fileRevision = 0;
            fileVersion = 0;
            objectsDictionary = new SortedDictionary<uint, CANIndex>();
            productReference = new ProductReference();
        }

        #region Properties
        /// <summary>
        /// Gets or sets the name of the file.
        /// </summary>
        /// <value>The name of the file.</value>
        public String FileName
        {
            get { return fileName; }
            set { fileName = value; }
        }
        /// <summary>
        /// Gets or sets the file version.
        /// </summary>
        /// <value>The file version.</value>
        public UInt16 FileVersion
        {
            get { return fileVersion; }
            set { fileVersion = value; }
        }

        /// <summary>
        /// Gets or sets the file revision.
        /// </summary>
        /// <value>The file revision.</value>
        public UInt16 FileRevision
        {
            get { return fileRevision; }
            set { fileRevision = value; }
        }

        /// <summary>
        /// Gets or sets the EDS version specification.
        /// </summary>
        /// <value>The EDS version specification.</value>
        public String EdsVersionSpecification
        {
            get { return edsVersionSpecification; }
            set { edsVersionSpecification = value; }
        }

        /// <summary>
        /// Gets or sets the description.
        /// </summary>
        /// <value>The description.</value>
        public String Description
        {
            get { return description; }
            set { description = value; }
        }

        /// <summary>
        /// Gets the reference to the product and network configuration. 
        /// Can be used to to evaluate interoperability with other network devices.
        /// </summary>
        /// <value>The product reference.</value>
        public ProductReference ProductReference
        {
            // The instance itself is returned, not a copy, so callers can change its properties
            // directly.
            get { return productReference; }
        }

        /// <summary>
        /// Gets the objects dictionary.
        /// </summary>
        /// <value>The objects dictionary.</value>
        public SortedDictionary<uint, CANIndex> ObjectsDictionary
        {
            // Returns the live dictionary, which the parser fills through this property.
            get { return objectsDictionary; }
        }

        #endregion

        /// <summary>
        /// Gets an instance of CANobject.
        /// </summary>
        /// <param name="index">Object index.</param>
        /// <param name="subIndex">Object sub-index.</param>
        /// <returns></returns>
        public CANobject GetCANobject(uint index, uint subIndex)
        {
            // The SortedDictionary indexer throws KeyNotFoundException when the index is absent.
            // Sub-index lookup is left to CANIndex.
            return objectsDictionary[index].GetCANobject(subIndex);
        }

        /// <summary>
        /// Sets the name of the vendor.
        /// </summary>
        /// <param name="vendorName">Name of the vendor.</param>
        public void SetVendorName(String vendorName)
        {
            productReference.VendorName = vendorName;
        }

        /// <summary>
        /// Sets the vendor assigned number.
        /// </summary>
        /// <param name="vendorNumber">The vendor number.</param>
        public void SetVendorNumber(uint vendorNumber)
        {
            productReference.VendorNumber = vendorNumber;
        }

        /// <summary>
        /// Sets the name of the product.
        /// </summary>
        /// <param name="productName">Name of the product.</param>
        public void SetProductName(String productName)
        {
            productReference.ProductName = productName;
        }

        /// <summary>
        /// Sets the product number.
        /// </summary>
        /// <param name="productNumber">The product number.</param>
        public void SetProductNumber(uint productNumber)
        {
            productReference.ProductNumber = productNumber;
        }

        /// <summary>
        /// Sets the revision number.
        /// </summary>
        /// <param name="revisionNumber">The revision number.</param>
        public void SetRevisionNumber(uint revisionNumber)
        {
            productReference.RevisionNumber = revisionNumber;
        }

        /// <summary>
        /// Sets the supported baudrates in Kbit/s.
        /// </summary>
        /// <param name="baudrate">The baudrate.</param>
        public void AddSupportedBaudrates(uint baudrate)
        {
            // Called once for each advertised rate. Nothing removes duplicates.
            productReference.SupportedBaudrates.Add(baudrate);
        }

        /// <summary>
        /// Sets the simple boot up master for LSS.
        /// </summary>
        /// <param name="simpleBootUpMaster">if set to <c>true</c> if slave in LSS and supports automatic configuration of CAN bit timing and node ID .</param>
        public void SetSimpleBootUpMaster(bool simpleBootUpMaster)
        {
            productReference.SimpleBootUpMaster = simpleBootUpMaster;
        }

        /// <summary>
        /// Sets the simple boot up slave for LSS.
        /// </summary>
        /// <param name="simpleBootUpSlave">if set to <c> true</c> if master in LSS and provides automatic configuration of CAN bit timing and node ID .</param>
        public void SetSimpleBootUpSlave(bool simpleBootUpSlave)
        {
            productReference.SimpleBootUpSlave = simpleBootUpSlave;
        }

        /// <summary>
        /// Sets the Granularity in bit.
        /// </summary>
        /// <param name="granularity">The granularity.</param>
        public void SetGranularity(uint granularity)
        {
            productReference.Granularity = granularity;
        }

        /// <summary>
        /// Sets if Dynamic Channeling is supported or not.
        /// </summary>
        /// <param name="supportsDynamicChannels">if set to <c>true</c> [supports dynamic channels].</param>
        public void SetDynamicChannelsSupported(Boolean supportsDynamicChannels)
        {
            productReference.DynamicChannelsSupported = supportsDynamicChannels;
        }

        /// <summary>
        /// Sets if Group messaging is supported or not.
        /// </summary>
        /// <param name="groupMessaging">if set to <c>true</c> [group messaging].</param>
        public void SetGroupMessaging(Boolean groupMessaging)
        {
            productReference.GroupMessaging = groupMessaging;
        }

        /// <summary>
        /// Sets the nr of RXPDO.
        /// </summary>
        /// <param name="number">The number.</param>
        public void SetNrOfRXPDO(UInt16 number)
        {
            productReference.NrOfRXPDO = number;
        }

        /// <summary>
        /// Sets the nr of TXPDO.
        /// </summary>
        /// <param name="number">The number.</param>
        public void SetNrOfTXPDO(UInt16 number)
        {
            productReference.NrOfTXPDO = number;
        }

        /// <summary>
        /// Sets a value indicating whether LSS is supported.
        /// </summary>
        /// <param name="lssSupported">if set to <c>true</c> [LSS supported].</param>
        public void SetLssSupported(bool lssSupported)
        {
            productReference.LssSupported = lssSupported;
        }
    }

    /// <summary>
    /// Describe default settings of device for communication and interoperability.
    /// </summary>
    internal class ProductReference
    {
        /// <summary>
        /// Fields not set from the DeviceInfo section keep their defaults: null names, zero numbers
        /// and false flags.
        /// </summary>
        private String vendorName;
        private uint vendorNumber;
        private String productName;
        private uint productNumber;
        private uint revisionNumber;
        private List<uint> supportedBaudrates;
        private bool simpleBootUpMaster;
        private bool simpleBootUpSlave;
        private uint granularity;
        private bool dynamicChannelsSupported;
        private bool groupMessaging;
        private UInt16 nrOfRXPDO;
        private UInt16 nrOfTXPDO;
        private bool lssSupported;

        /// <summary>
        /// Initializes a new instance of the <see cref="ProductReference" /> class.
        /// </summary>
        public ProductReference()
        {
            // Only the baud rate list is allocated here, so AddSupportedBaudrates can append
            // without a null check.
            supportedBaudrates = new List<uint>();
        }

        #region Properties

        /// <summary>
        /// Gets or sets the name of the vendor.
        /// </summary>
        /// <value>The name of the vendor.</value>
        public String VendorName
        {
            get { return vendorName; }
            set { vendorName = value; }
        }

        /// <summary>
        /// Gets or sets the vendor number.
        /// </summary>
        /// <value>The vendor number.</value>
        public uint VendorNumber
        {
            get { return vendorNumber; }
            set { vendorNumber = value; }
        }

        /// <summary>
        /// Gets or sets the name of the product.
        /// </summary>
        /// <value>The name of the product.</value>
        public String ProductName
        {
            get { return productName; }
            set { productName = value; }
        }

        /// <summary>
        /// Gets or sets the product number.
        /// </summary>
        /// <value>The product number.</value>
        public uint ProductNumber
        {
            get { return productNumber; }
            set { productNumber = value; }
        }

        /// <summary>
        /// Gets or sets the revision number.
        /// </summary>
        /// <value>The revision number.</value>
        public uint RevisionNumber
        {
            get { return revisionNumber; }
            set { revisionNumber = value; }
        }

        /// <summary>
        /// Gets or sets the supported baudrates.
        /// </summary>
        /// <value>The supported baudrates.</value>
        public List<uint> SupportedBaudrates
        {
            get { return supportedBaudrates; }
            // Assigning null here makes later AddSupportedBaudrates calls throw
            // NullReferenceException.
            set { supportedBaudrates = value; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether [simple boot up master].
        /// </summary>
        /// <value><c>true</c> if [simple boot up master]; otherwise, <c>false</c>.</value>
        public bool SimpleBootUpMaster
        {
            get { return simpleBootUpMaster; }
            set { simpleBootUpMaster = value; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether [simple boot up slave].
        /// </summary>
        /// <value><c>true</c> if [simple boot up slave]; otherwise, <c>false</c>.</value>
        public bool SimpleBootUpSlave
        {
            get { return simpleBootUpSlave; }
            set { simpleBootUpSlave = value; }
        }

        /// <summary>
        /// Gets or sets the granularity.
        /// </summary>
        /// <value>The granularity.</value>
        public uint Granularity
        {
            get { return granularity; }
            set { granularity = value; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether [dynamic channels supported].
        /// </summary>
        /// <value><c>true</c> if [dynamic channels supported]; otherwise, <c>false</c>.</value>
        public bool DynamicChannelsSupported
        {
            get { return dynamicChannelsSupported; }
            set { dynamicChannelsSupported = value; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether [group messaging].
        /// </summary>
        /// <value><c>true</c> if [group messaging]; otherwise, <c>false</c>.</value>
        public bool GroupMessaging
        {
            get { return groupMessaging; }
            set { groupMessaging = value; }
        }

        /// <summary>
        /// Gets or sets the nr of RXPDO.
        /// </summary>
        /// <value>The nr of RXPDO.</value>
        public UInt16 NrOfRXPDO
        {
            get { return nrOfRXPDO; }
            set { nrOfRXPDO = value; }
        }

        /// <summary>
        /// Gets or sets the nr of TXPDO.
        /// </summary>
        /// <value>The nr of TXPDO.</value>
        public UInt16 NrOfTXPDO
        {
            get { return nrOfTXPDO; }
            set { nrOfTXPDO = value; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether [LSS supported].
        /// </summary>
        /// <value><c>true</c> if [LSS supported]; otherwise, <c>false</c>.</value>
        public bool LssSupported
        {
            get { return lssSupported; }
            set { lssSupported = value; }
        }
        #endregion
    }
}
