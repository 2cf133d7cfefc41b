/*
 * Hands out a new XmlDocumentWrapper on each call, optionally built on a caller's name table, so
 * callers never construct one directly.
 */
using System.Xml;

namespace CommonUtils.OsFiles.XmlDocumentWrapper
{
	public class XmlDocumentWrapperProvider : IXmlDocumentWrapperProvider
	{
		public virtual IXmlDocumentWrapper GetXmlDocumentWrapper()
		{
			return new XmlDocumentWrapper();
		}

		public virtual IXmlDocumentWrapper GetXmlDocumentWrapper(XmlNameTable xmlNameTable)
		{
			return new XmlDocumentWrapper(xmlNameTable);
		}
	}
}
