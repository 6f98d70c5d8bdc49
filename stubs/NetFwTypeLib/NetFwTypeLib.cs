// Stand-in for the interop assembly of the Windows Firewall COM type library (NetFwTypeLib),
// which no package registry serves: only the interfaces, members and enum values that
// InstallScript.Open uses. Nothing implements them here; on Windows the COM classes do.
namespace NetFwTypeLib
{
    public enum NET_FW_SCOPE_
    {
        NET_FW_SCOPE_ALL = 0
    }

    public enum NET_FW_IP_PROTOCOL_
    {
        NET_FW_IP_PROTOCOL_TCP = 6
    }

    public interface INetFwOpenPort
    {
        NET_FW_SCOPE_ Scope { get; set; }
        bool Enabled { get; set; }
        string Name { get; set; }
        int Port { get; set; }
        NET_FW_IP_PROTOCOL_ Protocol { get; set; }
    }

    public interface INetFwOpenPorts
    {
        void Add(INetFwOpenPort port);
    }

    public interface INetFwProfile
    {
        INetFwOpenPorts GloballyOpenPorts { get; }
    }

    public interface INetFwPolicy
    {
        INetFwProfile CurrentProfile { get; }
    }

    public interface INetFwMgr
    {
        INetFwPolicy LocalPolicy { get; }
    }
}
