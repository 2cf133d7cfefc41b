/*
 * Declares an XmlDocument-style abstraction covering node creation and insertion, comments,
 * declarations and processing instructions. It also covers XPath selection with an optional
 * namespace manager, loading from a file, stream or string with a character limit, and saving.
 * Loading from a file and saving can also take a target namespace and a schema file.
 */
using System.IO;
using System.Xml;
using System.Xml.Linq;

namespace CommonUtils.OsFiles.XmlDocumentWrapper
{
    public interface IXmlDocumentWrapper
    {
        XmlNode AppendChild(XmlNode newChild);

        XmlElement CreateElement(string name);

        XmlElement CreateElement(string name, string namespaceURI);

        XmlDeclaration CreateXmlDeclaration(string version, string encoding, string standalone);

        XmlElement GetDocumentElement();

        XmlNameTable GetNameTable();

        XmlNode InsertAfter(XmlNode newChild, XmlNode refChild);

        XmlNode InsertBefore(XmlNode newChild, XmlNode refChild);

        /// <summary>
        /// Each Load overload defaults DtdProcessing to Prohibit unless the caller passes another
        /// setting.
        /// </summary>
        void Load(string fileName, int maxCharactersInDocument, DtdProcessing dtdProccessing = DtdProcessing.Prohibit);

        /// <summary>
        /// The stream overload alone returns an XDocument instead of void.
        /// </summary>
        XDocument Load(Stream stream, int maxCharactersInDocument, DtdProcessing dtdProccessing = DtdProcessing.Prohibit);

        void LoadFromString(string data, int maxCharactersInDocument, DtdProcessing dtdProccessing = DtdProcessing.Prohibit);

        void Load(string fileName, int maxCharactersInDocument, string targetNamespace, string schemaFile,
            DtdProcessing dtdProccessing = DtdProcessing.Prohibit);

        void RemoveAll();

        void Save(string fileName);

        void Save(string fileName, string targetNamespace, string schemaFile);

        XmlNodeList SelectNodes(string xpath);

        XmlNodeList SelectNodes(string xpath, XmlNamespaceManager nsmgr);

        XmlNode SelectSingleNode(string xpath);

        XmlNode SelectSingleNode(string xpath, XmlNamespaceManager nsmgr);
        XmlComment CreateComment(string data);
        XmlProcessingInstruction CreateProcessingInstruction(string target, string data);
    }
}
