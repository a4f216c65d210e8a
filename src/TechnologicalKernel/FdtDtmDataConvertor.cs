/*
 * Base for convertors that map positional lists of strings between the plug-in side and the
 * FDT/DTM side. Subclasses register a Convertor delegate per format enum value in one of two
 * dictionaries, one for each direction, and the public From methods look up the delegate for the
 * requested format and call it. An unknown format or a throwing delegate is traced through
 * CoreManager._ThrowError and yields null instead of an exception. The attribute-copy helpers let
 * delegates move attributes from an XmlReader to an XmlWriter under new names.
 */
using System;
using System.Xml;
using System.Collections.Generic;
using TechnologicalKernel.Shared;
using CommonTools.IO;

namespace TechnologicalKernel
{
  /// <summary> 
  /// Base class of the convertors which transform the formatted data
  /// "Plug In side" into formatted data "Fdt/Dtm side" and back.
  /// </summary>
  internal abstract class FdtDtmDataConvertor
  {
    /// <summary> Xml Schema prefix of the FDT name space.</summary>
    public const string _NS_FDT_PREFIX = "fdt";

    /// <summary> Informs the Dtm resources of the used Xml Schema </summary>
    public const string _NS_FDT_DATATYPES_SCHEMA = "x-schema:FDTDataTypesSchema.xml";

    /// <summary>
    /// FromPS3ToFdtDtm reads this dictionary and FromFdtDtmToPS3 reads the next one. Keys are boxed
    /// enums, which compare by both type and value, so equal numbers from different enum types are
    /// different keys.
    /// </summary>
    protected Dictionary<Enum, Convertor> ps3FormatsToDelegates;
    protected Dictionary<Enum, Convertor> fdtFormatsToDelegates;
    protected FilesManager filesManager;
    protected string systemTag;

    /// <summary>
    /// Each position in inputData means whatever the delegate registered for that format expects.
    /// </summary>
    protected delegate string Convertor(IList<string> inputData);

    public FdtDtmDataConvertor(FilesManager filesManager, string systemTag) {
      this.systemTag = systemTag;
      this.filesManager = filesManager;
      ps3FormatsToDelegates = new Dictionary<Enum, Convertor>();
      fdtFormatsToDelegates = new Dictionary<Enum, Convertor>();
    }

    // <summary>
    // Copy the attribute named attributeName of inputReader into
    // outputWriter.
    // </summary>
    protected static bool _CopyAnAttribute(XmlReader inputReader,
      XmlWriter outputWriter, string inputAttName, string outputAttName) {

      Shared.CommonTools.CopyAnAttribute(inputReader, outputWriter, inputAttName, outputAttName);
      return true;
    }

    // <summary>
    // Copy the listed attributes of inputReader into outputWriter.
    // </summary>
    protected static void _CopyAttributes(XmlReader inputReader,
      XmlWriter outputWriter, string[,] inputOutputNames) {

      // inputOutputNames has one row per attribute, with the input name in column 0 and the output
      // name in column 1. For example, {{"a","b"}} copies attribute a as b.
      for (int i = 0; i < inputOutputNames.GetLength(0); i++)
        Shared.CommonTools.CopyAnAttribute(inputReader, outputWriter, inputOutputNames[i, 0], inputOutputNames[i, 1]);
    }

    protected static void _CopyAttributesIfExist(XmlReader inputReader,
      XmlWriter outputWriter, string[,] inputOutputNames)
    {

        // Unlike _CopyAttributes, this calls the helper that copies only attributes that are
        // present.
        for (int i = 0; i < inputOutputNames.GetLength(0); i++)
            Shared.CommonTools.CopyAnAttributeIfExists(inputReader, outputWriter, inputOutputNames[i, 0], inputOutputNames[i, 1]);
    }

    public string FromPS3ToFdtDtm(IList<string> ps3Data, Enum formatId) {
      string result;
      // A missing format is traced at Warning level here, but at SaveAndUnload in FromFdtDtmToPS3.
      // Both cases return null.
      if (ps3FormatsToDelegates.ContainsKey(formatId)) {
        try {
          result = ps3FormatsToDelegates[formatId](ps3Data);
        }
        catch (Exception e) {
          // The full exception text, including its stack trace, goes into the trace line.
          CoreManager._ThrowError(ErrorLevel.SaveAndUnload,
            "An error occured while converting the buffer. Format id = '" +
            Enum.GetName(formatId.GetType(), formatId) + "'.\r\n " +
            "Exception : " + e.ToString());
          result = null;
        }
      }
      else {
        CoreManager._ThrowError(ErrorLevel.Warning,
          "Unable to find a convertor to Fdt/Dtm format for the format '" +
          Enum.GetName(formatId.GetType(), formatId) + "'");
        result = null;
      }
      return result;
    }

    public string FromPS3ToFdtDtm(Enum formatId, params string[] ps3Data) {
      IList<string> inputs = new List<string>(ps3Data);
      return FromPS3ToFdtDtm(inputs, formatId);
    }

    public string FromFdtDtmToPS3(IList<string> fdtDtmData, Enum formatId) {
      string result;
      if (fdtFormatsToDelegates.ContainsKey(formatId)) {
        try {
          result = fdtFormatsToDelegates[formatId](fdtDtmData);
        }
        catch (Exception e) {
          CoreManager._ThrowError(ErrorLevel.SaveAndUnload,
            "An error occured while converting the buffer. Format id = '" +
            Enum.GetName(formatId.GetType(), formatId) + "'.\r\n " +
            "Exception : " + e.ToString());
          result = null;
        }
      }
      else {
        CoreManager._ThrowError(ErrorLevel.SaveAndUnload,
          "Unable to find a convertor to PS3 format for the format '" +
          Enum.GetName(formatId.GetType(), formatId) + "'");
        result = null;
      }
      return result;
    }

    /// <summary>
    /// A null params array is passed on as a null list, so the registered delegate receives null
    /// rather than an empty list.
    /// </summary>
    public string FromFdtDtmToPS3(Enum formatId, params string[] fdtDtmData) {
      IList<string> inputs = null;
      if (fdtDtmData != null)
        inputs = new List<string>(fdtDtmData);
      return FromFdtDtmToPS3(inputs, formatId);
    }

  } // FdtDtmDataConvertor
}
