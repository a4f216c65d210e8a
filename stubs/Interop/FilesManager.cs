// Stand-in for CommonTools.IO (the maker's file tools): a small working FilesManager.
// The bin folder is the folder of the assembly that creates it (the DTM's), and the kernel's data ships in that same folder.
using System;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Xml;

namespace CommonTools.IO
{
    public interface IFilesManager
    {
        string BinFolderAbsolutePath { get; }
        string DataFolderAbsolutePath { get; }
        bool DataFolderZipped { get; }
        StreamReader BuildStreamReader(string path);
    }

    public class FilesManager : IFilesManager
    {
        /// <param name="appId">The DTM's application id.</param>
        /// <param name="archiveList">{ data folder zipped (bool), archive name }, or null when there is no archive.</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public FilesManager(string appId, object[] archiveList)
        {
            BinFolderAbsolutePath = Path.GetDirectoryName(Assembly.GetCallingAssembly().Location);
            DataFolderAbsolutePath = BinFolderAbsolutePath;
            DataFolderZipped = archiveList != null && archiveList.Length > 0 && archiveList[0] is bool && (bool)archiveList[0];
        }

        public string BinFolderAbsolutePath { get; private set; }
        public string DataFolderAbsolutePath { get; private set; }
        public bool DataFolderZipped { get; private set; }

        /// <summary>Opens a text file; a relative path is taken from the data folder.</summary>
        public StreamReader BuildStreamReader(string path)
        {
            return new StreamReader(Path.Combine(DataFolderAbsolutePath, path));
        }

        /// <summary>Replaces each ZippedSavedData element (base64 of gzipped UTF-8 text) of the buffer by the text it holds.</summary>
        public static string Decompress(string buffer)
        {
            XmlDocument document = new XmlDocument();
            document.LoadXml(buffer);
            foreach (XmlElement zipped in document.SelectNodes("//ZippedSavedData"))
            {
                using (GZipStream unzip = new GZipStream(new MemoryStream(Convert.FromBase64String(zipped.InnerText)), CompressionMode.Decompress))
                using (StreamReader reader = new StreamReader(unzip, Encoding.UTF8))
                {
                    XmlDocumentFragment text = document.CreateDocumentFragment();
                    text.InnerXml = reader.ReadToEnd();
                    zipped.ParentNode.ReplaceChild(text, zipped);
                }
            }
            return document.OuterXml;
        }
    }
}
