// Stand-in for Microsoft's MSXML 6.0 COM parser (MSXML2), which exists only on Windows.
// It holds only the members that FmlCleaner uses, and hands the parsing to System.Xml.
using System;
using System.Collections;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

namespace MSXML2
{
    /// <summary>
    /// A DOM document that loads a file and reports the first error that stopped the load.
    /// </summary>
    public interface DOMDocument60
    {
        /// <summary>
        /// Whether load returns before parsing ends. Loads here always end before load returns.
        /// </summary>
        bool async { get; set; }

        /// <summary>
        /// Whether external resources are fetched. Nothing external is fetched here.
        /// </summary>
        bool resolveExternals { get; set; }

        /// <summary>
        /// Whether the document is validated while it is parsed. Kept only; loads here check well-formedness alone.
        /// </summary>
        bool validateOnParse { get; set; }

        /// <summary>
        /// The error of the last load; its errorCode is 0 after a good load.
        /// </summary>
        IXMLDOMParseError parseError { get; }

        /// <summary>
        /// The loaded document, serialised.
        /// </summary>
        string xml { get; }

        /// <summary>
        /// Loads the file. Returns false, and leaves the document empty, when it cannot be loaded.
        /// </summary>
        bool load(string path);

        /// <summary>
        /// The nodes of the loaded document that the XPath selects.
        /// </summary>
        IXMLDOMNodeList selectNodes(string xpath);
    }

    /// <summary>
    /// Why, and where, a load failed.
    /// </summary>
    public interface IXMLDOMParseError
    {
        /// <summary>
        /// 0 when there was no error.
        /// </summary>
        int errorCode { get; }

        /// <summary>
        /// 1-based line of the error, or 0 when none is known.
        /// </summary>
        int line { get; }

        /// <summary>
        /// 1-based column of the error, or 0 when none is known.
        /// </summary>
        int linepos { get; }

        /// <summary>
        /// Description of the error.
        /// </summary>
        string reason { get; }
    }

    /// <summary>
    /// A list of nodes, for foreach.
    /// </summary>
    public interface IXMLDOMNodeList : IEnumerable
    {
    }

    /// <summary>
    /// A node of a loaded document.
    /// </summary>
    public interface IXMLDOMNode
    {
        /// <summary>
        /// The attributes of an element.
        /// </summary>
        IXMLDOMNodeList attributes { get; }

        /// <summary>
        /// The node's name.
        /// </summary>
        string nodeName { get; }

        /// <summary>
        /// The node's value; setting it changes the loaded document.
        /// </summary>
        object nodeValue { get; set; }
    }

    /// <summary>
    /// A DOM document that parses with System.Xml.
    /// </summary>
    public class DOMDocument60Class : DOMDocument60
    {
        // The encoding a file declares, read from its first bytes, after an optional UTF-8 byte order mark.
        private static readonly Regex DeclaredEncoding = new Regex("^(?:\xEF\xBB\xBF)?<\\?xml\\s[^>]*?encoding\\s*=\\s*[\"']([^\"']*)[\"']");
        private static readonly Regex CharacterReference = new Regex("&#x?[0-9a-fA-F]+;");
        private static readonly XmlReaderSettings ReaderSettings = new XmlReaderSettings
        {
            CheckCharacters = true,
            DtdProcessing = DtdProcessing.Prohibit,
            XmlResolver = null
        };

        private XmlDocument document = NewDocument();
        private IXMLDOMParseError error = new ParseError(0, 0, 0, string.Empty);

        static DOMDocument60Class()
        {
            // Code page encodings such as windows-1252, which Windows reads without this.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        }

        /// <inheritdoc/>
        public bool async { get; set; }

        /// <inheritdoc/>
        public bool resolveExternals { get; set; }

        /// <inheritdoc/>
        public bool validateOnParse { get; set; }

        /// <inheritdoc/>
        public IXMLDOMParseError parseError
        {
            get { return this.error; }
        }

        /// <inheritdoc/>
        public string xml
        {
            get { return this.document.OuterXml; }
        }

        /// <inheritdoc/>
        public bool load(string path)
        {
            this.document = NewDocument();
            string text = string.Empty;
            try
            {
                text = ReadText(path);
                using (XmlReader reader = XmlReader.Create(new StringReader(text), ReaderSettings))
                {
                    this.document.Load(reader);
                }
                this.error = new ParseError(0, 0, 0, string.Empty);
                return true;
            }
            catch (Exception ex)
            {
                XmlException xmlError = ex as XmlException;
                int line = xmlError == null ? 0 : xmlError.LineNumber;
                int linepos = xmlError == null ? 0 : xmlError.LinePosition;
                if (line > 0)
                {
                    // System.Xml points at the first digit of a character reference; the column of
                    // its closing ';' is reported instead.
                    string lineText = text.Replace("\r\n", "\n").Split('\n', '\r')[line - 1];
                    foreach (Match reference in CharacterReference.Matches(lineText))
                    {
                        if (reference.Index < linepos && linepos <= reference.Index + reference.Length)
                        {
                            linepos = reference.Index + reference.Length;
                        }
                    }
                }
                this.document = NewDocument();
                this.error = new ParseError(ex.HResult, line, linepos, ex.Message);
                return false;
            }
        }

        /// <inheritdoc/>
        public IXMLDOMNodeList selectNodes(string xpath)
        {
            return new NodeList(this.document.SelectNodes(xpath));
        }

        private static XmlDocument NewDocument()
        {
            return new XmlDocument { PreserveWhitespace = true };
        }

        // Reads the file in the encoding it declares, or in UTF-8; a byte order mark overrides both.
        private static string ReadText(string path)
        {
            byte[] bytes = File.ReadAllBytes(path);
            Encoding encoding = Encoding.UTF8;
            Match declared = DeclaredEncoding.Match(Encoding.Latin1.GetString(bytes));
            if (declared.Success)
            {
                try
                {
                    encoding = Encoding.GetEncoding(declared.Groups[1].Value);
                }
                catch (ArgumentException)
                {
                    throw new XmlException("System does not support the specified encoding.", null, 1, declared.Groups[1].Index + 1);
                }
            }
            using (StreamReader reader = new StreamReader(new MemoryStream(bytes), encoding, true))
            {
                return reader.ReadToEnd();
            }
        }

        private sealed class ParseError : IXMLDOMParseError
        {
            public ParseError(int errorCode, int line, int linepos, string reason)
            {
                this.errorCode = errorCode;
                this.line = line;
                this.linepos = linepos;
                this.reason = reason;
            }

            public int errorCode { get; private set; }

            public int line { get; private set; }

            public int linepos { get; private set; }

            public string reason { get; private set; }
        }

        private sealed class NodeList : IXMLDOMNodeList
        {
            private readonly IEnumerable nodes;

            public NodeList(IEnumerable nodes)
            {
                this.nodes = nodes;
            }

            public IEnumerator GetEnumerator()
            {
                foreach (XmlNode node in this.nodes)
                {
                    yield return new Node(node);
                }
            }
        }

        private sealed class Node : IXMLDOMNode
        {
            private readonly XmlNode node;

            public Node(XmlNode node)
            {
                this.node = node;
            }

            public IXMLDOMNodeList attributes
            {
                get { return new NodeList(this.node.Attributes); }
            }

            public string nodeName
            {
                get { return this.node.Name; }
            }

            public object nodeValue
            {
                get { return this.node.Value; }
                set { this.node.Value = (string)value; }
            }
        }
    }
}
