// Stand-in for the Windows Firewall COM type library (NetFwTypeLib, HNetCfg.FwPolicy2 and
// HNetCfg.FWRule): the types that 003's Firewall class uses, so that it compiles. Types only, with
// no COM identity: the firewall is part of Windows, and no ProgID for it is registered on this
// machine. On Windows the module is built against the system's NetFwTypeLib interop instead.
namespace NetFwTypeLib
{
    public enum NET_FW_IP_PROTOCOL_
    {
        NET_FW_IP_PROTOCOL_TCP = 6,
        NET_FW_IP_PROTOCOL_UDP = 17,
        NET_FW_IP_PROTOCOL_ANY = 256
    }

    public enum NET_FW_ACTION_
    {
        NET_FW_ACTION_ALLOW = 1
    }

    public enum NET_FW_RULE_DIRECTION_
    {
        NET_FW_RULE_DIR_IN = 1
    }

    /// <summary>
    /// One firewall rule.
    /// </summary>
    public interface INetFwRule
    {
        string Name { get; set; }
        string ApplicationName { get; set; }
        NET_FW_ACTION_ Action { get; set; }
        NET_FW_RULE_DIRECTION_ Direction { get; set; }
        bool Enabled { get; set; }
        int Protocol { get; set; }
        int Profiles { get; set; }
        string Grouping { get; set; }
        string LocalPorts { get; set; }
    }

    /// <summary>
    /// The rules of a policy. Item and Remove throw System.IO.FileNotFoundException for a name
    /// that no rule has.
    /// </summary>
    public interface INetFwRules
    {
        void Add(INetFwRule rule);
        void Remove(string name);
        INetFwRule Item(string name);
    }

    /// <summary>
    /// The firewall policy of the host.
    /// </summary>
    public interface INetFwPolicy2
    {
        INetFwRules Rules { get; }
    }
}
