/*
 * Exercises the static XmlUtility helpers against small inline XML strings and checks each result
 * with an assertion. The tests cover parsing, node and attribute creation, XPath and
 * attribute-based lookups, counting, text reshaping, escaping and unescaping, and stream, reader,
 * file and serializer round trips. Most calls take a trailing boolean. In most assertions, false
 * turns a failure into null, an empty value or false, while true lets the exception through. Some
 * cases break that pattern, such as GetAttribute on a text node and ReadFile on a missing path.
 * The file test writes into the Folder supplied by StoreTest.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.XPath;
using Melnozo.Win.Core.Utilities;
using Xunit;

namespace Melnozo.Win.Core.Tests
{
    public class XmlUtilityTests : StoreTest
    {
        /// <summary>
        /// Shared sample with a leading byte order mark and stray text before the root. The first
        /// server has a port and a namespaced alias child, the second server has neither, and the
        /// group reuses the name "a", so lookups by attribute name, and by name and value, have
        /// different hit counts.
        /// </summary>
        private const string Servers = "\uFEFFjunk<servers xmlns:r=\"urn:rdp\"><server name=\"a\" port=\"1\"><r:alias>x</r:alias></server><server name=\"b\" /><group name=\"a\" /></servers>";

        [Fact]
        public void DocumentsAreReadFromTextAndReaders()
        {
            // GetDocument is expected to parse the sample despite the text ahead of the root
            // element.
            Assert.Equal("servers", XmlUtility.GetDocument(Servers, true).DocumentElement.Name);
            Assert.Equal("a", XmlUtility.GetDocument(XmlReader.Create(new StringReader("<a/>")), true).DocumentElement.Name);

            // Text without markup gives null under false, but ArgumentOutOfRangeException under
            // true.
            Assert.Null(XmlUtility.GetDocument("no markup", false));
            Assert.Throws<ArgumentOutOfRangeException>(() => XmlUtility.GetDocument("no markup", true));
            // An unclosed element read through an XmlReader gives null under false and surfaces
            // the XmlException under true.
            Assert.Null(XmlUtility.GetDocument(XmlReader.Create(new StringReader("<a>")), false));
            Assert.Throws<XmlException>(() => XmlUtility.GetDocument(XmlReader.Create(new StringReader("<a>")), true));

            // A null prefix still yields a manager under false, while true raises
            // ArgumentNullException.
            Assert.NotNull(XmlUtility.GetNamespaceManager(null, "urn:rdp", false));
            Assert.Throws<ArgumentNullException>(() => XmlUtility.GetNamespaceManager(null, "urn:rdp", true));
        }

        [Fact]
        public void NodesAndAttributesAreCreated()
        {
            XmlDocument doc = XmlUtility.GetDocument("<servers/>", true);

            // The inner text is parsed as markup, so "<alias>x</alias>" becomes a child element
            // rather than escaped text.
            XmlNode node = XmlUtility.CreateNode(doc, "server", "<alias>x</alias>", true);
            Assert.Equal("<server><alias>x</alias></server>", node.OuterXml);
            // A bare '&' cannot be parsed as inner markup: false still returns the empty server
            // node, while true throws XmlException.
            Assert.Equal("server", XmlUtility.CreateNode(doc, "server", "a & b", false).Name);
            Assert.Throws<XmlException>(() => XmlUtility.CreateNode(doc, "server", "a & b", true));
            Assert.Null(XmlUtility.CreateNode(null, "server", "x", false));
            Assert.Throws<NullReferenceException>(() => XmlUtility.CreateNode(null, "server", "x", true));
            // The overload without a document returns the element as a string.
            Assert.Equal("<server>a</server>", XmlUtility.CreateNode("server", "a", true));

            // The value is taken as escaped text, so "a&amp;b" reads back as "a&b".
            Assert.Equal("a&b", XmlUtility.CreateAttribute(doc, "name", "a&amp;b", true).Value);
            Assert.Null(XmlUtility.CreateAttribute(null, "name", "a", false));
            Assert.Equal("name=\"a\"", XmlUtility.CreateAttribute("name", "a", true));
        }

        [Fact]
        public void NodesListsCountsAndAttributesAreFound()
        {
            XmlDocument doc = XmlUtility.GetDocument(Servers, true);
            XmlNamespaceManager manager = XmlUtility.GetNamespaceManager("r", "urn:rdp", true);
            XmlNodeList children = doc.DocumentElement.ChildNodes;

            XmlNode first = XmlUtility.SelectNode(doc, "/servers/server", true);
            Assert.Equal("x", XmlUtility.SelectNode(doc, "//r:alias", manager, true).InnerText);
            Assert.Equal("x", XmlUtility.SelectNode(first, "r:alias", manager, true).InnerText);
            // Without the manager the "r" prefix is undefined: false yields null, and true
            // surfaces an XPathException.
            Assert.Null(XmlUtility.SelectNode(doc, "//r:alias", false));
            Assert.Throws<XPathException>(() => XmlUtility.SelectNode(first, "r:alias", true));
            Assert.Null(XmlUtility.SelectNode((XmlDocument)null, "/servers", false));
            Assert.Throws<NullReferenceException>(() => XmlUtility.SelectNode((XmlNode)null, "server", true));

            // A node's own lookups run on a copy, which counts the node itself.
            Assert.Same(first, XmlUtility.GetNode(doc, "server", true));
            Assert.Equal(first.OuterXml, XmlUtility.GetNode(first, "server", true).OuterXml);
            Assert.NotSame(first, XmlUtility.GetNode(first, "server", true));
            // GetNode on a list matches by attribute name, so the first server, the only child
            // with a port, is returned.
            Assert.Same(first, XmlUtility.GetNode(children, "port", true));
            Assert.Equal("b", XmlUtility.GetAttributeValue(XmlUtility.GetNode(children, "name", "b", true), "name", true));
            // No child has name "c", and null comes back even under true.
            Assert.Null(XmlUtility.GetNode(children, "name", "c", true));
            Assert.Null(XmlUtility.GetNode((XmlNodeList)null, "name", false));

            // The group element is not counted, so only the two server elements match.
            Assert.Equal(2, XmlUtility.SelectNodeList(doc, "//server", true).Count);
            Assert.Equal(1, XmlUtility.SelectNodeList(first, "r:alias", manager, true).Count);
            Assert.Equal(2, XmlUtility.GetNodeList(doc, "server", true).Count);
            Assert.Equal(2, XmlUtility.GetNodeList(doc.DocumentElement, "server", true).Count);
            // Both the server and the group carry name "a" and are returned in document order.
            Assert.Equal(new[] { "server", "group" }, new[] { XmlUtility.GetNodeList(children, "name", "a", true)[0].Name, XmlUtility.GetNodeList(children, "name", "a", true)[1].Name });
            // Three children carry a name attribute: two servers and the group.
            Assert.Equal(3, XmlUtility.GetNodeList(children, "name", true).Count);
            // No match gives an empty list.
            Assert.Empty(XmlUtility.GetNodeList(children, "missing", true));
            Assert.Empty(XmlUtility.GetNodeList(children, "name", "c", true));

            // From the first server the count is 1 because the lookup copy includes the node
            // itself. The null document under false gives 0.
            Assert.Equal(new[] { 2L, 1L, 3L, 2L, 0L }, new[]
            {
                XmlUtility.GetNodeCount(doc, "server", true),
                XmlUtility.GetNodeCount(first, "server", true),
                XmlUtility.GetNodeCount(children, "name", true),
                XmlUtility.GetNodeCount(children, "name", "a", true),
                XmlUtility.GetNodeCount((XmlDocument)null, "server", false)
            });
            Assert.Throws<NullReferenceException>(() => XmlUtility.GetNodeCount((XmlNodeList)null, "name", true));

            // first.FirstChild is the alias element, and its FirstChild is the text node "x",
            // which has no attributes.
            Assert.Equal("1", XmlUtility.GetAttribute(first, "port", true).Value);
            Assert.Null(XmlUtility.GetAttribute(first.FirstChild.FirstChild, "port", false));
            // Under true the text node still gives null rather than an exception.
            Assert.Null(XmlUtility.GetAttribute(first.FirstChild.FirstChild, "port", true));
            // A missing attribute reads as an empty string under false and raises
            // NullReferenceException under true.
            Assert.Equal(string.Empty, XmlUtility.GetAttributeValue(first, "missing", false));
            Assert.Throws<NullReferenceException>(() => XmlUtility.GetAttributeValue(first, "missing", true));
        }

        [Fact]
        public void TextIsStrippedFormattedGeneralizedEscapedAndUnescaped()
        {
            // The output is reserialized: the declaration is dropped and "<b/>" comes back as "<b
            // />".
            Assert.Equal("<a><b /></a>", XmlUtility.RemoveXmlDeclaration("<?xml version=\"1.0\"?><a><b/></a>", true));
            // Unparseable input under false is returned untouched, declaration included.
            Assert.Equal("<?xml version=\"1.0\"?><a>", XmlUtility.RemoveXmlDeclaration("<?xml version=\"1.0\"?><a>", false));

            // The default indent is two spaces. Line breaks are normalized to "\n" so the check
            // does not depend on the platform's newline.
            Assert.Equal("<a>\n  <b>x</b>\n</a>", XmlUtility.FormatXml("<a><b>x</b></a>", true).Replace("\r\n", "\n"));
            Assert.Equal("<a>\n    <b>x</b>\n</a>", XmlUtility.FormatXml("<a><b>x</b></a>", 4, true).Replace("\r\n", "\n"));
            // Malformed input under false comes back unchanged.
            Assert.Equal("<a>", XmlUtility.FormatXml("<a>", false));
            // GeneralizeXml strips the line breaks and indentation but keeps the declaration.
            Assert.Equal("<?xml version=\"1.0\"?><a><b>x</b></a>", XmlUtility.GeneralizeXml("<?xml version=\"1.0\"?>\n<a>\n  <b>x</b>\n</a>", true));

            // Only the bare '&' in the text is escaped; the surrounding tags are left as they are.
            Assert.Equal("<a>x &amp; y</a>", XmlUtility.EscapeXml("<a>x & y</a>", true));
            // A '<' in text followed by a space is escaped as well.
            Assert.Equal("<a>1 &lt; 2</a>", XmlUtility.EscapeXml("<a>1 < 2</a>", true, true));
            // With the third argument true the mended output is reindented: the four-space input
            // comes back at two spaces.
            Assert.Equal("<a>\n  <b>x &amp; y</b>\n</a>", XmlUtility.EscapeXml("<a>\n    <b>x & y</b>\n</a>", true, true).Replace("\r\n", "\n"));
            // Text that no escape mends comes back formatted, its text kept.
            Assert.Equal("<a>x<b/>\n<c>", XmlUtility.EscapeXml("<a>x<b/> <c>", true, false).Replace("\r\n", "\n"));
            // A '&' that opens a line, and the line breaks around the mended line, are kept.
            Assert.Equal("<a>\n&amp;b</a>", XmlUtility.EscapeXml("<a>\n&b</a>", true));
            // Two lines each holding one bare '&' are both mended, and every line break between
            // them survives.
            Assert.Equal("<a>one\ntwo &amp; three\nfour &amp; five\nsix</a>", XmlUtility.EscapeXml("<a>one\ntwo & three\nfour & five\nsix</a>", true));
            // Two bare '&' on one line: the escape written by the first pass is skipped.
            Assert.Equal("<memo><to>Sales &amp; Marketing &amp; Support</to><body>Q&amp;A</body></memo>",
                XmlUtility.EscapeXml("<memo>\n<to>Sales & Marketing & Support</to>\n<body>Q&A</body>\n</memo>", true));

            // One level is removed: "&amp;lt;" becomes "&lt;", "&amp;" becomes "&", and "&lt;"
            // becomes "<".
            Assert.Equal("<a>&lt; & <</a>", XmlUtility.UnescapeXml("<a>&amp;lt; &amp; &lt;</a>", true));
            // With the third argument true the unescaped result is also indented.
            Assert.Equal("<a>\n  <b>&lt;</b>\n</a>", XmlUtility.UnescapeXml("<a><b>&amp;lt;</b></a>", true, true).Replace("\r\n", "\n"));
        }

        [Fact]
        public void StreamsReadersAndFilesCarryTheText()
        {
            // The non-ASCII character checks that the UTF-8 bytes are decoded back to the same
            // text.
            const string xml = "<a>ä</a>";
            Assert.Equal(xml, XmlUtility.ReadStream(new MemoryStream(Encoding.UTF8.GetBytes(xml)), true));
            Assert.Equal(xml, XmlUtility.ReadStream(new MemoryStream(Encoding.UTF8.GetBytes(xml)), true, true));
            Assert.Equal(xml, XmlUtility.ReadMemoryStream(XmlUtility.GetMemoryStream(xml, true), true));
            Assert.Equal(xml, XmlUtility.ReadMemoryStream(XmlUtility.GetMemoryStream(xml, true), true, true));
            Assert.Null(XmlUtility.GetMemoryStream(null, false));
            Assert.Throws<ArgumentNullException>(() => XmlUtility.GetMemoryStream(null, true));
            Assert.Equal(xml, XmlUtility.ReadStringReader(XmlUtility.GetStringReader(xml, true), true));
            Assert.Null(XmlUtility.GetStringReader(null, false));
            Assert.Equal(xml, XmlUtility.ReadXmlReader(XmlUtility.GetXmlReader(xml, true), true));
            // An unclosed element read under false yields an empty string.
            Assert.Equal(string.Empty, XmlUtility.ReadXmlReader(XmlUtility.GetXmlReader("<a>", true), false));
            Assert.Null(XmlUtility.GetXmlReader(null, false));

            string file = Path.Combine(this.Folder, "a.xml");
            Assert.True(XmlUtility.WriteFile(xml, file, true));
            Assert.Equal(xml, XmlUtility.ReadFile(file, true));
            Assert.Equal(xml, XmlUtility.ReadFile(file, true, true));
            Assert.True(XmlUtility.SearchFile(file, true));
            Assert.False(XmlUtility.SearchFile(file + ".missing", true));
            // The target folder does not exist, so the write reports false under false.
            Assert.False(XmlUtility.WriteFile(xml, Path.Combine(this.Folder, "missing", "a.xml"), false));
            // A missing file raises FileNotFoundException even under false.
            Assert.Throws<FileNotFoundException>(() => XmlUtility.ReadFile(file + ".missing", false));

            var server = new Server { Name = "srv01", Port = 3390 };
            // Serialize and Deserialize round trip, carrying both the name and the port.
            Server back = XmlUtility.Deserialize<Server>(XmlUtility.Serialize(server, true), true);
            Assert.Equal(new object[] { "srv01", 3390 }, new object[] { back.Name, back.Port });
            // A truncated document gives null under false and InvalidOperationException under
            // true.
            Assert.Null(XmlUtility.Deserialize<Server>("<Server>", false));
            Assert.Throws<InvalidOperationException>(() => XmlUtility.Deserialize<Server>("<Server>", true));
        }
    }
}
