// STAND-IN: declarations of the Windows Update Agent COM interfaces (WUApiLib) that ElviRex uses, for builds off
// Windows, where the type library can't be had.  Nothing implements them: off Windows Type.GetTypeFromProgID
// fails before any is reached, and ElviRex reports that error in windows_updates.
using System.Collections;

namespace WUApiLib
{
    public interface UpdateSession
    {
        IUpdateSearcher CreateUpdateSearcher();
    }

    public interface IUpdateSearcher
    {
        bool Online { get; set; }
        ISearchResult Search(string criteria);
    }

    public interface ISearchResult
    {
        IEnumerable Updates { get; }
    }

    public interface IUpdate
    {
        string Title { get; }
        bool AutoSelectOnWebSites { get; }
        IUpdateIdentity Identity { get; }
    }

    public interface IUpdateIdentity
    {
        string UpdateID { get; }
    }
}
