/*
 * Tests the XML document wrapper obtained from XmlDocumentWrapperProvider. It covers string, file
 * and stream loads with a size limit, rejection of DTDs, XSD validation on load and save, building
 * and saving a document, and extracting an element name from an XPath. The sample elements live in
 * the urn:test default namespace, so every XPath query goes through a namespace manager that maps
 * prefix p to it.
 */
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Schema;
using CommonUtils.OsFiles.XmlDocumentWrapper;
using Xunit;

namespace CommonUtils.Tests
{
    public class XmlDocumentWrapperTests
    {
        private const string NS = "urn:test";
        /// <summary>
        /// In a default namespace, unprefixed XPath names would not match these elements, so
        /// queries use p:.
        /// </summary>
        private const string XML = "<Root xmlns='urn:test'><Item id='1'>one</Item><Item id='2'>two</Item></Root>";
        /// <summary>
        /// The schema types id as xs:int, which the bad document at 266 breaks with the value 'x'.
        /// </summary>
        private const string XSD =
            "<xs:schema xmlns:xs='http://www.w3.org/2001/XMLSchema' targetNamespace='urn:test' elementFormDefault='qualified'>" +
            "<xs:element name='Root'><xs:complexType><xs:sequence><xs:element name='Item' maxOccurs='unbounded'>" +
            "<xs:complexType><xs:simpleContent><xs:extension base='xs:string'><xs:attribute name='id' type='xs:int'/>" +
            "</xs:extension></xs:simpleContent></xs:complexType></xs:element></xs:sequence></xs:complexType></xs:element></xs:schema>";

        private static IXmlDocumentWrapper NewDocument() => new XmlDocumentWrapperProvider().GetXmlDocumentWrapper();

        /// <summary>
        /// The manager is built on the document's own name table before the prefix is added.
        /// </summary>
        private static XmlNamespaceManager Namespaces(IXmlDocumentWrapper document)
        {
            var namespaces = new XmlNamespaceManager(document.GetNameTable());
            namespaces.AddNamespace("p", NS);
            return namespaces;
        }

        [Fact]
        public void LoadFromString_ThenXPathFindsNodes()
        {
            var document = NewDocument();
            // The second argument is the size limit, and the sample XML fits within 1000.
            document.LoadFromString(XML, 1000);
            var namespaces = Namespaces(document);
            Assert.Equal(2, document.SelectNodes("/p:Root/p:Item", namespaces).Count);
            Assert.Equal("two", document.SelectSingleNode("/p:Root/p:Item[@id='2']", namespaces).InnerText);
            Assert.Equal("Root", document.GetDocumentElement().LocalName);
        }

        [Fact]
        public void Loads_RefuseDocumentsOverTheSizeLimit()
        {
            using var temp = new TempFolder();
            var path = temp.File("a.xml", XML);
            // A limit of 10 is smaller than the sample text, so the string, file and stream loads
            // all throw XmlException.
            Assert.Throws<XmlException>(() => NewDocument().LoadFromString(XML, 10));
            Assert.Throws<XmlException>(() => NewDocument().Load(path, 10));
            Assert.Throws<XmlException>(() => NewDocument().Load(new MemoryStream(Encoding.UTF8.GetBytes(XML)), 10));
            // The stream overload returns a document whose root holds both Item elements.
            Assert.Equal(2, NewDocument().Load(new MemoryStream(Encoding.UTF8.GetBytes(XML)), 1000).Root.Elements().Count());
        }

        [Fact]
        public void Load_ProhibitsDtdsByDefault()
        {
            // The DTD is refused even though the document is tiny and within the limit.
            Assert.Throws<XmlException>(() => NewDocument().LoadFromString("<!DOCTYPE Root [<!ENTITY e 'x'>]><Root>&e;</Root>", 1000));
        }

        [Fact]
        public void LoadWithSchema_ValidatesTheDocument()
        {
            using var temp = new TempFolder();
            var schema = temp.File("a.xsd", XSD);
            var document = NewDocument();
            // Passing the namespace and schema path makes the load validate the file against
            // a.xsd.
            document.Load(temp.File("good.xml", XML), 1000, NS, schema);
            Assert.Equal(2, document.SelectNodes("//p:Item", Namespaces(document)).Count);

            var bad = temp.File("bad.xml", "<Root xmlns='urn:test'><Item id='x'>one</Item></Root>");
            // Validation errors surface as XmlSchemaValidationException rather than XmlException.
            Assert.Throws<XmlSchemaValidationException>(() => NewDocument().Load(bad, 1000, NS, schema));
        }

        [Fact]
        public void Save_WritesTheBuiltDocument()
        {
            using var temp = new TempFolder();
            var document = NewDocument();
            var root = document.CreateElement("Root", NS);
            document.AppendChild(root);
            // The declaration goes before the root, and a comment goes after it.
            document.InsertBefore(document.CreateXmlDeclaration("1.0", "utf-8", null), root);
            document.InsertAfter(document.CreateComment("after"), root);
            root.AppendChild(document.CreateElement("Item", NS)).InnerText = "one";
            document.Save(temp.File("a.xml"));
            // This overload saves with the schema, and the load at 284 validates the result.
            document.Save(temp.File("b.xml"), NS, temp.File("a.xsd", XSD));

            var reloaded = NewDocument();
            // File without text returns the existing a.xsd path without rewriting it.
            reloaded.Load(temp.File("b.xml"), 1000, NS, temp.File("a.xsd"));
            Assert.Equal("one", reloaded.SelectSingleNode("/p:Root/p:Item", Namespaces(reloaded)).InnerText);
            Assert.Contains("<!--after-->", File.ReadAllText(temp.File("a.xml")));
            // RemoveAll empties the document, so it has no document element afterwards.
            reloaded.RemoveAll();
            Assert.Null(reloaded.GetDocumentElement());
        }

        [Fact]
        public void GetXmlElementName_IsTheLastPrefixedStep()
        {
            // Returns the local name of the last step, so "/p:Root/p:Item" gives "Item".
            Assert.Equal("Item", XmlDocumentWrapper.GetXmlElementName("/p:Root/p:Item"));
            Assert.Equal("Root", XmlDocumentWrapper.GetXmlElementName("/p:Root"));
        }
    }
}
