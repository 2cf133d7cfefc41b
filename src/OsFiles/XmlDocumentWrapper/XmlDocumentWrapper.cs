/*
 * Wraps one XmlDocument behind IXmlDocumentWrapper, passing node creation, insertion, XPath
 * queries and saving straight through to it. Every load uses an XmlReader with a caller-given
 * character limit, caller-given DTD handling and XmlResolver set to null, so the reader has no
 * resolver for external references. Loading from a file or a string replaces the wrapped
 * document's content, while loading from a stream builds and returns a separate XDocument. The
 * schema-aware load and save validate against a schema file.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Linq;

namespace CommonUtils.OsFiles.XmlDocumentWrapper
{
	public class XmlDocumentWrapper : IXmlDocumentWrapper
	{
		/// <summary>
		/// The single wrapped document, read or changed by every instance member.
		/// </summary>
		private XmlDocument _xmlDoc;

		/// <summary>
		/// Separator GetXmlElementName splits on to strip prefixed path steps.
		/// </summary>
		private const string XML_NAMESPACE_PREFIX = "/p:";

		public XmlDocumentWrapper()
		{
			_xmlDoc = new XmlDocument
			{
				XmlResolver = null
			};
		}

		/// <summary>
		/// Sharing a name table lets several documents reuse the same atomized name strings.
		/// </summary>
		public XmlDocumentWrapper(XmlNameTable xmlNameTable)
		{
			_xmlDoc = new XmlDocument(xmlNameTable)
			{
				XmlResolver = null
			};
		}

		public virtual XmlNode AppendChild(XmlNode newChild)
		{
			return _xmlDoc.AppendChild(newChild);
		}

		public virtual XmlElement CreateElement(string name)
		{
			return _xmlDoc.CreateElement(name);
		}

		public virtual XmlElement CreateElement(string name, string namespaceURI)
		{
			return _xmlDoc.CreateElement(name, namespaceURI);
		}

		public virtual XmlDeclaration CreateXmlDeclaration(string version, string encoding, string standalone)
		{
			return _xmlDoc.CreateXmlDeclaration(version, encoding, standalone);
		}

		public virtual XmlElement GetDocumentElement()
		{
			return _xmlDoc.DocumentElement;
		}

		public virtual XmlNameTable GetNameTable()
		{
			return _xmlDoc.NameTable;
		}

		public virtual XmlNode InsertAfter(XmlNode newChild, XmlNode refChild)
		{
			return _xmlDoc.InsertAfter(newChild, refChild);
		}

		public virtual XmlNode InsertBefore(XmlNode newChild, XmlNode refChild)
		{
			return _xmlDoc.InsertBefore(newChild, refChild);
		}

		/// <summary>
		/// A maxCharactersInDocument of 0 means no size limit.
		/// </summary>
		public virtual void Load(string fileName, int maxCharactersInDocument, DtdProcessing dtdProccessing)
		{
			XmlReaderSettings settings = new XmlReaderSettings
			{
				MaxCharactersInDocument = maxCharactersInDocument,
				DtdProcessing = dtdProccessing,
				XmlResolver = null
			};
			using XmlReader reader = XmlReader.Create(fileName, settings);
			_xmlDoc.Load(reader);
		}

		/// <summary>
		/// Leaves the wrapped document untouched and returns a new XDocument.
		/// </summary>
		public virtual XDocument Load(Stream stream, int maxCharactersInDocument, DtdProcessing dtdProccessing)
		{
			XmlReaderSettings settings = new XmlReaderSettings
			{
				MaxCharactersInDocument = maxCharactersInDocument,
				DtdProcessing = dtdProccessing,
				XmlResolver = null
			};
			using XmlReader reader = XmlReader.Create(stream, settings);
			return XDocument.Load(reader);
		}

		public virtual void LoadFromString(string data, int maxCharactersInDocument, DtdProcessing dtdProccessing)
		{
			XmlReaderSettings settings = new XmlReaderSettings
			{
				MaxCharactersInDocument = maxCharactersInDocument,
				DtdProcessing = dtdProccessing,
				XmlResolver = null
			};
			using StringReader input = new StringReader(data);
			using XmlReader reader = XmlReader.Create(input, settings);
			_xmlDoc.Load(reader);
		}

		public virtual void Load(string fileName, int maxCharactersInDocument, string targetNamespace, string schemaFile, DtdProcessing dtdProccessing)
		{
			XmlReaderSettings xmlReaderSettings = new XmlReaderSettings
			{
				MaxCharactersInDocument = maxCharactersInDocument,
				DtdProcessing = dtdProccessing,
				ValidationType = ValidationType.Schema,
				XmlResolver = null
			};
			// With no validation handler attached, a schema error throws an
			// XmlSchemaValidationException while loading.
			xmlReaderSettings.Schemas.Add(targetNamespace, schemaFile);
			using XmlReader reader = XmlReader.Create(fileName, xmlReaderSettings);
			_xmlDoc.Load(reader);
		}

		public virtual void RemoveAll()
		{
			_xmlDoc.RemoveAll();
		}

		public virtual void Save(string fileName)
		{
			_xmlDoc.Save(fileName);
		}

		/// <summary>
		/// Validate(null) throws on the first schema error, so an invalid document is never written
		/// to the file.
		/// </summary>
		public virtual void Save(string fileName, string targetNamespace, string schemaFile)
		{
			_xmlDoc.Schemas.Add(targetNamespace, schemaFile);
			_xmlDoc.Validate(null);
			_xmlDoc.Save(fileName);
		}

		public virtual XmlNodeList SelectNodes(string xpath)
		{
			return _xmlDoc.SelectNodes(xpath);
		}

		public virtual XmlNodeList SelectNodes(string xpath, XmlNamespaceManager nsmgr)
		{
			return _xmlDoc.SelectNodes(xpath, nsmgr);
		}

		public virtual XmlNode SelectSingleNode(string xpath)
		{
			return _xmlDoc.SelectSingleNode(xpath);
		}

		public virtual XmlNode SelectSingleNode(string xpath, XmlNamespaceManager nsmgr)
		{
			return _xmlDoc.SelectSingleNode(xpath, nsmgr);
		}

		public virtual XmlComment CreateComment(string data)
		{
			return _xmlDoc.CreateComment(data);
		}

		public virtual XmlProcessingInstruction CreateProcessingInstruction(string target, string data)
		{
			return _xmlDoc.CreateProcessingInstruction(target, data);
		}

		/// <summary>
		/// Returns the last segment after splitting on "/p:", so "/p:Root/p:Child" gives "Child". A
		/// path without the prefix comes back whole, and an empty path throws
		/// IndexOutOfRangeException.
		/// </summary>
		public static string GetXmlElementName(string xmlPath)
		{
			string[] pathElements = xmlPath.Split(new string[1] { XML_NAMESPACE_PREFIX }, StringSplitOptions.RemoveEmptyEntries);
			return pathElements[pathElements.Length - 1];
		}
	}
}
