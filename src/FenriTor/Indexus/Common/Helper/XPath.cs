using System.Xml;

namespace FenriTor.Indexus.Common.Helper {
	/// <summary>
	/// Reads values out of a converted page.
	/// </summary>
	public class XPath {
		/// <summary>
		/// The text of the first node the expression selects, or its markup when asked for;
		/// "" when nothing matches.
		/// </summary>
		public string RunXPathExpressionText(XmlDocument doc, string xpath, bool markup) {
			return RunXPathExpressionText(doc, xpath, markup, 1);
		}

		/// <summary>
		/// The text, or the markup, of the node at the given position (from 1) among those the
		/// expression selects; "" when there is none.
		/// </summary>
		public string RunXPathExpressionText(XmlDocument doc, string xpath, bool markup, int position) {
			XmlNodeList nodes = doc.SelectNodes(xpath);
			if (nodes.Count < position)
				return string.Empty;
			XmlNode node = nodes[position - 1];
			return markup ? node.OuterXml : node.Value ?? node.InnerText;
		}
	}
}
