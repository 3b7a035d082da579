/*
 * Adds or updates a named XML element, with optional syntax and xml:space attributes.
 */
using System.Xml;
using Contracts;
namespace JobModifier
{
	internal static class XmlNodeExtensions
	{
		public static void AddOrModifyXcptNode(this XmlNode destinationNode, string name, string innerValue, Syntax? syntaxValue = null, bool preserveSpaces = false, bool addIfExists = false)
		{
			// The //name query searches the whole owning document, so a match outside
			// destinationNode is modified in place. addIfExists forces a new child regardless.
			XmlNode xmlNode = destinationNode.SelectSingleNode("//" + name);
			if (addIfExists || xmlNode == null)
			{
				xmlNode = destinationNode.OwnerDocument.CreateElement(name);
				destinationNode.AppendChild(xmlNode);
			}
			// A null innerValue leaves any existing text unchanged.
			if (innerValue != null)
			{
				xmlNode.InnerText = innerValue;
			}
			AddOrModifyAttributes(xmlNode, syntaxValue, preserveSpaces);
		}

		private static void AddOrModifyAttributes(XmlNode node, Syntax? syntaxValue, bool preserveSpaces)
		{
			AddOrModifyAttribute(node, "syntax", syntaxValue?.ToXmlString());
			AddOrModifyAttribute(node, "space", preserveSpaces ? "preserve" : null, decorateWithNamespace: true);
		}

		private static void AddOrModifyAttribute(XmlNode node, string attributeName, string value, bool decorateWithNamespace = false)
		{
			if (value != null)
			{
				XmlAttribute xmlAttribute = (decorateWithNamespace ? node.OwnerDocument.CreateAttribute("xml", attributeName, "http://www.w3.org/XML/1998/namespace") : node.OwnerDocument.CreateAttribute(attributeName));
				xmlAttribute.Value = value;
				// Append replaces an attribute of the same name. A null value leaves an existing
				// attribute in place, so a false preserveSpaces keeps an earlier xml:space.
				node.Attributes.Append(xmlAttribute);
			}
		}

		public static string ToXmlString(this Syntax syntax)
		{
			// Relies on enum order: members from Name to Enum give their lowercase name and
			// OneSetOf gives 1setOf. Any other value gives "", which is non-null and is still
			// written as syntax="".
			if (syntax >= Syntax.Name && syntax <= Syntax.Enum)
			{
				return syntax.ToString().ToLowerInvariant();
			}
			return syntax == Syntax.OneSetOf ? "1setOf" : string.Empty;
		}
	}
}
