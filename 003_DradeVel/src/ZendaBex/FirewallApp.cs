/*
 * Reads a rule's name and direction from an XML node's attributes; isInbound is true only for
 * "inbound" in any letter case. If either attribute is missing, the constructor throws.
 */
using System;
using System.Xml;

namespace ZendaBex
{
	public class FirewallApp
	{
		private const String ROLEDEF_DIRECTION = "direction";
		private const String ROLEDEF_INBOUND = "inbound";
		private const String ROLEDEF_NAME = "name";

		public readonly bool isInbound;
		public readonly string name;

		public FirewallApp(XmlNode node)
		{
			name = node.Attributes.GetNamedItem(ROLEDEF_NAME).Value;
			isInbound = ROLEDEF_INBOUND.Equals(
				node.Attributes.GetNamedItem(ROLEDEF_DIRECTION).Value, StringComparison.OrdinalIgnoreCase);
		}
	}
}
