using EDSParser.EDS;
using System;
using System.Collections.Generic;
using System.Text;
using Tools;
using System.Xml;

namespace EDSParser.Output
{
    using CommonTools = TechnologicalKernel.Shared.CommonTools;

    /// <summary>
    /// Contains methods used to create xml buffers of CANopenChannelParameter.
    /// </summary>
    class ProcessChannelXml
    {
        private const String _NS_FDT_PREFIX = "fdt";
        private const String _NS_FDT_DATATYPES_SCHEMA = "x-schema:FDTDataTypesSchema.xml";
        private const String NS_APPID_PREFIX = "appId";
        private const String NS_APPID_SCHEMA = "x-schema:FDTApplicationIdSchema.xml";
        private const String NS_XDR_PREFIX = "xdr";
        private const String NS_XDR_SCHEMA = "urn:schemas-microsoft-com:xml-data";
        private const String NS_DT_PREFIX = "dt";
        private const String NS_DT_SCHEMA = "urn:schemas-microsoft-com:datatypes";

        private readonly KeyValuePair<String, String> fdtDataTypeSchemaNS = new KeyValuePair<String, String>(ProcessChannelXml._NS_FDT_PREFIX, ProcessChannelXml._NS_FDT_DATATYPES_SCHEMA);
        private readonly KeyValuePair<String, String> appIdSchemaNS = new KeyValuePair<String, String>(ProcessChannelXml.NS_APPID_PREFIX, ProcessChannelXml.NS_APPID_SCHEMA);

        private readonly KeyValuePair<String, String> xdrSchemaNS = new KeyValuePair<String, String>(ProcessChannelXml.NS_XDR_PREFIX, ProcessChannelXml.NS_XDR_SCHEMA);

        //Indexed on canopen datatypes
        private readonly String[] fdtDataType = 
            {
                "",
                "byte",
                "byte",
                "int",
                "double",
                "unsigned",
                "unsigned",
                "unsigned",
                "double",
                "ascii",
                "hexString"
            };

        //Indexed on canopen datatypes
        private readonly String[] iecDataType = 
            {
                "",
                "BOOL",
                "SINT",
                "INT",
                "DINT",
                "USINT",
                "UINT",
                "UDINT",
                "REAL",
                "STRING",
                "STRING"
            };

        private readonly KeyValuePair<String, String> dtSchemaNS = new KeyValuePair<String, String>(ProcessChannelXml.NS_DT_PREFIX, ProcessChannelXml.NS_DT_SCHEMA);

        /// <summary>
        /// Counts how many channels have used each parameter name, so channel ids can be numbered.
        /// It is cleared at the end of GetProcessChannels.
        /// </summary>
        private Dictionary<string, int> mappedParameters;

        /// <summary>
        /// Initializes a new instance of the <see cref="ProcessChannelXml" /> class.
        /// </summary>
        public ProcessChannelXml()
        {
            mappedParameters = new Dictionary<string, int>();
        }

        /// <summary>
        /// Gets the process channels.
        /// </summary>
        /// <param name="edsFile">The eds file.</param>
        /// <param name="processChannels">The process channels.</param>
        /// <param name="nodeId">The node id.</param>
        public void GetProcessChannels(EDSFile edsFile, Dictionary<String, String> processChannels, uint nodeId)
        {
            // One enumerator is shared by the four loops below, and each loop resumes where the
            // previous one stopped. This works only because the SortedDictionary yields keys in
            // ascending order.
            SortedDictionary<UInt32, CANIndex>.Enumerator objectDictEnumerator = edsFile.ObjectsDictionary.GetEnumerator();

            bool hasNext;
            /*
             * RXPDO mapping for slave device is at 0x1600 index
             * ObjectsDictionary is a SortedDictionary so results are already sorted.
             */
            for (hasNext = objectDictEnumerator.MoveNext(); hasNext && objectDictEnumerator.Current.Key < 0x1600; hasNext = objectDictEnumerator.MoveNext())
            {
                //We have to find the 0x1600 index
            }
            // RXPDO mapping indexes 0x1600 to 0x17FF become output channels.
            for (; hasNext && objectDictEnumerator.Current.Key <= 0x17FF; hasNext = objectDictEnumerator.MoveNext())
            {
                CANIndex pdoMappingParam = objectDictEnumerator.Current.Value;
                GenerateOneChannelFile(pdoMappingParam, edsFile, SignalType.Output, processChannels, nodeId);
            }

            //And then slave TXPDO mapping from 0x1A00 index.
            for (; hasNext && objectDictEnumerator.Current.Key < 0x1A00; hasNext = objectDictEnumerator.MoveNext())
            {
                //We have to find the 0x1A00 index
            }
            // TXPDO mapping indexes 0x1A00 to 0x1BFF become input channels. Channel id numbering
            // continues from the RXPDO range.
            for (; hasNext && objectDictEnumerator.Current.Key <= 0x1BFF; hasNext = objectDictEnumerator.MoveNext())
            {
                CANIndex pdoMappingParam = objectDictEnumerator.Current.Value;
                GenerateOneChannelFile(pdoMappingParam, edsFile, SignalType.Input, processChannels, nodeId);
            }

            // Clearing lets a reused instance start numbering again at 1.
            mappedParameters.Clear();
        }

