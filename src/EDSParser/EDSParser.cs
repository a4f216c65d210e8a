/*
 * Reads an EDS text file line by line and dispatches on section headers: FileInfo and DeviceInfo
 * fill fields of the EDSFile, DummyUsage, object-list and Comments sections are skipped, and
 * sections named by a hex index or an index with a sub-index become CANIndex and CANobject entries
 * holding raw key=value attributes. The section handlers share the currentLine field, and each
 * reads until it stops on the next header or on end of file. That header stays in currentLine for
 * the main loop to dispatch without reading again. GetNumberBase and ConvertBool turn EDS number
 * strings into values, and GenerateProcessChannels passes the finished file to ProcessChannelXml.
 */
using System;
using System.Collections.Generic;
using System.IO;
using CommonTools.IO;
using Tools;
using EDSParser.Parser;
using EDSParser.EDS;
using EDSParser.Output;
using System.Text.RegularExpressions;

namespace EDSParser
{
    /// <summary>
    /// Parser to build an object dictionary from an EDS file.
    /// </summary>
    internal class EDSParser
    {
        /// <summary>
        /// Last meaningful line read; null marks end of stream and ends every read loop.
        /// </summary>
        private LineContent currentLine;
		private Regex singleParam;
		private Regex withSubRegex;

		/// <summary>
        /// Initializes a new instance of the <see cref="EDSParser" /> class.
        /// </summary>
        public EDSParser()
        {
			// Matches a section name made only of hex digits, such as "1018".
			singleParam = new Regex("^[0-9a-fA-F]+$", RegexOptions.Compiled);
			// Matches names such as "1A00sub1", capturing index and sub-index as hex; the literal
			// "sub" must be lowercase.
			withSubRegex = new Regex("^([0-9a-fA-F]+)sub([0-9a-fA-F]+)$", RegexOptions.Compiled);
        }

        /// <summary>
        /// Builds the dictionnary from the file.
        /// </summary>
        /// <param name="edsFilepath">The EDS filepath.</param>
        /// <param name="filesManager">The files manager.</param>
        /// <returns></returns>
        public EDSFile Parse(String edsFilepath, FilesManager filesManager)
        {
            StreamReader streamReader = null;

            if (filesManager != null)
            {
                streamReader = filesManager.BuildStreamReader(edsFilepath);
            }

            EDSFile edsFile = new EDSFile();

            // The reader is disposed once the whole file has been parsed.
            using (streamReader)
            {
                BuildEDSFile(edsFile, streamReader);
            }

            return edsFile;
        }

        /// <summary>
        /// Parses the EDS.
        /// </summary>
        /// <param name="edsFile">The object to fill.</param>
        /// <param name="edsStream">The stream to parse.</param>
        private void BuildEDSFile(EDSFile edsFile, StreamReader edsStream)
        {
            // Only the first pass must read unconditionally; later a line is read only when the
            // current one is not a header, because handlers return already positioned on the next
            // header and reading again would skip that section.
            bool forceRead = true;

            do
            {
                if (forceRead || !currentLine.isNewSection)
                {
                    forceRead = false;
                    ReadNextLine(edsStream);
                }

                if (currentLine != null)
                {
                    switch (currentLine.lineContent)
                    {
                        case "[FileInfo]":
                            ParseFileInfo(edsStream, edsFile);
                            break;
                        case "[DeviceInfo]":
                            ParseDeviceInfo(edsStream, edsFile);
                            break;
                        case "[DummyUsage]":
                            // Consumes the section body until a header or end of file, leaving the
                            // header for the loop.
                            do { ReadNextLine(edsStream); } while (currentLine != null && !currentLine.isNewSection);
                            break;
                        case "[MandatoryObjects]":
                        case "[OptionalObjects]":
                        case "[ManufacturerObjects]":
                            do { ReadNextLine(edsStream); } while (currentLine != null && !currentLine.isNewSection);
                            break;
                        case "[Comments]":
                            do { ReadNextLine(edsStream); } while (currentLine != null && !currentLine.isNewSection);
                            break;
                        // Any other line, including unknown headers, goes to ParseParameter, which
                        // decides whether it names an object.
                        default:
                            ParseParameter(edsStream, edsFile);
                            break;
                    }
                }
            } while (currentLine != null);
        }

