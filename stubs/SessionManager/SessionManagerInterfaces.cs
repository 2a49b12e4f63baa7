// Stand-ins for the session manager's interfaces, which are outside RepairPlugins: only the
// members that RepairPlugins uses.
using System.Collections.Generic;

using torneTec.SessionManagerInterfaces.Enums;

namespace torneTec.SessionManagerInterfaces
{
    public interface ISessionManager
    {
        IEnumerable<IInstallationSet> InstallationSets { get; }

        void Initialize();
    }

    public interface IInstallationSet
    {
        InstallationSetKind Type { get; }

        string RootDirectory { get; }
    }
}

namespace torneTec.SessionManagerInterfaces.Enums
{
    public enum InstallationSetKind
    {
        Standard,
        Custom
    }
}
