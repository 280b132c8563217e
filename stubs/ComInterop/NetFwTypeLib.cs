// STAND-IN: declarations of the Windows Firewall COM interfaces (NetFwTypeLib) that ElviRex uses, for builds off
// Windows, where the type library can't be had.  Nothing implements them: off Windows Type.GetTypeFromProgID
// fails before any is reached, and the firewall state stays unknown.
namespace NetFwTypeLib
{
    public interface INetFwMgr
    {
        INetFwPolicy LocalPolicy { get; }
    }

    public interface INetFwPolicy
    {
        INetFwProfile CurrentProfile { get; }
    }

    public interface INetFwProfile
    {
        bool FirewallEnabled { get; }
    }
}
