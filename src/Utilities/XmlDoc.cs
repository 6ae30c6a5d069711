using System.Xml;

namespace Evveto.Formativ.Utilities
{
    /// <summary>
    /// Creates the XML documents that the cleaner works with.
    /// </summary>
    public static class XmlDoc
    {
        /// <summary>
        /// Returns a new, empty XML document.
        /// </summary>
        public static XmlDocument Instance()
        {
            return new XmlDocument();
        }
    }
}
