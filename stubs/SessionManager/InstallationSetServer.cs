// Stand-in for the session manager's installation set server, which is outside RepairPlugins:
// Initialize reads the installed installation sets from InstallationSets.xml in common
// application data; a missing file means no installation sets.
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Linq;

using torneTec.SessionManagerInterfaces;
using torneTec.SessionManagerInterfaces.Enums;

namespace torneTec.SessionManager
{
    public class InstallationSetServer : ISessionManager
    {
        private readonly List<IInstallationSet> installationSets = new List<IInstallationSet>();

        public IEnumerable<IInstallationSet> InstallationSets
        {
            get { return this.installationSets; }
        }

        public void Initialize()
        {
            this.installationSets.Clear();
            string file = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\torneTec\SessionManager\InstallationSets.xml";
            if (File.Exists(file))
            {
                foreach (XElement item in XElement.Load(file).Elements("InstallationSet"))
                {
                    InstallationSetKind type = (InstallationSetKind)Enum.Parse(typeof(InstallationSetKind), item.Attribute("Type").Value);
                    this.installationSets.Add(new InstallationSet(type, item.Attribute("RootDirectory").Value));
                }
            }
        }

        private class InstallationSet : IInstallationSet
        {
            internal InstallationSet(InstallationSetKind type, string rootDirectory)
            {
                this.Type = type;
                this.RootDirectory = rootDirectory;
            }

            public InstallationSetKind Type { get; private set; }

            public string RootDirectory { get; private set; }
        }
    }
}