        /// <summary>
        /// Generates the one channel file.
        /// </summary>
        /// <param name="pdoMappingParameter">The PDO mapping parameter.</param>
        /// <param name="edsFile">The EDS file.</param>
        /// <param name="signalType">Type of the signal.</param>
        /// <param name="processChannelDictionnary">The process channel dictionnary.</param>
        internal void GenerateOneChannelFile(CANIndex pdoMappingParameter, EDSFile edsFile, SignalType signalType, 
            Dictionary<string, string> processChannelDictionnary, uint nodeId)
        {
            SortedDictionary<uint, CANobject>.Enumerator subEnumerator = pdoMappingParameter.GetEnumerator();

            /*
             * Go to the first subInex (0 is the number of following items)
             */
            subEnumerator.MoveNext();

            /*
             * Loop on pdo objects
             */
            bool hasNext = subEnumerator.MoveNext();
            // Offsets add up over the mapped entries in sub-index order. Entries of 8 and 16 bits
            // get offsets 0 and 8.
            uint bitOffset = 0;
            while (hasNext)
            {
                CANobject pdoObject = subEnumerator.Current.Value;

                string defaultValue = pdoObject.GetAttribute("DefaultValue", nodeId);

                // An entry with no DefaultValue is skipped and does not move the offset.
                if (defaultValue != null)
                {
                    // No base is given because GetAttribute has already turned hexadecimal text
                    // into decimal.
                    uint decodedValue = Convert.ToUInt32(defaultValue);

                    //If value is 0 then there is no more mapped parameter
                    if (decodedValue != 0)
                    {
                        // Example: 0x60000108 maps index 0x6000, sub-index 1, 8 bits.
                        uint mappedObjectIndex = (decodedValue & 0xFFFF0000) >> 16;
                        uint mappedObjectSubIndex = (decodedValue & 0x0000FF00) >> 8;
                        uint mappedObjectSize = (decodedValue & 0x000000FF);

                        // The mapped object must exist in the dictionary, or this lookup throws.
                        CANobject mappedObject = edsFile.GetCANobject(mappedObjectIndex, mappedObjectSubIndex);

                        GenerateXMLBuffer(edsFile, pdoObject, mappedObject, signalType, mappedObjectSize, bitOffset, processChannelDictionnary, nodeId);
                        bitOffset += mappedObjectSize;
                    }
                }

                hasNext = subEnumerator.MoveNext();
            }
        }

        /// <summary>
        /// Writes the associated COB id.
        /// </summary>
        /// <param name="pdoObject">The pdo object.</param>
        /// <param name="edsFile">The eds file.</param>
        /// <param name="outputWriter">The output writer.</param>
        /// <param name="nodeId">The node id.</param>
        private void WriteAssociatedCOBId(CANobject pdoObject, EDSFile edsFile, XmlWriter outputWriter, uint nodeId)
        {
            // For example, 0x1601 gives 0x1401, and 0x1A00 gives 0x1800. Sub-index 1 there holds
            // the COB-ID.
            uint cobObjectIndex = pdoObject.Index - 0x200;  //Convert PDO mapping parameter index to corresponding communication parameter index
            CANobject cobIdObject = edsFile.GetCANobject(cobObjectIndex, 1);
            // A value such as "$NODEID+0x200" is resolved here, so with node id 3 the COB-ID is
            // 515.
            uint cobId = Convert.ToUInt32(cobIdObject.GetAttribute("DefaultValue", nodeId));

            outputWriter.WriteAttributeString("cobId", cobId.ToString());
        }

