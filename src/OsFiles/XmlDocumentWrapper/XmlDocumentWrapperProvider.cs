using System.Xml;

namespace CommonUtils.OsFiles.XmlDocumentWrapper
{
	public class XmlDocumentWrapperProvider : CommonUtils.OsFiles.XmlDocumentWrapper.IXmlDocumentWrapperProvider
	{
		public virtual OsFiles.XmlDocumentWrapper.IXmlDocumentWrapper GetXmlDocumentWrapper()
		{
			return new XmlDocumentWrapper();
		}

		public virtual OsFiles.XmlDocumentWrapper.IXmlDocumentWrapper GetXmlDocumentWrapper(XmlNameTable xmlNameTable)
		{
			return new XmlDocumentWrapper(xmlNameTable);
		}
	}
}
