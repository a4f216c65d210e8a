using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;
using CommonTools.IO;
using TechnologicalKernel.Shared;

namespace TechnologicalKernel.Information
{
	/// <summary>
	/// Used to convert data from PS3 to FDT/DTM and vice-vesa.
	/// </summary>
	class InformationDataConvertor : FdtDtmDataConvertor
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="InformationDataConvertor"/> class.
		/// </summary>
		/// <param name="filesManager">The files manager.</param>
        /// <param name="systemTag">The system tag.</param>
        public InformationDataConvertor(FilesManager filesManager, string systemTag)
            : base(filesManager, systemTag)
		{
			// ToPropertyList turns an InformationList document into a PropertyList document, and
			// ToInformationList turns it back.
			ps3FormatsToDelegates.Add(InformationFormatId.PropertyList, ToPropertyList);
			fdtFormatsToDelegates.Add(InformationFormatId.PropertyList, ToInformationList);
		}

        /// <summary>
        /// Converts input data in FdtDtm format to PropertyList format.
        /// </summary>
        /// <param name="inputData">Input data in FdtDtm format.</param>
        /// <returns>PropertyList formated data</returns>
        private string ToPropertyList(IList<string> inputData)
        {
            StringBuilder output = new StringBuilder();
            // Exactly one input document is accepted; an empty list or several inputs throw before
            // any XML is read.
            if (inputData.Count != 1)
            {
                throw new ArgumentException("The convertor should have only one input.");
            }
            // The schema is attached only when the files manager's data folder is not zipped.
            // Validation errors go to a handler instead of being thrown, so a well-formed but
            // invalid document still converts.
            XmlReader xmlReader = Shared.CommonTools.CreateXmlReader(filesManager, inputData[0], true, true, true, Path.Combine(filesManager.DataFolderAbsolutePath, @"./data/Schemas/CommonFmk/Interface_CF_TL/InformationList.xsd"));
            XmlWriter writer = Shared.CommonTools.CreateXmlWriter(true, output);
            if (!xmlReader.ReadToFollowing("InformationList"))
            {
                throw new XmlException("Unable to find the 'InformationList' node");
            }
            // The first Property entry is named "PropertyList", and ToInformationList skips it on
            // the way back. Example: Information ids "A" and "B" become Property names
            // "PropertyList", "A", "B".
            Shared.CommonTools.StartBuffer(writer, "PropertyList", null);
            //Writes the "PropertyList" node which is mandatory
            writer.WriteStartElement("Property");
            Shared.CommonTools.WriteMandatoryAttribute("PropertyList", "name", writer);
            writer.WriteEndElement();
            while (xmlReader.ReadToFollowing("Information"))
            {
                writer.WriteStartElement("Property");
                // Throws XmlException when an Information element has no id; "true"/"false" values
                // are written as "1"/"0".
                Shared.CommonTools.CopyAnAttribute(xmlReader, writer, "id", "name");
                writer.WriteEndElement();
            }
            // CloseBuffer ends the root and the document and closes the writer, so the
            // StringBuilder is complete after this call.
            Shared.CommonTools.CloseBuffer(writer);
            xmlReader.Close();
            writer.Flush();
            writer.Close();

            return output.ToString();
        }

        /// <summary>
        /// Indicates if the current reader is positionned on a node named "PrtotyList".
        /// </summary>
        /// <param name="reader">Reader to examine.</param>
        /// <returns><c>True</c> If the current reader is positionned on a node named "PrtotyList", <c>false</c> otherwise.</returns>
        private static bool NameAttributeIsPropertyList(XmlReader reader)
        {
            // A missing name attribute gives null, which counts as not "PropertyList".
            string nameAttribute = reader.GetAttribute("name");
            bool result = false;
            if (!String.IsNullOrEmpty(nameAttribute))
            {
                if (nameAttribute == "PropertyList")
                {
                    result = true;
                }
            }
            return result;
        }

        /// <summary>
        /// Converts input data in PropertyList format to FdtDtm format.
        /// </summary>
        /// <param name="inputData">Input data in PropertyList format.</param>
        /// <returns>FdtDtm formated data</returns>
        private string ToInformationList(IList<string> inputData)
        {
            StringBuilder output = new StringBuilder();
            if (inputData.Count != 1)
            {
                throw new ArgumentException("The convertor should have only one input.");
            }
            // This overload attaches the schema whenever paths are given, whether or not the data
            // folder is zipped.
            XmlReader xmlReader = Shared.CommonTools.CreateXmlReader(true, inputData[0], true, true, true, Path.Combine(filesManager.DataFolderAbsolutePath, @"./Schemas/Interface_FDT_DTM/ZallanexInterfaces/PropertyListSchema.xsd"));
            XmlWriter writer = Shared.CommonTools.CreateXmlWriter(true, output);

            if (!xmlReader.ReadToFollowing("PropertyList"))
            {
                throw new XmlException("Unable to find the 'PropertyList' node");
            }
            Shared.CommonTools.StartBuffer(writer, "InformationList", null);
            // ReadToFollowing walks the rest of the document in order, so Property elements are
            // taken at any depth below the root.
            while (xmlReader.ReadToFollowing("Property"))
            {
                //The "PropertyList" entry itself is not copied
                if (!NameAttributeIsPropertyList(xmlReader))
                {
                    writer.WriteStartElement("Information");
                    Shared.CommonTools.CopyAnAttribute(xmlReader, writer, "name", "id");
                    writer.WriteEndElement();
                }
            }
            Shared.CommonTools.CloseBuffer(writer);
            xmlReader.Close();
            writer.Flush();
            writer.Close();

            return output.ToString();
        }
	}
}
