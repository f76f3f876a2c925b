using System;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Xml;

namespace ZendaBex
{
    /// <summary>
    /// Structure that represents a single firewall port from the ZENRILIA firewall role XML file.
    ///
    /// &lt;send comment="NTP" number="123" protocol="udp" direction="outbound" /&gt;
    /// &lt;lookup comment="NTP" type="service" number="123" protocol="udp" /&gt;
    /// &lt;receive comment="SNMP" number="161" protocol="udp" direction="inbound" /&gt;
    /// </summary>
    public class FirewallPort
    {
        private const string ROLEDEF_DIRECTION = "direction";
        private const string ROLEDEF_INBOUND = "inbound";
        private const string ROLEDEF_NUMBER = "number";
        private const string ROLEDEF_PROTOCOL = "protocol";
        private const string ROLEDEF_TCP = "tcp";
        public readonly bool isInbound;
        public readonly bool isTCP;
        public readonly int number;
        /// <summary>
        /// The number, direction and protocol attributes must all be present; a missing one makes
        /// GetNamedItem return null and the constructor throws. A non-numeric number also throws.
        /// </summary>
        public FirewallPort(XmlNode node)
        {
            number = Int32.Parse(node.Attributes.GetNamedItem(ROLEDEF_NUMBER).Value);
            // The comparison ignores case, and any direction other than inbound counts as
            // outbound.
            isInbound = ROLEDEF_INBOUND.Equals(node.Attributes.GetNamedItem(ROLEDEF_DIRECTION).Value, StringComparison.OrdinalIgnoreCase);
            isTCP = ROLEDEF_TCP.Equals(node.Attributes.GetNamedItem(ROLEDEF_PROTOCOL).Value, StringComparison.OrdinalIgnoreCase);
        }
    }
}