        private void ParseParameter(StreamReader edsReader, EDSFile edsFile)
        {
            SortedDictionary<uint, CANIndex> objects = edsFile.ObjectsDictionary;
            // Drops the first and last characters, so "[1A00sub1]" becomes "1A00sub1".
            string sectionName = currentLine.lineContent.Substring(1, currentLine.lineContent.Length - 2);
            string[] datas = null;
			CANobject currentObject = null;
			uint index;

			Match subMatch = withSubRegex.Match(sectionName);

			if (subMatch.Success) {
				// Example: "1A00sub1" gives index 0x1A00 = 6656 and sub-index 1.
				index = Convert.ToUInt32(subMatch.Groups[1].Value, 16);
                uint subIndex = Convert.ToUInt32(subMatch.Groups[2].Value, 16);
                // A repeated section for the same index and sub-index makes the sorted
                // dictionary's Add throw an ArgumentException.
                currentObject = CreateCANobject(index, subIndex, objects);
            }
            else if (singleParam.Match(sectionName).Success)
            {
                index = Convert.ToUInt32(sectionName, 16);
                // Reuses the CANIndex if sub-index sections created it first, so these attributes
                // land on the index itself, which is what CANIndex.GetCANobject returns for
                // sub-index 0 when no explicit sub 0 exists.
                currentObject = CreateCANIndex(index, objects);
            }
            else
            {
                // Unrecognised section: one line is consumed here and the main loop keeps reading
                // non-header lines until it reaches a header.
                ReadNextLine(edsReader);
                return;
            }

            bool searchForParam = true;

            do
            {
                ReadNextLine(edsReader);
                if (currentLine == null || currentLine.isNewSection)
                {
                    searchForParam = false;
                }
                else
                {
                    // Splits on the first '=' only, so a value containing '=' stays whole; a line
                    // like "Key=" yields one element and is ignored.
                    datas = currentLine.lineContent.Split(new Char[] { '=' }, 2, StringSplitOptions.RemoveEmptyEntries);

                    string datavalue = String.Empty;

                    if (datas.Length == 2)
                    {
                        datavalue = datas[1].Trim();
                        string param = datas[0].Trim();

                        // A key repeated inside one section throws, since AddAttribute uses
                        // Dictionary.Add.
                        currentObject.AddAttribute(param, datavalue);
                    }
                }
            } while (searchForParam);
        }

        private CANIndex CreateCANIndex(uint index, IDictionary<uint, CANIndex> indexDico)
        {
            CANIndex canIndex;

            // Get-or-create: an index is stored once however many sections refer to it.
            if (!indexDico.ContainsKey(index))
            {
                canIndex = new CANIndex(index);
                indexDico.Add(index, canIndex);
            }
            else
            {
                canIndex = indexDico[index];
            }

            return canIndex;
        }

        private CANobject CreateCANobject(uint index, uint subIndex, IDictionary<uint, CANIndex> indexDico)
        {
            CANIndex canIndex = CreateCANIndex(index, indexDico);

            // Always a new object; unlike indexes, sub-index objects are not looked up first.
            CANobject canObject = new CANobject(index, subIndex);
            canIndex.AddCANobject(canObject);

            return canObject;
        }

        /// <summary>
        /// Parses the device info.
        /// </summary>
        /// <param name="edsReader">The EDS reader.</param>
        /// <param name="edsFile">The object representation of the edsfile.</param>
        private void ParseDeviceInfo(StreamReader edsReader, EDSFile edsFile)
        {
            string[] datas;
            bool searchForParam = true;

            do
            {
                ReadNextLine(edsReader);
                if (currentLine == null || currentLine.isNewSection)
                {
                    searchForParam = false;
                }
                else
                {
                    datas = currentLine.lineContent.Split(new Char[] { '=' }, 2, StringSplitOptions.RemoveEmptyEntries);

                    string datavalue = String.Empty;

                    if (datas.Length == 2)
                    {
                        datavalue = datas[1].Trim();
                    }

                    // datas[0] is the whole line when it has no '=', so it simply matches no case;
                    // keys are compared exactly, including case.
                    switch (datas[0])
                    {
                        case "VendorName":
                            edsFile.SetVendorName(datavalue); break;
                        case "ProductName":
                            edsFile.SetProductName(datavalue); break;
                        case "LSS_Supported":
                            edsFile.SetLssSupported(ConvertBool(datavalue)); break;
                        case "GroupMessaging":
                            edsFile.SetGroupMessaging(ConvertBool(datavalue)); break;
                        case "DynamicChannelsSupported":
                            edsFile.SetDynamicChannelsSupported(ConvertBool(datavalue)); break;
                        case "SimpleBootUpMaster":
                            edsFile.SetSimpleBootUpMaster(ConvertBool(datavalue)); break;
                        case "SimpleBootUpSlave":
                            edsFile.SetSimpleBootUpSlave(ConvertBool(datavalue)); break;
                    }

                    // Example: "BaudRate_500=1" removes the 9-character "BaudRate_" prefix and
                    // adds 500; any value other than "1" adds nothing.
                    if (datas[0].StartsWith("BaudRate_"))
                    {
                        if (datavalue == "1")
                        {
                            UInt32 baudrate = UInt32.Parse(datas[0].Remove(0, 9));
                            edsFile.AddSupportedBaudrates(baudrate);
                        }
                    }
                }
            } while (searchForParam);
        }