        /// <summary>
        /// Generates the XML buffer.
        /// </summary>
        /// <param name="edsFile">The EDS file.</param>
        /// <param name="pdoObject">The PDO object.</param>
        /// <param name="mappedObject">The mapped object.</param>
        /// <param name="signalType">Type of the signal: input for TPDO, output for RPDO.</param>
        /// <param name="objectSize">The object size.</param>
        /// <param name="bitOffset">The object position in the PDO.</param>
        /// <param name="processChannelsBuffers">The process channels buffers.</param>
        private void GenerateXMLBuffer(EDSFile edsFile, CANobject pdoObject, CANobject mappedObject, SignalType signalType,
            uint objectSize, uint bitOffset, Dictionary<String, String> processChannelsBuffers, uint nodeId)
        {
            string parameterName = mappedObject.GetAttribute("ParameterName", nodeId);
            int canOpenDataType = Convert.ToInt32(mappedObject.GetAttribute("DataType", nodeId));
            // Data types beyond the table fall back to entry 0, whose names are empty. Example:
            // DataType "0x0007" reads as 7, which gives "unsigned" and "UDINT".
            if (canOpenDataType >= fdtDataType.Length) canOpenDataType = 0;

            // ParameterName must be present, because a null name makes this dictionary lookup
            // throw.
            if (mappedParameters.ContainsKey(parameterName))
            {
                mappedParameters[parameterName]++;
            }
            else
            {
                mappedParameters.Add(parameterName, 1);
            }

            // A name mapped twice gives "Speed_ID_1" and then "Speed_ID_2".
            string fdtId = parameterName + "_ID_" + mappedParameters[parameterName];

            mappedObject.AddLinkedProcessChannel(fdtId);

            StringBuilder outputBuffer = new StringBuilder();
            XmlWriter outputWriter = CommonTools.CreateXmlWriter(true, outputBuffer);

            CommonTools.StartBuffer(outputWriter, "FDT", "FDTCANopenChannelParameterSchema",
                fdtDataTypeSchemaNS,
                appIdSchemaNS,
                xdrSchemaNS,
                dtSchemaNS);

            outputWriter.WriteStartElement("FDTChannelType");
            outputWriter.WriteStartElement("VersionInformation", ProcessChannelXml._NS_FDT_DATATYPES_SCHEMA);
            outputWriter.WriteAttributeString("name", parameterName);

            outputWriter.WriteEndElement();
            outputWriter.WriteEndElement();

            //Create and fill attributes of <FDTChannel> element
            outputWriter.WriteStartElement("FDTChannel");
            outputWriter.WriteAttributeString("tag", ProcessChannelXml._NS_FDT_DATATYPES_SCHEMA, parameterName);
            outputWriter.WriteAttributeString("id", ProcessChannelXml._NS_FDT_DATATYPES_SCHEMA, fdtId);
            outputWriter.WriteAttributeString("protectedByChannelAssignment", "0");
            outputWriter.WriteAttributeString("dataType", ProcessChannelXml._NS_FDT_DATATYPES_SCHEMA, fdtDataType[canOpenDataType]);
            String signal = signalType == SignalType.Input ? "input" : "output";
            outputWriter.WriteAttributeString("signalType", ProcessChannelXml._NS_FDT_DATATYPES_SCHEMA, signal);
            outputWriter.WriteAttributeString("bitLength", objectSize.ToString());
            outputWriter.WriteAttributeString("iecDataType", iecDataType[canOpenDataType]);

            //Create and fill attributes of <PDOAddress>
            outputWriter.WriteStartElement("PDOAddress");

            // Must run while PDOAddress is still open, because it adds an attribute to that
            // element.
            WriteAssociatedCOBId(pdoObject, edsFile, outputWriter, nodeId);
            outputWriter.WriteAttributeString("bitOffset", bitOffset.ToString());
            outputWriter.WriteEndElement();

            //Create and fill attributes of <SDOAddress>
            outputWriter.WriteStartElement("SDOAddress");
            outputWriter.WriteAttributeString("index", mappedObject.Index.ToString());
            outputWriter.WriteAttributeString("subIndex", mappedObject.SubIndex.ToString());
            outputWriter.WriteAttributeString("bitOffset", objectSize.ToString());
            outputWriter.WriteEndElement();

            outputWriter.WriteEndElement();

            CommonTools.CloseBuffer(outputWriter);
            // Dictionary.Add throws if the caller's dictionary already holds this id, for example
            // when the same dictionary is reused across calls.
            processChannelsBuffers.Add(fdtId, outputBuffer.ToString());
        }
    }
}
