/*
 * Parses data/drive.eds through EDSParser with a FilesManager. It checks the file and device
 * information, the object dictionary keys and the attributes of sub-indexes. It ends by opening
 * the file exclusively, which fails if the parser still holds it open.
 */
using System.IO;
using CommonTools.IO;
using Xunit;

namespace TechnologicalKernel.Tests
{
    public class EdsParserTests
    {
        [Fact]
        public void ReadsFileInfoDeviceInfoAndSubIndexes()
        {
            var files = new FilesManager("test", null);
            var eds = new EDSParser.EDSParser().Parse(Path.Combine("data", "drive.eds"), files);

            Assert.Equal("drive.eds", eds.FileName);
            Assert.Equal(2, eds.FileVersion);
            Assert.Equal(3, eds.FileRevision);
            Assert.Equal("Test drive", eds.ProductReference.ProductName);
            Assert.Equal(new uint[] { 125, 500 }, eds.ProductReference.SupportedBaudrates);
            Assert.False(eds.ProductReference.SimpleBootUpMaster);
            Assert.True(eds.ProductReference.SimpleBootUpSlave);

            // Only objects 0x1000 and 0x1018 are expected, in this order.
            Assert.Equal(new uint[] { 0x1000, 0x1018 }, eds.ObjectsDictionary.Keys);
            Assert.Equal("134217818", eds.GetCANobject(0x1018, 1).GetAttribute("DefaultValue", 0));
            Assert.Equal("Number of entries", eds.GetCANobject(0x1018, 0).GetAttribute("ParameterName", 0));
            // FileShare.None throws while any other handle to the file is open. The path is
            // rebuilt under files.DataFolderAbsolutePath.
            using (File.Open(Path.Combine(files.DataFolderAbsolutePath, "data", "drive.eds"), FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { }
        }
    }
}
