/*
 * Declares a factory for XML document wrappers, optionally built on a given XmlNameTable.
 */
using System.Xml;

namespace CommonUtils.OsFiles.XmlDocumentWrapper
{
    public interface IXmlDocumentWrapperProvider
    {
        IXmlDocumentWrapper GetXmlDocumentWrapper();

        IXmlDocumentWrapper GetXmlDocumentWrapper(XmlNameTable xmlNameTable);
    }
}