        /// <summary>
        /// Identify and parse the datas included in FileInfo section
        /// </summary>
        /// <param name="edsReader">AIstream reader</param>
        /// <param name="edsFile">The object to updates</param>
        private void ParseFileInfo(StreamReader edsReader, EDSFile edsFile)
        {
            bool searchForParam = true;
            string[] datas = null;

            do
            {
                ReadNextLine(edsReader);
                if (currentLine == null || currentLine.isNewSection)
                {
                    searchForParam = false;
                }
                else
                {
                    datas = currentLine.lineContent.Split(new Char[] { '=' }, 2, StringSplitOptions.RemoveEmptyEntries);

                    string datavalue = String.Empty;

                    if (datas.Length == 2)
                    {
                        datavalue = datas[1].Trim();
                    }

                    switch (datas[0])
                    {
                        case "FileName":
                            edsFile.FileName = datavalue; break;
                        case "FileVersion":
                            // The base follows the value's prefix: "0x10" is 16, "010" is octal 8,
                            // "10" is decimal 10.
                            edsFile.FileVersion = Convert.ToUInt16(datavalue, GetNumberBase(datavalue)); break;
                        case "FileRevision":
                            edsFile.FileRevision = Convert.ToUInt16(datavalue, GetNumberBase(datavalue)); break;
                        case "EDSVersion":
                            edsFile.EdsVersionSpecification = datavalue; break;
                        case "Description":
                            edsFile.Description = datavalue; break;
                    }
                }
            } while (searchForParam);
        }

        /// <summary>
        /// Reads the next line of file skiping comments and empty lines and build currentLine.
        /// </summary>
        private void ReadNextLine(StreamReader edsReader)
        {

            String line;
            do
            {
                // Skips comment and empty lines; a line of only spaces is not empty and is
                // returned as content.
                line = edsReader.ReadLine();

            } while (line != null && (IsComment(line) || line.Length == 0));

            if (line != null)
            {
                // A header is recognised only by '[' in the first column, so leading whitespace
                // makes it an ordinary line.
                bool newSection = ((line[0] == '[') ? true : false);

                currentLine = new LineContent(newSection, line);
            }
            else
            {
                currentLine = null;
            }
        }

        /// <summary>
        /// A comment needs ';' in the first column; a ';' later in the line is kept as content.
        /// </summary>
        private static bool IsComment(string line)
        {
            bool result = false;
            if (line.Length > 0)
            {
                if (line[0] == ';')
                {
                    result = true;
                }
            }

            return result;
        }

        /// <summary>
        /// Gets the CANopen canonical base number of a box in EDS file.
        /// </summary>
        /// <param name="number">The number.</param>
        /// <returns></returns>
        public static int GetNumberBase(String number)
        {
            int numberBase = 0;
            // Only the lowercase "0x" prefix selects hex, so "0X10" is treated as octal and
            // Convert then throws a FormatException.
            if (number.StartsWith("0x"))
            {
                numberBase = 16;
            }
            else if (number.StartsWith("0"))
            {
                // A lone "0" also takes this branch and still converts to 0.
                numberBase = 8;
            }
            else
            {
                numberBase = 10;
            }

            return numberBase;
        }

        /// <summary>
        /// Generates the process channels.
        /// </summary>
        /// <param name="edsFile">The eds file.</param>
        /// <param name="processChannels">The process channels.</param>
        /// <param name="nodeId">The node id.</param>
        public void GenerateProcessChannels(EDSFile edsFile, Dictionary<String, String> processChannels, uint nodeId)
        {
            // A fresh ProcessChannelXml per call means its per-parameter name counters start empty
            // each time.
            ProcessChannelXml processChannelXml = new ProcessChannelXml();
            processChannelXml.GetProcessChannels(edsFile, processChannels, nodeId);
        }

        /// <summary>
        /// Converts the bool special strings.
        /// </summary>
        /// <param name="boolString">The bool string.</param>
        /// <returns></returns>
        public static bool ConvertBool(string boolString)
        {
            // Values other than 0 and 1, such as 2, leave the result true; text that is not a
            // number makes Convert throw a FormatException before this matters.
            bool boolResult = true;

            /*
             * Applications must support the value "1" and optionally
             * the value "0" (in addition to missing attributes).
             * The value A in attribute CANopenManager may be used by configuration tools to display certain features as not modifiable:
             * e.g. SimpleBootupSlave: grey checkbox instead of black one.        
             */

            uint val = Convert.ToUInt32(boolString, GetNumberBase(boolString));

            if (val == 0)
            {
                boolResult = false;
            }
            else if (val == 1)
            {
                boolResult = true;
            }

            return boolResult;
        }
    }
}
