/*
 * Static helpers for XML held as strings and as XmlDocument trees: parsing, XPath and tag-name
 * lookups, filtering and counting by attribute, building nodes, reformatting, escaping, stream and
 * file input and output, and XmlSerializer round trips. Every public method takes throwOnError: on
 * failure it either rethrows or returns a default such as null, an empty string, 0 or false, and
 * many return that default at once for a null main argument when throwOnError is false. The
 * tag-name overloads that take an XmlNode reparse the node's OuterXml through GetDocument, and the
 * attribute-filtered list overloads rebuild their result under a wrapper root, so their nodes
 * belong to a new document rather than to the caller's tree. EscapeXml mends text that fails to
 * parse by escaping one character per parse error and then parsing again.
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

namespace Melnozo.Win.Core.Utilities
{
    /// <summary>
    /// XML操作に関してのUtility
    /// </summary>
    public class XmlUtility
    {
        #region XmlDocument

        /// <summary>
        /// XMLを元に、XmlDocumentクラスを取得
        /// </summary>
        /// <param name="xml">XML</param>
        /// <param name="throwOnError">エラー発生時のハンドル</param>
        /// <returns>XmlDocumentクラス</returns>
        public static XmlDocument GetDocument(string xml, bool throwOnError)
        {
            XmlDocument doc = null;

            try
            {
                // Text before the first '<' is dropped and surrounding whitespace is trimmed, so
                // "log: <a/> " loads as "<a/>". Text with no '<' makes IndexOf return -1 and
                // Substring throw, which ends in null or a rethrow like any other parse failure.
                if (!string.IsNullOrEmpty(xml))
                {
                    xml = xml.Substring(xml.IndexOf("<")).Trim();
                }

                doc = new XmlDocument();
                // With no resolver, external DTDs and entities referenced by the text are not
                // loaded during LoadXml.
                doc.XmlResolver = null;
                doc.LoadXml(xml);
            }
            catch
            {
                // Discards a document that LoadXml left partly filled, so a failed parse never
                // hands back a half-loaded document.
                doc = null;
                if (throwOnError)
                {
                    throw;
                }
            }

            return doc;
        }

        /// <summary>
        /// XmlReaderを元に、XmlDocumentクラスを取得
        /// </summary>
        /// <param name="reader">XmlReaderクラス</param>
        /// <param name="throwOnError">エラー発生時のハンドル</param>
        /// <returns>XmlDocumentクラス</returns>
        public static XmlDocument GetDocument(XmlReader reader, bool throwOnError)
        {
            XmlDocument doc = null;

            try
            {
                doc = new XmlDocument();
                // Reads from the reader's current position; the reader, its settings and its
                // disposal stay with the caller.
                doc.Load(reader);
            }
            catch
            {
                doc = null;
                if (throwOnError)
                {
                    throw;
                }
            }

            return doc;
        }

        #endregion

        #region XmlNamespaceManager

        /// <summary>
        /// Prefix、namespaceを元に、XmlNamespaceManagerクラスを取得
        /// </summary>
        /// <param name="prefix">Prefix</param>
        /// <param name="uri">namespace</param>
        /// <param name="throwOnError">エラー発生時のハンドル</param>
        /// <returns>XmlNamespaceManagerクラス</returns>
        public static XmlNamespaceManager GetNamespaceManager(string prefix, string uri, bool throwOnError)
        {
            XmlNamespaceManager manager = null;

            try
            {
                // A fresh NameTable is made on each call, so each manager stands apart from any
                // document's name table.
                manager = new XmlNamespaceManager(new NameTable());
                manager.AddNamespace(prefix, uri);
            }
            catch
            {
                // A failed AddNamespace, for example with a null uri or the reserved xmlns prefix,
                // still returns the manager without the mapping when throwOnError is false,
                // because manager is not reset here.
                if (throwOnError)
                {
                    throw;
                }
            }

            return manager;
        }

        #endregion

        #region XmlNode

        /// <summary>
        /// 要素を作成
        /// </summary>
        /// <param name="doc">XmlDocumentクラス</param>
        /// <param name="nodeName">要素名</param>
        /// <param name="nodeText">要素値</param>
        /// <param name="throwOnError">エラー発生時のハンドル</param>
        /// <returns>XmlNodeクラス</returns>
        public static XmlNode CreateNode(XmlDocument doc, string nodeName, string nodeText, bool throwOnError)
        {
            XmlNode node = null;

            try
            {
                // With throwOnError true a null doc is not filtered out, and the
                // NullReferenceException from the next line is rethrown; every guard of this form
                // below works the same way.
                if (doc == null && !throwOnError)
                {
                    return node;
                }

                // The element has no namespace and is created by doc but not attached to it, so
                // the caller must append it.
                node = doc.CreateNode(XmlNodeType.Element, nodeName, "");
                // InnerXml parses nodeText as markup: "<b>1</b>" becomes a child element, and a
                // bare '&' or '<' throws. If it throws while throwOnError is false, the element
                // already created is returned empty rather than null.
                node.InnerXml = nodeText;
            }
            catch
            {
                if (throwOnError)
                {
                    throw;
                }
            }

            return node;
        }

        /// <summary>
        /// 要素を作成
        /// </summary>
        /// <param name="nodeName">要素名</param>
        /// <param name="nodeText">要素値</param>
        /// <param name="throwOnError">エラー発生時のハンドル</param>
        /// <returns>要素のXML</returns>
        public static string CreateNode(string nodeName, string nodeText, bool throwOnError)
        {
            var xml = "";

            try
            {
                // Plain concatenation with no escaping or checks: ("a", "x<y") gives "<a>x<y</a>"
                // as is, and a null argument is treated as empty by string concatenation.
                xml = "<" + nodeName + ">" + nodeText + "</" + nodeName + ">";
            }
            catch
            {
                if (throwOnError)
                {
                    throw;
                }
            }

            return xml;
        }

        /// <summary>
        /// 属性を作成
        /// </summary>
        /// <param name="doc">XmlDocumentクラス</param>
        /// <param name="attributeName">属性名</param>
        /// <param name="attributeValue">属性値</param>
        /// <param name="throwOnError">エラー発生時のハンドル</param>
        /// <returns>XmlAttributeクラス</returns>
        public static XmlAttribute CreateAttribute(XmlDocument doc, string attributeName, string attributeValue, bool throwOnError)
        {
            XmlAttribute attribute = null;

            try
            {
                if (doc == null && !throwOnError)
                {
                    return attribute;
                }

                // The attribute is owned by doc but is not attached to any element.
                attribute = doc.CreateAttribute(attributeName);
                // InnerXml on an attribute reads the value as escaped text, so "a&amp;b" is stored
                // as "a&b" and a bare '&' throws.
                attribute.InnerXml = attributeValue;
            }
            catch
            {
                if (throwOnError)
                {
                    throw;
                }
            }

            // After a failed InnerXml the attribute comes back with an empty value when
            // throwOnError is false.
            return attribute;
        }

        /// <summary>
        /// 属性を作成
        /// </summary>
        /// <param name="attributeName">属性名</param>
        /// <param name="attributeValue">属性値</param>
        /// <param name="throwOnError">エラー発生時のハンドル</param>
        /// <returns>属性のXML</returns>
        public static string CreateAttribute(string attributeName, string attributeValue, bool throwOnError)
        {
            var xml = "";

            try
            {
                // No escaping is done: ("id", "1") gives id="1", and a quote inside attributeValue
                // is copied unchanged into the quoted value.
                xml = attributeName + "=\"" + attributeValue + "\"";
            }
            catch
            {
                if (throwOnError)
                {
                    throw;
                }
            }

            return xml;
        }

        /// <summary>
        /// XmlDocumentクラスを元に、XPathを使用して要素を取得
        /// </summary>
        /// <param name="doc">XmlDocumentクラス</param>
        /// <param name="xpath">XPath等</param>
        /// <param name="throwOnError">エラー発生時のハンドル</param>
        /// <returns>XmlNodeクラス</returns>
        public static XmlNode SelectNode(XmlDocument doc, string xpath, bool throwOnError)
        {
            return SelectNode(doc, xpath, null, throwOnError);
        }

        /// <summary>
        /// XmlDocumentクラスを元に、XPathを使用して要素を取得
        /// </summary>
        /// <param name="doc">XmlDocumentクラス</param>
        /// <param name="xpath">XPath等</param>
        /// <param name="manager">XmlNamespaceManager</param>
        /// <param name="throwOnError">エラー発生時のハンドル</param>
        /// <returns>XmlNodeクラス</returns>
        public static XmlNode SelectNode(XmlDocument doc, string xpath, XmlNamespaceManager manager, bool throwOnError)
        {
            XmlNode node = null;

            try
            {
                if (doc == null && !throwOnError)
                {
                    return node;
                }

                // SelectSingleNode returns the first match in document order, or null when nothing
                // matches. A malformed expression throws an XPathException, which the catch
                // handles like any other failure.
                node = doc.SelectSingleNode(xpath, manager);
            }
            catch
            {
                if (throwOnError)
                {
                    throw;
                }
            }

            return node;
        }

        /// <summary>
        /// XmlNodeクラスを元に、XPathを使用して要素を取得
        /// </summary>
        /// <param name="node">XmlNodeクラス</param>
        /// <param name="xpath">XPath等</param>
        /// <param name="throwOnError">エラー発生時のハンドル</param>
        /// <returns>XmlNodeクラス</returns>
        public static XmlNode SelectNode(XmlNode node, string xpath, bool throwOnError)
        {
            return SelectNode(node, xpath, null, throwOnError);
        }

        /// <summary>
        /// XmlNodeクラスを元に、XPathを使用して要素を取得
        /// </summary>
        /// <param name="node">XmlNodeクラス</param>
        /// <param name="xpath">XPath等</param>
        /// <param name="manager">XmlNamespaceManager</param>
        /// <param name="throwOnError">エラー発生時のハンドル</param>
        /// <returns>XmlNodeクラス</returns>
        public static XmlNode SelectNode(XmlNode node, string xpath, XmlNamespaceManager manager, bool throwOnError)
        {
            XmlNode newNode = null;

            try
            {
                if (node == null && !throwOnError)
                {
                    return newNode;
                }

                // Runs against the caller's live node, so a relative xpath starts from node and
                // the result belongs to the same tree, unlike GetNode(XmlNode), which searches a
                // reparsed copy.
                newNode = node.SelectSingleNode(xpath, manager);
            }
            catch
            {
                if (throwOnError)
                {
                    throw;
                }
            }

            return newNode;
        }

        /// <summary>
        /// XmlDocumentクラスを元に、要素名を使って、最初の要素を取得
        /// </summary>
        /// <param name="doc">XmlDocumentクラス</param>
        /// <param name="nodeName">要素名</param>
        /// <param name="throwOnError">エラー発生時のハンドル</param>
        /// <returns>XmlNodeクラス</returns>
        public static XmlNode GetNode(XmlDocument doc, string nodeName, bool throwOnError)
        {
            XmlNode node = null;

            try
            {
                if (doc == null && !throwOnError)
                {
                    return node;
                }

                // GetElementsByTagName matches the qualified name, prefix included, anywhere in
                // the document including the root element, and "*" matches every element; Item(0)
                // gives null when the list is empty.
                node = doc.GetElementsByTagName(nodeName).Item(0);
            }
            catch
            {
                if (throwOnError)
                {
                    throw;
                }
            }

            return node;
        }

        /// <summary>
        /// XmlNodeクラスを元に、要素名を使って、最初の要素を取得
        /// </summary>
        /// <param name="node">XmlNodeクラス</param>
        /// <param name="nodeName">要素名</param>
        /// <param name="throwOnError">エラー発生時のハンドル</param>
        /// <returns>XmlNodeクラス</returns>
        public static XmlNode GetNode(XmlNode node, string nodeName, bool throwOnError)
        {
            XmlNode newNode = null;

            try
            {
                if (node == null && !throwOnError)
                {
                    return newNode;
                }

                // Searches a copy: the node's OuterXml is parsed into a new document, so the
                // returned node is not in the caller's tree and changes to it do not reach the
                // original. The node itself is part of the copy, so for node <a><a/></a> and
                // nodeName "a" the copy of the outer a is returned. If the reparse fails while
                // throwOnError is false, GetDocument gives null and GetNode returns null.
                newNode = GetNode(GetDocument(node.OuterXml, throwOnError), nodeName, throwOnError);
            }
            catch
            {
                if (throwOnError)
                {
                    throw;
                }
            }

            return newNode;
        }

        /// <summary>
        /// XmlNodeListを元に、属性を持つ最初の要素を取得
        /// </summary>
        /// <param name="nodeList">XmlNodeListクラス</param>
        /// <param name="attributeName">属性名</param>
        /// <param name="throwOnError">エラー発生時のハンドル</param>
        /// <returns>XmlNodeクラス</returns>
        public static XmlNode GetNode(XmlNodeList nodeList, string attributeName, bool throwOnError)
        {
            XmlNode node = null;

            try
            {
                if (nodeList == null && !throwOnError)
                {
                    return node;
                }

                foreach (XmlNode childNode in nodeList)
                {
                    // Any node that carries the attribute matches, even with an empty value;
                    // non-element nodes have no attribute collection, so GetAttribute gives null
                    // for them and they are passed over.
                    if (GetAttribute(childNode, attributeName, throwOnError) != null)
                    {
                        node = childNode;
                        break;
                    }
                }
            }
            catch
            {
                if (throwOnError)
                {
                    throw;
                }
            }

            return node;
        }

        /// <summary>
        /// XmlNodeListを元に、属性値を持つ最初の要素を取得
        /// </summary>
        /// <param name="nodeList">XmlNodeListクラス</param>
        /// <param name="attributeName">属性名</param>
        /// <param name="attributeValue">属性値</param>
        /// <param name="throwOnError">エラー発生時のハンドル</param>
        /// <returns>XmlNodeクラス</returns>
        public static XmlNode GetNode(XmlNodeList nodeList, string attributeName, string attributeValue, bool throwOnError)
        {
            XmlNode node = null;

            try
            {
                if (nodeList == null && !throwOnError)
                {
                    return node;
                }

                foreach (XmlNode childNode in nodeList)
                {
                    var attribute = GetAttribute(childNode, attributeName, throwOnError);

                    // The value comparison is ordinal and case-sensitive, so "A" does not match
                    // "a", and a null attributeValue matches nothing.
                    if (attribute != null && attribute.Value.Equals(attributeValue))
                    {
                        node = childNode;
                        break;
                    }
                }
            }
            catch
            {
                if (throwOnError)
                {
                    throw;
                }
            }

            return node;
        }

        /// <summary>
        /// XmlDocumentクラスを元に、XPathを使用して要素リストを取得
        /// </summary>
        /// <param name="doc">XmlDocumentクラス</param>
        /// <param name="xpath">XPath等</param>
        /// <param name="throwOnError">エラー発生時のハンドル</param>
        /// <returns>XmlNodeListクラス</returns>
        public static XmlNodeList SelectNodeList(XmlDocument doc, string xpath, bool throwOnError)
        {
            return SelectNodeList(doc, xpath, null, throwOnError);
        }

        /// <summary>
        /// XmlDocumentクラスを元に、XPathを使用して要素リストを取得
        /// </summary>
        /// <param name="doc">XmlDocumentクラス</param>
        /// <param name="xpath">XPath等</param>
        /// <param name="manager">XmlNamespaceManager</param>
        /// <param name="throwOnError">エラー発生時のハンドル</param>
        /// <returns>XmlNodeListクラス</returns>
        public static XmlNodeList SelectNodeList(XmlDocument doc, string xpath, XmlNamespaceManager manager, bool throwOnError)
        {
            XmlNodeList nodeList = null;

            try
            {
                if (doc == null && !throwOnError)
                {
                    return nodeList;
                }

                // The expression is evaluated against doc itself, so the listed nodes belong to
                // the caller's document, unlike those from the attribute-filtered GetNodeList
                // overloads.
                nodeList = doc.SelectNodes(xpath, manager);
            }
            catch
            {
                if (throwOnError)
                {
                    throw;
                }
            }

            return nodeList;
        }

        /// <summary>
        /// XmlNodeクラスを元に、XPathを使用して要素リストを取得
        /// </summary>
        /// <param name="node">XmlNodeクラス</param>
        /// <param name="xpath">XPath等</param>
        /// <param name="throwOnError">エラー発生時のハンドル</param>
        /// <returns>XmlNodeListクラス</returns>
        public static XmlNodeList SelectNodeList(XmlNode node, string xpath, bool throwOnError)
        {
            return SelectNodeList(node, xpath, null, throwOnError);
        }

        /// <summary>
        /// XmlNodeクラスを元に、XPathを使用して要素リストを取得
        /// </summary>
        /// <param name="node">XmlNodeクラス</param>
        /// <param name="xpath">XPath等</param>
        /// <param name="manager">XmlNamespaceManager</param>
        /// <param name="throwOnError">エラー発生時のハンドル</param>
        /// <returns>XmlNodeListクラス</returns>
        public static XmlNodeList SelectNodeList(XmlNode node, string xpath, XmlNamespaceManager manager, bool throwOnError)
        {
            XmlNodeList nodeList = null;

            try
            {
                if (node == null && !throwOnError)
                {
                    return nodeList;
                }

                // Evaluated from node, so relative paths start there and the listed nodes stay in
                // the caller's tree.
                nodeList = node.SelectNodes(xpath, manager);
            }
            catch
            {
                if (throwOnError)
                {
                    throw;
                }
            }

            return nodeList;
        }

        /// <summary>
        /// XmlDocumentクラスを元に、要素名を使って要素リストを取得
        /// </summary>
        /// <param name="doc">XmlDocumentクラス</param>
        /// <param name="nodeName">要素名</param>
        /// <param name="throwOnError">エラー発生時のハンドル</param>
        /// <returns>XmlNodeListクラス</returns>
        public static XmlNodeList GetNodeList(XmlDocument doc, string nodeName, bool throwOnError)
        {
            XmlNodeList nodeList = null;

            try
            {
                if (doc == null && !throwOnError)
                {
                    return nodeList;
                }

                // The returned list is live: it follows later additions and removals of matching
                // elements in doc, so removing matched nodes while looping over it changes the
                // list during the loop.
                nodeList = doc.GetElementsByTagName(nodeName);
            }
            catch
            {
                if (throwOnError)
                {
                    throw;
                }
            }

            return nodeList;
        }

        /// <summary>
        /// XmlNodeクラスを元に、要素名を使って要素リストを取得
        /// </summary>
        /// <param name="node">XmlNodeクラス</param>
        /// <param name="nodeName">要素名</param>
        /// <param name="throwOnError">エラー発生時のハンドル</param>
        /// <returns>XmlNodeListクラス</returns>
        public static XmlNodeList GetNodeList(XmlNode node, string nodeName, bool throwOnError)
        {
            XmlNodeList nodeList = null;

            try
            {
                if (node == null && !throwOnError)
                {
                    return nodeList;
                }

                // As with GetNode(XmlNode), the search runs over a reparsed copy of node, so the
                // list includes node itself when its name matches, and none of its members are in
                // the caller's tree.
                nodeList = GetNodeList(GetDocument(node.OuterXml, throwOnError), nodeName, throwOnError);
            }
            catch
            {
                if (throwOnError)
                {
                    throw;
                }
            }

            return nodeList;
        }

        /// <summary>
        /// XmlNodeListを元に、属性を持つ要素リストを取得
        /// </summary>
        /// <param name="nodeList">XmlNodeListクラス</param>
        /// <param name="attributeName">属性名</param>
        /// <param name="throwOnError">エラー発生時のハンドル</param>
        /// <returns>XmlNodeListクラス</returns>
        public static XmlNodeList GetNodeList(XmlNodeList nodeList, string attributeName, bool throwOnError)
        {
            XmlNodeList newNodeList = null;

            try
            {
                if (nodeList == null && !throwOnError)
                {
                    return newNodeList;
                }

                // Matches are joined as markup text and reparsed under a wrapper root to form the
                // result: for the list [<x a="1"/>, <y/>] and attribute "a" the text is <x
                // a="1"/>, and the result holds one x.
                var builder = new StringBuilder("");

                foreach (XmlNode node in nodeList)
                {
                    if (GetAttribute(node, attributeName, throwOnError) != null)
                    {
                        builder.Append(node.OuterXml);
                    }
                }

                // With no matches the root stays empty, so the result is an empty list.
                var xml = "<XmlDocumentRoot>" + builder.ToString() + "</XmlDocumentRoot>";

                // GetNode finds the wrapper because the root comes first in document order, and
                // its ChildNodes are new copies, not the input nodes. If the wrapped text does not
                // parse while throwOnError is false, GetNode gets a null document and returns
                // null, reading ChildNodes then throws, and the method returns null.
                newNodeList = GetNode(GetDocument(xml, throwOnError), "XmlDocumentRoot", throwOnError).ChildNodes;
            }
            catch
            {
                if (throwOnError)
                {
                    throw;
                }
            }

            return newNodeList;
        }

        /// <summary>
        /// XmlNodeListを元に、属性値を持つ要素リストを取得
        /// </summary>
        /// <param name="nodeList">XmlNodeListクラス</param>
        /// <param name="attributeName">属性名</param>
        /// <param name="attributeValue">属性値</param>
        /// <param name="throwOnError">エラー発生時のハンドル</param>
        /// <returns>XmlNodeListクラス</returns>
        public static XmlNodeList GetNodeList(XmlNodeList nodeList, string attributeName, string attributeValue, bool throwOnError)
        {
            XmlNodeList newNodeList = null;

            try
            {
                if (nodeList == null && !throwOnError)
                {
                    return newNodeList;
                }

                var builder = new StringBuilder("");

                foreach (XmlNode node in nodeList)
                {
                    var attribute = GetAttribute(node, attributeName, throwOnError);

                    // Uses the same ordinal, case-sensitive match as the single-node overload;
                    // nodes that have the attribute with another value are left out.
                    if (attribute != null && attribute.Value.Equals(attributeValue))
                    {
                        builder.Append(node.OuterXml);
                    }
                }

                // Same empty-match behaviour as the attribute-only overload: an empty list.
                var xml = "<XmlDocumentRoot>" + builder.ToString() + "</XmlDocumentRoot>";

                // The result nodes are copies owned by a new document, as in the attribute-only
                // overload.
                newNodeList = GetNode(GetDocument(xml, throwOnError), "XmlDocumentRoot", throwOnError).ChildNodes;
            }
            catch
            {
                if (throwOnError)
                {
                    throw;
                }
            }

            return newNodeList;
        }

        #endregion

        #region Node Count

        /// <summary>
        /// XmlDocumentクラスを元に、要素名を使って要素数を数える
        /// </summary>
        /// <param name="doc">XmlDocumentクラス</param>
        /// <param name="nodeName">要素名</param>
        /// <param name="throwOnError">エラー発生時のハンドル</param>
        /// <returns>要素数</returns>
        public static long GetNodeCount(XmlDocument doc, string nodeName, bool throwOnError)
        {
            var count = 0L;

            try
            {
                if (doc == null && !throwOnError)
                {
                    return count;
                }

                // Counts every element named nodeName anywhere in doc, root included:
                // "<r><i/><i/></r>" gives 2 for "i" and 3 for "*".
                var nodeList = GetNodeList(doc, nodeName, throwOnError);

                // GetNodeList gives null only after a failure with throwOnError false, which
                // leaves the count at 0.
                if (nodeList != null)
                {
                    count = nodeList.Count;
                }
            }
            catch
            {
                if (throwOnError)
                {
                    throw;
                }
            }

            return count;
        }

        /// <summary>
        /// XmlNodeクラスを元に、要素名を使って要素数を数える
        /// </summary>
        /// <param name="node">XmlNodeクラス</param>
        /// <param name="nodeName">要素名</param>
        /// <param name="throwOnError">エラー発生時のハンドル</param>
        /// <returns>要素数</returns>
        public static long GetNodeCount(XmlNode node, string nodeName, bool throwOnError)
        {
            var count = 0L;

            try
            {
                if (node == null && !throwOnError)
                {
                    return count;
                }

                // Counts over a reparsed copy, so the node itself counts when its name matches:
                // node <i><i/></i> with "i" gives 2. A node whose markup does not parse gives 0
                // when throwOnError is false, because GetDocument then returns null.
                count = GetNodeCount(GetDocument(node.OuterXml, throwOnError), nodeName, throwOnError);
            }
            catch
            {
                if (throwOnError)
                {
                    throw;
                }
            }

            return count;
        }

        /// <summary>
        /// XmlNodeListクラスを元に、属性を持つ要素を数える
        /// </summary>
        /// <param name="nodeList">XmlNodeListクラス</param>
        /// <param name="attributeName">属性名</param>
        /// <param name="throwOnError">エラー発生時のハンドル</param>
        /// <returns>要素数</returns>
        public static long GetNodeCount(XmlNodeList nodeList, string attributeName, bool throwOnError)
        {
            var count = 0L;

            try
            {
                if (nodeList == null && !throwOnError)
                {
                    return count;
                }

                foreach (XmlNode node in nodeList)
                {
                    // Counts nodes that carry the attribute at all, whatever its value.
                    if (GetAttribute(node, attributeName, throwOnError) != null)
                    {
                        count++;
                    }
                }
            }
            catch
            {
                if (throwOnError)
                {
                    throw;
                }
            }

            return count;
        }

        /// <summary>
        /// XmlNodeListクラスを元に、属性値を持つ要素を数える
        /// </summary>
        /// <param name="nodeList">XmlNodeListクラス</param>
        /// <param name="attributeName">属性名</param>
        /// <param name="attributeValue">属性値</param>
        /// <param name="throwOnError">エラー発生時のハンドル</param>
        /// <returns>要素数</returns>
        public static long GetNodeCount(XmlNodeList nodeList, string attributeName, string attributeValue, bool throwOnError)
        {
            var count = 0L;

            try
            {
                if (nodeList == null && !throwOnError)
                {
                    return count;
                }

                foreach (XmlNode node in nodeList)
                {
                    var attribute = GetAttribute(node, attributeName, throwOnError);

                    // Only exact, case-sensitive value matches are counted.
                    if (attribute != null && attribute.Value.Equals(attributeValue))
                    {
                        count++;
                    }
                }
            }
            catch
            {
                if (throwOnError)
                {
                    throw;
                }
            }

            return count;
        }

        #endregion

        #region Attribute

        /// <summary>
        /// XmlNodeクラスを元に、属性名を使って、属性値を取得
        /// </summary>
        /// <param name="node">XmlNodeクラス</param>
        /// <param name="attributeName">属性名</param>
        /// <param name="throwOnError">エラー発生時のハンドル</param>
        /// <returns>属性値</returns>
        public static string GetAttributeValue(XmlNode node, string attributeName, bool throwOnError)
        {
            // A missing attribute gives "" when throwOnError is false, the same result as an
            // attribute with an empty value; with throwOnError true the null attribute makes the
            // next overload throw.
            return GetAttributeValue(GetAttribute(node, attributeName, throwOnError), throwOnError);
        }

        /// <summary>
        /// XmlAttributeクラスを元に、属性値を取得
        /// </summary>
        /// <param name="attribute">XmlAttributeクラス</param>
        /// <param name="throwOnError">エラー発生時のハンドル</param>
        /// <returns>属性値</returns>
        public static string GetAttributeValue(XmlAttribute attribute, bool throwOnError)
        {
            var attributeValue = "";

            try
            {
                if (attribute == null && !throwOnError)
                {
                    return attributeValue;
                }

                // Value is the unescaped text: for an attribute written b="x&amp;y" it is x&y.
                attributeValue = attribute.Value;
            }
            catch
            {
                if (throwOnError)
                {
                    throw;
                }
            }

            return attributeValue;
        }

        /// <summary>
        /// XmlNodeクラスを元に、属性名を使って、属性クラスを取得
        /// </summary>
        /// <param name="node">XmlNodeクラス</param>
        /// <param name="attributeName">属性名</param>
        /// <param name="throwOnError">エラー発生時のハンドル</param>
        /// <returns>XmlAttributeクラス</returns>
        public static XmlAttribute GetAttribute(XmlNode node, string attributeName, bool throwOnError)
        {
            XmlAttribute attribute = null;

            try
            {
                if (node == null && !throwOnError)
                {
                    return attribute;
                }

                // Attributes is null for nodes other than elements, e.g. text or comment nodes,
                // which have no attribute to give.
                attribute = node.Attributes == null ? null : node.Attributes[attributeName];
            }
            catch
            {
                if (throwOnError)
                {
                    throw;
                }
            }

            // The indexer looks up the qualified name and gives null when the attribute is absent,
            // and the filter and count methods above use that null as their test for the
            // attribute's presence.
            return attribute;
        }

        #endregion

        #region Format / Generalize / Escape / Unescape XML

        /// <summary>
        /// XML宣言を削除
        /// </summary>
        /// <param name="xml">XML宣言に対して自分自身</param>
        /// <param name="throwOnError">エラー発生時のハンドル</param>
        /// <returns>自分自身</returns>
        public static string RemoveXmlDeclaration(string xml, bool throwOnError)
        {
            // Parses the text, removes the declaration and writes the document back out; text that
            // does not parse is returned unchanged when throwOnError is false. The output is the
            // document's InnerXml, so besides losing the declaration it drops text before the
            // first '<' and whitespace-only text between elements, and writes empty elements as <b
            // />.
            var modifiedDoc = RemoveXmlDeclaration(GetDocument(xml, throwOnError), throwOnError);

            if (modifiedDoc != null)
            {
                return modifiedDoc.InnerXml;
            }
            else
            {
                return xml;
            }
        }

        /// <summary>
        /// XML宣言を削除
        /// </summary>
        /// <param name="doc">XmlDocumentクラス</param>
        /// <param name="throwOnError">エラー発生時のハンドル</param>
        /// <returns>XmlDocumentクラス</returns>
        public static XmlDocument RemoveXmlDeclaration(XmlDocument doc, bool throwOnError)
        {
            try
            {
                if (doc == null && !throwOnError)
                {
                    return doc;
                }

                // Only the first child is checked, which is enough because an XML declaration can
                // stand only at the very start of a document. The document is changed in place,
                // and the same instance is returned.
                var declaration = doc.FirstChild;

                if (declaration != null && declaration is XmlDeclaration)
                {
                    doc.RemoveChild(declaration);
                }
            }
            catch
            {
                if (throwOnError)
                {
                    throw;
                }
            }

            return doc;
        }

        /// <summary>
        /// XMLの整形処理を行う
        /// </summary>
        /// <param name="xml">整形に対して自分自身</param>
        /// <param name="throwOnError">エラー発生時のハンドル</param>
        /// <returns>整形したXML</returns>
        public static string FormatXml(string xml, bool throwOnError)
        {
            // The overload below does not apply an indentation of 1, so this default output keeps
            // the writer's own indentation of two spaces.
            return FormatXml(xml, 1, throwOnError);
        }

        /// <summary>
        /// XMLの整形処理を行う
        /// </summary>
        /// <param name="xml">整形に対して自分自身</param>
        /// <param name="indentation">インデントの数（２～）</param>
        /// <param name="throwOnError">エラー発生時のハンドル</param>
        /// <returns>整形したXML</returns>
        public static string FormatXml(string xml, int indentation, bool throwOnError)
        {
            var tmpXml = xml;

            try
            {
                var doc = GetDocument(xml, throwOnError);

                // doc is null only when parsing failed with throwOnError false, and the input then
                // comes back unchanged; with throwOnError true GetDocument has already thrown.
                if (doc == null && !throwOnError)
                {
                    return tmpXml;
                }

                var strWriter = new StringWriter();
                var xmlWriter = new XmlTextWriter(strWriter);

                xmlWriter.Formatting = Formatting.Indented;

                // Values of 1 or less keep the default of two spaces, so FormatXml(x, 4) indents
                // by four while FormatXml(x, 0) and FormatXml(x, 1) both indent by two.
                if (indentation > 1)
                {
                    xmlWriter.Indentation = indentation;
                }

                // XmlWriter 作成
                doc.WriteTo(xmlWriter);

                // 表記変更
                tmpXml = strWriter.ToString();

                // 閉じる
                xmlWriter.Close();

                // 閉じる
                strWriter.Close();

                // オブジェクトの破棄
                strWriter.Dispose();
            }
            catch
            {
                if (throwOnError)
                {
                    throw;
                }
            }

            return tmpXml;
        }

        /// <summary>
        /// XMLの整形処理を行う
        /// </summary>
        /// <param name="xml">整形に対して自分自身</param>
        /// <param name="hasSpecialCharacters">特殊記号があるかどうか</param>
        /// <param name="throwOnError">エラー発生時のハンドル</param>
        /// <returns>自分自身</returns>
        private static string FormatXml(string xml, bool hasSpecialCharacters, bool throwOnError)
        {
            // Inserts line breaks by scanning the raw text without parsing it, so it also works on
            // markup that does not load as a document; EscapeXml uses it to build its fallback
            // text. Because xml is edited in place, a failure with throwOnError false returns the
            // edits made up to that point.
            try
            {
                // strPos steps from '>' to '>' up to the last '>' of the string as the loop body
                // leaves it.
                for (int strPos = xml.IndexOf(">") + 1; strPos < xml.LastIndexOf(">"); strPos = xml.IndexOf(">", strPos) + 1)
                {
                    // "<"の場所を＋１
                    var tmpPos = xml.IndexOf("<", strPos) + 1;

                    // Whitespace between a tag and an opening tag is replaced by a line break;
                    // other text is kept. Example: here "<a> <b/>x<c/></a>" becomes
                    // "<a>\r\n<b/>x<c/></a>".
                    if (xml.Substring(tmpPos, 1) != "/" && string.IsNullOrWhiteSpace(xml.Substring(strPos, tmpPos - strPos - 1)))
                    {
                        // Remove followed by Insert replaces the whole whitespace run, so a tag
                        // that had spaces before it starts on a new line with no indentation: "<a>
                        // <b/>" becomes "<a>\r\n<b/>".
                        xml = xml.Remove(strPos, tmpPos - strPos - 1);
                        xml = xml.Insert(strPos, "\r\n");
                    }
                }

                // A closing tag that directly follows another tag moves to its own line:
                // continuing the example above, "<c/></a>" becomes "<c/>\r\n</a>", and an empty
                // pair "<b></b>" becomes "<b>\r\n</b>".
                xml = xml.Replace("></", ">\r\n</");
            }
            catch
            {
                if (throwOnError)
                {
                    throw;
                }
            }

            return xml;
        }

        /// <summary>
        /// XMLの正規化処理を行う
        /// </summary>
        /// <param name="xml">正規化に対して自分自身</param>
        /// <param name="throwOnError">エラー発生時のハンドル</param>
        /// <returns>正規化したXML</returns>
        public static string GeneralizeXml(string xml, bool throwOnError)
        {
            var tmpXml = xml;

            try
            {
                var doc = GetDocument(xml, throwOnError);

                // Input that does not parse is returned as given when throwOnError is false.
                if (doc == null && !throwOnError)
                {
                    return tmpXml;
                }

                // Normalizes by parsing and writing back InnerXml: "  <a>\n  <b/>\n</a>" becomes
                // "<a><b /></a>", as leading and whitespace-only text is dropped.
                tmpXml = doc.InnerXml;
            }
            catch
            {
                if (throwOnError)
                {
                    throw;
                }
            }

            return tmpXml;
        }

        /// <summary>
        /// XMLの特殊文字化処理を行う
        /// </summary>
        /// <param name="xml">特殊文字化に対して自分自身</param>
        /// <param name="lineNumber">行の数</param>
        /// <param name="throwOnError">エラー発生時のハンドル</param>
        /// <returns>特殊文字化したXML</returns>
        private static string EscapeSpecialChars(string xml, int lineNumber, bool throwOnError)
        {
            // Rebuilds the text from a UTF-8 stream line by line, copying the lines before
            // lineNumber and repairing one character on line lineNumber, which
            // EscapeSpecialChars(string, bool) takes from the XmlException. The copied lines are
            // rejoined with "\n", so "\r\n" breaks before the faulty line become "\n".
            var memoryStream = GetMemoryStream(xml, throwOnError);
            var reader = new StreamReader(memoryStream);
            var modifiedXml = "";

            try
            {
                var lineFromNode = "";
                var attributeToEscape = "";

                // ReadLine drops each line's break, so the break is put back after every line.
                for (var i = 0L; i < lineNumber - 1; i++)
                {
                    lineFromNode = reader.ReadLine();

                    modifiedXml += lineFromNode + "\n";
                }

                // XmlException line numbers start at 1, so lineNumber 1 skips the loop and repairs
                // the first line. A line past the end reads as null and makes the match below
                // throw, which gives null or a rethrow.
                lineFromNode = reader.ReadLine();

                // A '&' that already begins a reference, such as an escape written by an earlier
                // pass, is skipped.
                var match = Regex.Match(lineFromNode, "&(?!(amp|lt|gt|quot|apos|#[0-9]+|#x[0-9a-fA-F]+);)");
                // Example: on the line "<a>x & y</a>" the match is the '&' at index 5, which
                // becomes "&amp;".
                var position = match.Success ? match.Index : -1;

                if (position >= 0)
                {
                    attributeToEscape = "&amp;";
                }
                else
                {
                    // With no bare '&', the first '<' after index 0 is escaped, so a line's own
                    // leading '<' is kept: in "<a>1<2</a>" the '<' at index 4 is chosen and the
                    // line becomes "<a>1&lt;2</a>".
                    position = lineFromNode.IndexOf("<", 1);

                    if (position > 0)
                    {
                        attributeToEscape = "&lt;";
                    }
                }

                // If neither character is found, position is -1 and Substring throws; with
                // throwOnError false the method then returns null, as the text cannot be mended.
                lineFromNode = lineFromNode.Substring(0, position) + attributeToEscape + lineFromNode.Substring(position + 1);

                // Only one fault on the line is repaired per pass; the rest of the text is
                // appended unchanged with its own line breaks, and the repaired line always gets a
                // trailing "\n".
                modifiedXml = modifiedXml + lineFromNode + "\n" + reader.ReadToEnd();
            }
            catch
            {
                // null tells the caller that the text could not be mended, which ends the chain of
                // retries.
                modifiedXml = null;
                if (throwOnError)
                {
                    throw;
                }
            }
            finally
            {
                // Closing the reader also closes the memory stream, so the calls on the stream
                // that follow have no further effect.
                reader.Close();
                reader.Dispose();
                memoryStream.Close();
                memoryStream.Dispose();
            }

            return modifiedXml;
        }

        /// <summary>
        /// XMLの特殊文字化処理を行う
        /// </summary>
        /// <param name="xml">特殊文字化に対して自分自身</param>
        /// <param name="throwOnError">エラー発生時のハンドル</param>
        /// <returns>特殊文字化したXML</returns>
        private static XmlDocument EscapeSpecialChars(string xml, bool throwOnError)
        {
            XmlDocument doc;

            try
            {
                // Parses the text as given, without GetDocument's trimming of text before the
                // first '<'. Only an XmlException starts a repair, and other exceptions leave the
                // method whatever throwOnError is. Example: "<r>a & b < c</r>" first fails on the
                // '&', which becomes &amp;; the retry fails on the '<' before " c", which becomes
                // &lt;; the third parse loads "<r>a &amp; b &lt; c</r>".
                doc = new XmlDocument();
                doc.XmlResolver = null;
                doc.LoadXml(xml);
            }
            catch (XmlException e)
            {
                // Escapes one character on the reported line and then retries the whole parse,
                // once per fault, until the text loads; each retry adds a recursion level. Text
                // that no escape mends gives null.
                var escapedXml = EscapeSpecialChars(xml, e.LineNumber, throwOnError);
                doc = escapedXml == null ? null : EscapeSpecialChars(escapedXml, throwOnError);
            }

            return doc;
        }

        /// <summary>
        /// XMLの特殊文字化処理を行う
        /// </summary>
        /// <param name="xml">特殊文字化に対して自分自身</param>
        /// <param name="throwOnError">エラー発生時のハンドル</param>
        /// <returns>特殊文字化したXML</returns>
        public static string EscapeXml(string xml, bool throwOnError)
        {
            return EscapeXml(xml, false, throwOnError);
        }

        /// <summary>
        /// XMLの特殊文字化処理を行う
        /// </summary>
        /// <param name="xml">特殊文字化に対して自分自身</param>
        /// <param name="format">整形するかどうか</param>
        /// <param name="throwOnError">エラー発生時のハンドル</param>
        /// <returns>特殊文字化したXML</returns>
        public static string EscapeXml(string xml, bool format, bool throwOnError)
        {
            // With format set, the fallback is the input broken into lines by the text-only
            // FormatXml, while the escaping itself starts from the original xml; without format
            // the fallback is the input itself.
            var tmpXml = format ? FormatXml(xml, true, throwOnError) : xml;

            try
            {
                var doc = EscapeSpecialChars(xml, throwOnError);

                // doc is null only when some parse error could not be mended and throwOnError is
                // false, and the fallback text is then returned.
                if (doc == null && !throwOnError)
                {
                    return tmpXml;
                }

                // Success returns the document's InnerXml, indented when format is set.
                tmpXml = format ? FormatXml(doc.InnerXml, throwOnError) : doc.InnerXml;
            }
            catch
            {
                if (throwOnError)
                {
                    throw;
                }
            }

            return tmpXml;
        }

        /// <summary>
        /// XMLの特殊文字戻し処理を行う
        /// </summary>
        /// <param name="xml">特殊文字戻しに対して自分自身</param>
        /// <param name="throwOnError">エラー発生時のハンドル</param>
        /// <returns>特殊文字戻しをしたXML</returns>
        public static string UnescapeXml(string xml, bool throwOnError)
        {
            return UnescapeXml(xml, false, throwOnError);
        }

        /// <summary>
        /// XMLの特殊文字戻し処理を行う
        /// </summary>
        /// <param name="xml">特殊文字戻しに対して自分自身</param>
        /// <param name="format">整形するかどうか</param>
        /// <param name="throwOnError">エラー発生時のハンドル</param>
        /// <returns>特殊文字戻しをしたXML</returns>
        public static string UnescapeXml(string xml, bool format, bool throwOnError)
        {
            // With format set, the text is first indented by the parsing FormatXml, which needs
            // well-formed input; input that does not parse is unescaped as given when throwOnError
            // is false.
            var tmpXml = format ? FormatXml(xml, throwOnError) : xml;

            try
            {
                // &lt; is replaced before &amp;, so "&amp;lt;" becomes "&lt;"; no other entities
                // are decoded.
                if (tmpXml.Contains("&lt;"))
                {
                    // Example: "a &lt; b &amp;&amp; c" becomes "a < b && c".
                    tmpXml = tmpXml.Replace("&lt;", "<");
                }

                if (tmpXml.Contains("&amp;"))
                {
                    tmpXml = tmpXml.Replace("&amp;", "&");
                }
            }
            catch
            {
                if (throwOnError)
                {
                    throw;
                }
            }

            return tmpXml;
        }

        #endregion

        #region Stream Read (string)

        /// <summary>
        /// StreamReaderを元に、XMLを取得
        /// </summary>
        /// <param name="stream">Streamクラス</param>
        /// <param name="throwOnError">エラー発生時のハンドル</param>
        /// <returns>XML</returns>
        private static string ReadStreamToEnd(Stream stream, bool throwOnError)
        {
            var xml = "";

            try
            {
                // The reader starts at the stream's current position, skips a byte order mark, and
                // decodes as UTF-8 unless such a mark names another encoding. Closing the reader
                // also closes the caller's stream, which cannot be used afterwards.
                var reader = new StreamReader(stream, Encoding.UTF8);

                xml = reader.ReadToEnd();

                reader.Close();
                reader.Dispose();
            }
            catch
            {
                if (throwOnError)
                {
                    throw;
                }
            }

            return xml;
        }

        /// <summary>
        /// StreamReaderを元に、バイトリードで、１バイトずつ処理した後、XMLを取得
        /// </summary>
        /// <param name="stream">Streamクラス</param>
        /// <param name="throwOnError">エラー発生時のハンドル</param>
        /// <returns>XML</returns>
        private static string ReadStreamToByte(System.IO.Stream stream, bool throwOnError)
        {
            var xml = "";

            try
            {
                // Needs a stream that reports Length; that many bytes are read one ReadByte call
                // at a time, counted from the stream's current position.
                var length = stream.Length;

                var bytes = new byte[length];

                int count = 0;

                while (count < length)
                {
                    bytes[count++] = (byte)stream.ReadByte();
                }

                // GetString decodes the bytes as UTF-8 and, unlike the StreamReader path, keeps a
                // leading byte order mark as a U+FEFF character; GetDocument's cut at the first
                // '<' removes it again.
                xml = Encoding.UTF8.GetString(bytes);

                // Like the StreamReader path, this closes the caller's stream after a successful
                // read.
                stream.Close();
                stream.Dispose();
            }
            catch
            {
                if (throwOnError)
                {
                    throw;
                }
            }

            return xml;
        }

        /// <summary>
        /// StreamReaderを元に、バイトリードで、１バイトずつ処理した後、XMLを取得
        /// </summary>
        /// <param name="stream">Streamクラス</param>
        /// <param name="throwOnError">エラー発生時のハンドル</param>
        /// <returns>XML</returns>
        public static string ReadStream(Stream stream, bool throwOnError)
        {
            return ReadStream(stream, false, throwOnError);
        }

        /// <summary>
        /// StreamReaderを元に、バイトリードで、１バイトずつ処理した後、XMLを取得
        /// </summary>
        /// <param name="stream">Streamクラス</param>
        /// <param name="readByteByByte">バイトリードで、１バイトずつ処理するかどうか</param>
        /// <param name="throwOnError">エラー発生時のハンドル</param>
        /// <returns>XML</returns>
        public static string ReadStream(Stream stream, bool readByteByByte, bool throwOnError)
        {
            // Either path reads the stream from its current position and closes it after a
            // successful read.
            if (!readByteByByte)
            {
                return ReadStreamToEnd(stream, throwOnError);
            }
            else
            {
                return ReadStreamToByte(stream, throwOnError);
            }
        }

        /// <summary>
        /// XMLを元に、MemoryStreamを取得
        /// </summary>
        /// <param name="xml">XML</param>
        /// <param name="throwOnError">エラー発生時のハンドル</param>
        /// <returns>MemoryStreamクラス</returns>
        public static MemoryStream GetMemoryStream(string xml, bool throwOnError)
        {
            MemoryStream stream = null;

            try
            {
                // GetBytes writes no byte order mark; the new stream starts at position 0, stays
                // open and belongs to the caller. A null xml makes GetBytes throw, which gives
                // null or a rethrow.
                stream = new MemoryStream(Encoding.UTF8.GetBytes(xml));
            }
            catch
            {
                if (throwOnError)
                {
                    throw;
                }
            }

            return stream;
        }

        /// <summary>
        /// StreamReaderを元に、XMLを取得
        /// </summary>
        /// <param name="memoryStream">MemoryStreamクラス</param>
        /// <param name="throwOnError">エラー発生時のハンドル</param>
        /// <returns>XML</returns>
        public static string ReadMemoryStream(MemoryStream memoryStream, bool throwOnError)
        {
            return ReadMemoryStream(memoryStream, false, throwOnError);
        }

        /// <summary>
        /// StreamReaderを元に、XMLを取得
        /// </summary>
        /// <param name="memoryStream">MemoryStreamクラス</param>
        /// <param name="readByteByByte">バイトリードで、１バイトずつ処理するかどうか</param>
        /// <param name="throwOnError">エラー発生時のハンドル</param>
        /// <returns>XML</returns>
        public static string ReadMemoryStream(MemoryStream memoryStream, bool readByteByByte, bool throwOnError)
        {
            if (!readByteByByte)
            {
                return ReadStreamToEnd(memoryStream, throwOnError);
            }
            else
            {
                return ReadStreamToByte(memoryStream, throwOnError);
            }
        }

        /// <summary>
        /// XMLを元に、XmlStringReaderを取得
        /// </summary>
        /// <param name="xml">XML</param>
        /// <param name="throwOnError">エラー発生時のハンドル</param>
        /// <returns>StringReaderクラス</returns>
        public static StringReader GetStringReader(string xml, bool throwOnError)
        {
            StringReader reader = null;

            try
            {
                // A null xml makes the constructor throw, which gives null or a rethrow; the
                // returned reader belongs to the caller.
                reader = new StringReader(xml);
            }
            catch
            {
                if (throwOnError)
                {
                    throw;
                }
            }

            return reader;
        }

        /// <summary>
        /// StringReaderを元に、処理した後、XMLを取得
        /// </summary>
        /// <param name="reader">StringReaderクラス</param>
        /// <param name="throwOnError">エラー発生時のハンドル</param>
        /// <returns>XML</returns>
        public static string ReadStringReader(StringReader reader, bool throwOnError)
        {
            var xml = "";

            try
            {
                // Reads from the reader's current position to its end and leaves the reader open.
                xml = reader.ReadToEnd();
            }
            catch
            {
                if (throwOnError)
                {
                    throw;
                }
            }

            return xml;
        }

        /// <summary>
        /// XMLを元に、XmlReaderを取得
        /// </summary>
        /// <param name="xml">XML</param>
        /// <param name="throwOnError">エラー発生時のハンドル</param>
        /// <returns>XmlReaderクラス</returns>
        public static XmlReader GetXmlReader(string xml, bool throwOnError)
        {
            XmlReader reader = null;

            try
            {
                // Default reader settings apply, and they reject a document type declaration. When
                // GetStringReader has returned null, XmlReader.Create throws, so the result is
                // null or a rethrow.
                reader = XmlReader.Create(GetStringReader(xml, throwOnError));
            }
            catch
            {
                if (throwOnError)
                {
                    throw;
                }
            }

            return reader;
        }

        /// <summary>
        /// StreamReaderを元に、XMLを取得
        /// </summary>
        /// <param name="reader">Xmlクラス</param>
        /// <param name="throwOnError">エラー発生時のハンドル</param>
        /// <returns>XML</returns>
        public static string ReadXmlReader(XmlReader reader, bool throwOnError)
        {
            var xml = "";

            try
            {
                var doc = new XmlDocument();
                // Returns the markup written back from the loaded document rather than the raw
                // text, so whitespace-only text between elements is dropped; the reader is left at
                // its end.
                doc.Load(reader);

                xml = doc.InnerXml;
            }
            catch
            {
                if (throwOnError)
                {
                    throw;
                }
            }

            return xml;
        }

        #endregion

        #region File Read (string)

        /// <summary>
        /// XMLファイルからXMLを取得
        /// </summary>
        /// <param name="file">XMLファイル名</param>
        /// <param name="throwOnError">エラー発生時のハンドル</param>
        /// <returns>XML</returns>
        public static string ReadFile(String file, bool throwOnError)
        {
            var xml = ReadFile(file, false, throwOnError);

            return xml;
        }

        /// <summary>
        /// XMLファイルからXMLを取得
        /// </summary>
        /// <param name="file">XMLファイル名</param>
        /// <param name="readByteByByte">バイトリードで、１バイトずつ処理するかどうか</param>
        /// <param name="throwOnError">エラー発生時のハンドル</param>
        /// <returns>XML</returns>
        public static string ReadFile(String file, bool readByteByByte, bool throwOnError)
        {
            // FileMode.Open needs an existing file, and after a successful read the chosen path
            // closes this FileStream.
            var stream = new FileStream(file, FileMode.Open, FileAccess.Read);

            if (!readByteByByte)
            {
                return ReadStreamToEnd(stream, throwOnError);
            }
            else
            {
                return ReadStreamToByte(stream, throwOnError);
            }
        }

        #endregion

        #region File Write

        /// <summary>
        /// XMLをXMLファイルに書込む
        /// </summary>
        /// <param name="xml">XMLに対して自分自身</param>
        /// <param name="file">XMLファイル名</param>
        /// <param name="throwOnError">エラー発生時のハンドル</param>
        /// <returns>XMLをXMLファイルに書込んだかどうか</returns>
        public static bool WriteFile(string xml, string file, bool throwOnError)
        {
            var result = false;

            try
            {
                // FileMode.Create makes the file or truncates an existing one, so earlier contents
                // are replaced entirely.
                var stream = new FileStream(file, FileMode.Create, FileAccess.ReadWrite);

                // StreamWriter's default encoding is UTF-8 without a byte order mark, whatever
                // encoding the xml's own declaration names, and closing the writer closes the file
                // stream too.
                var writer = new StreamWriter(stream);

                writer.Write(xml);

                writer.Close();
                writer.Dispose();

                // Set after Close, so a failed flush on Close leaves it false.
                result = true;
            }
            catch
            {
                if (throwOnError)
                {
                    throw;
                }
            }

            return result;
        }

        #endregion

        /// <summary>
        /// XMLファイル名が存在するかを調べる
        /// </summary>
        /// <param name="file">XMLファイル名</param>
        /// <param name="throwOnError">エラー発生時のハンドル</param>
        /// <returns>存在するかどうか</returns>
        public static bool SearchFile(string file, bool throwOnError)
        {
            var result = false;

            try
            {
                // The FileInfo constructor throws on a null, empty or malformed path, which gives
                // false or a rethrow; Exists itself reports false for a directory or an
                // unreachable path instead of throwing.
                var fileInfo = new FileInfo(file);

                result = fileInfo.Exists;
            }
            catch
            {
                if (throwOnError)
                {
                    throw;
                }
            }

            return result;
        }

        /// <summary>
        /// オブジェクトを XML 形式にシリアル化
        /// </summary>
        /// <typeparam name="T">Generic Type</typeparam>
        /// <param name="obj">シリアル化に対して自分のオブジェクト</param>
        /// <param name="throwOnError">エラー発生時のハンドル</param>
        /// <returns>XML</returns>
        public static string Serialize<T>(T obj, bool throwOnError)
        {
            var xml = "";

            try
            {
                var memoryStream = new MemoryStream();
                var xmlTextWriter = new XmlTextWriter(memoryStream, Encoding.UTF8);
                // A new XmlSerializer is built for T on each call; a type that XmlSerializer
                // cannot handle, such as one with no public parameterless constructor, makes this
                // line throw.
                var serializer = new System.Xml.Serialization.XmlSerializer(typeof(T));

                serializer.Serialize(xmlTextWriter, obj);

                // Rewinds so that ReadMemoryStream reads from the start of the bytes the
                // serializer wrote.
                memoryStream.Seek(0, SeekOrigin.Begin);

                xml = ReadMemoryStream(memoryStream, throwOnError);

                // ReadMemoryStreamとReadStreamを使ったら、memoryStreamは既にCloseされて、Closeの必要がない。
                memoryStream.Close();
                memoryStream.Dispose();
            }
            catch
            {
                if (throwOnError)
                {
                    throw;
                }
            }

            return xml;
        }

        /// <summary>
        /// XMLをオブジェクトに再構築
        /// </summary>
        /// <typeparam name="T">Generic Type</typeparam>
        /// <param name="xml">XMLに対して自分自身</param>
        /// <param name="throwOnError">エラー発生時のハンドル</param>
        /// <returns>オブジェクト</returns>
        public static T Deserialize<T>(string xml, bool throwOnError)
        {
            // On failure with throwOnError false the result stays default(T): null for reference
            // types, 0 or false for simple value types.
            T obj = default(T);

            try
            {
                // When GetMemoryStream returns null because xml is null and throwOnError is false,
                // the Seek below throws and the method returns default(T).
                var memoryStream = GetMemoryStream(xml, throwOnError);
                var serializer = new System.Xml.Serialization.XmlSerializer(typeof(T));

                memoryStream.Seek(0, SeekOrigin.Begin);

                obj = (T)serializer.Deserialize(memoryStream);

                memoryStream.Close();
                memoryStream.Dispose();
            }
            catch
            {
                if (throwOnError)
                {
                    throw;
                }
            }

            return obj;
        }
    }
}
