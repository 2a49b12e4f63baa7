/*
 * Each case builds fake installation sets in its own temp root and describes them in the two
 * shared XML files, then runs the exe through Run and checks its exit code, its standard output
 * and the bytes left on disk. Plugin writes a plugin file under root/name. Sets lists root/name
 * with a kind in InstallationSets.xml, and Custom names root/name in CustomInstallationSets.xml. A
 * case calls these before Run, and Dispose removes the XML files and the root afterwards.
 */
using System.Diagnostics;
using System.Reflection;
using Xunit;

namespace torneTec.SessionManager.RepairPlugins.Tests
{
    /// <summary>
    /// Starts RepairPlugins.exe under Mono as a user does, one process a case, since Program keeps
    /// its state in statics. The cases share the XML files under /usr/share/torneTec
    /// (CommonApplicationData under Mono), so they stay in this one class and run one at a time.
    /// </summary>
    public sealed class RepairPluginsTests : IDisposable
    {
        /// <summary>
        /// This is the list of named custom sets that the exe reads; a case may change or delete
        /// it.
        /// </summary>
        private const string CustomXml = "/usr/share/torneTec/CustomInstallationSets/CustomInstallationSets.xml";
        /// <summary>
        /// This is the file the InstallationSetServer stub reads from CommonApplicationData.
        /// </summary>
        private const string SetsXml = "/usr/share/torneTec/SessionManager/InstallationSets.xml";
        /// <summary>
        /// The exe prints this when no plugin qualifies, so it also shows that a replaced plugin no
        /// longer counts as old.
        /// </summary>
        private const string NothingToReplace = "There are no files to be replaced.";

        /// <summary>
        /// Single in Metadata throws unless exactly one assembly attribute carries the key, so a
        /// missing build value fails fast.
        /// </summary>
        private static readonly string Exe = Metadata("RepairPluginsExe");
        /// <summary>
        /// These bytes are what the exe writes over an old plugin, and a plugin holding them is
        /// treated as current, not old.
        /// </summary>
        private static readonly byte[] Placeholder = File.ReadAllBytes(Metadata("Placeholder"));
        // Any assembly of file version 1.x serves as an old plugin; this one is 1.0.0.0.
        private static readonly byte[] OldPlugin = File.ReadAllBytes(typeof(RepairPluginsTests).Assembly.Location);

        /// <summary>
        /// xUnit creates a new instance for each case, so every case gets a fresh root.
        /// </summary>
        private readonly string root = Directory.CreateTempSubdirectory("RepairPlugins").FullName;

        /// <summary>
        /// The recursive delete also removes the .old backups and extra.log that cases write under
        /// the root.
        /// </summary>
        public void Dispose()
        {
            File.Delete(CustomXml);
            File.Delete(SetsXml);
            Directory.Delete(this.root, true);
        }

        /// <summary>
        /// The bare InlineData gives an empty args array, so a run with no options must print help
        /// too.
        /// </summary>
        [Theory]
        [InlineData("-Help")]
        [InlineData]
        public void HelpPrintsTheSyntax(params string[] args)
        {
            (int code, string output) = Run(args);

            Assert.Equal(0, code);
            Assert.Contains("RepairPlugins [-Command:<command_arg>] [-Version] [-Help]", output);
        }

        [Fact]
        public void VersionPrintsTheVersionsOfTheExe()
        {
            // The expected strings come from the exe's own version resource, so the test holds for
            // any build.
            FileVersionInfo exe = FileVersionInfo.GetVersionInfo(Exe);

            (int code, string output) = Run("-Version");

            Assert.Equal(0, code);
            Assert.Contains("Product version: " + exe.ProductVersion, output);
            Assert.Contains("File version: " + exe.FileVersion, output);
        }

        [Fact]
        public void InfoListsOnlyOldPluginsOfNamedCustomSetsAndChangesNothing()
        {
            // Of the four sets, only "listed" is Custom, named in CustomInstallationSets.xml and
            // holding old bytes. "standard" has the wrong kind, "unnamed" is not named, and
            // "current" already holds the placeholder.
            string listed = this.Plugin("listed", OldPlugin);
            this.Plugin("standard", OldPlugin);
            this.Plugin("unnamed", OldPlugin);
            this.Plugin("current", Placeholder);
            this.Sets(("Custom", "listed"), ("Standard", "standard"), ("Custom", "unnamed"), ("Custom", "current"));
            this.Custom("listed", "standard", "current");

            (int code, string output) = Run("-Command:info");

            Assert.Equal(0, code);
            // Only output lines ending in .dll are kept, so exactly one plugin path, the listed
            // one, may appear.
            Assert.Equal(new[] { listed }, output.Split('\n').Where(line => line.EndsWith(".dll")));
            // Info must leave the plugin's bytes unchanged and create no backup anywhere under the
            // root.
            Assert.Equal(OldPlugin, File.ReadAllBytes(listed));
            Assert.Empty(Directory.GetFiles(this.root, "*.old", SearchOption.AllDirectories));
        }

        [Theory]
        [InlineData("-Command:execute", true, false)]
        [InlineData("-Command:executeCopyOriginal", true, true)]
        [InlineData("-Command:noExecuteCopyOriginal", false, true)]
        public void CommandsReplaceOrBackUpTheOldPlugin(string command, bool replaced, bool backupKept)
        {
            // The three commands cover the combinations: execute replaces the plugin and leaves no
            // backup, executeCopyOriginal replaces it and keeps a .old copy, and
            // noExecuteCopyOriginal only makes the copy.
            string plugin = this.OldCustomPlugin();

            Assert.Equal(0, Run(command).Code);

            Assert.Equal(replaced ? Placeholder : OldPlugin, File.ReadAllBytes(plugin));
            Assert.Equal(backupKept, File.Exists(plugin + ".old"));
            if (backupKept)
            {
                Assert.Equal(OldPlugin, File.ReadAllBytes(plugin + ".old"));
            }

            // A second info run reports nothing to replace exactly when the plugin now holds the
            // placeholder.
            Assert.Equal(replaced, Run("-Command:info").Output.Contains(NothingToReplace));
        }

        [Fact]
        public void LogFilePathReceivesTheLinesWrittenAfterTheSwitch()
        {
            string plugin = this.OldCustomPlugin();
            string log = Path.Combine(this.root, "extra.log");

            // The extra log file must receive the lines written after -LogFilePath is handled,
            // which include the arguments line and the plugin path, but not the line announcing
            // the switch itself.
            Assert.Equal(0, Run("-LogFilePath:" + log, "-Command:info").Code);

            string text = File.ReadAllText(log);
            Assert.Contains("was called with these Command line arguments", text);
            Assert.Contains(plugin, text);
            Assert.DoesNotContain("The LogFilePath will now be set", text);
        }

        [Theory]
        [InlineData("Unknown command line option: '-Bogus'", "-Bogus")]
        [InlineData("Failed parsing command line arguments.", "-Command:info", "-Command:execute")]
        public void SyntaxErrorsExitWithMinusOne(string message, params string[] args)
        {
            (int code, string output) = Run(args);

            // The exe exits with -1, and a process exit status keeps only its low 8 bits, so the
            // test sees 255.
            Assert.Equal(255, code);
            Assert.Contains(message, output);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void ExecuteChangesNoFileWithoutReadableCustomInstallationSets(bool entryWithoutRoot)
        {
            // Both variants must end with exit code 0, nothing to replace, the old bytes in place
            // and no backup.
            string plugin = this.OldCustomPlugin();
            if (entryWithoutRoot)
            {
                // The file still names the set before the bad entry, yet the whole file is dropped.
                File.WriteAllText(CustomXml, File.ReadAllText(CustomXml).Replace("</CustomInstallationSets>", "<CustomInstallationSet /></CustomInstallationSets>"));
            }
            else
            {
                File.Delete(CustomXml);
            }

            (int code, string output) = Run("-Command:execute");

            Assert.Equal(0, code);
            Assert.Contains(NothingToReplace, output);
            Assert.Equal(OldPlugin, File.ReadAllBytes(plugin));
            Assert.False(File.Exists(plugin + ".old"));
        }

        private static string Metadata(string key)
        {
            return typeof(RepairPluginsTests).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == key).Value!;
        }

        private static (int Code, string Output) Run(params string[] args)
        {
            // Prepend puts the exe path first, so mono runs it with the case's arguments, each
            // passed as a separate argument.
            ProcessStartInfo start = new ProcessStartInfo("mono", args.Prepend(Exe)) { RedirectStandardOutput = true };
            // MONO_IOMAP=all lets Mono resolve the backslash paths that the exe and the stubs
            // build.
            start.Environment["MONO_IOMAP"] = "all";
            using Process process = Process.Start(start)!;
            // Reading all output before waiting keeps a full pipe from blocking the child process.
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return (process.ExitCode, output);
        }

        /// <summary>An old plugin in a Custom set that CustomInstallationSets.xml names.</summary>
        private string OldCustomPlugin()
        {
            string plugin = this.Plugin("set", OldPlugin);
            this.Sets(("Custom", "set"));
            this.Custom("set");
            return plugin;
        }

        private string Plugin(string name, byte[] content)
        {
            // Sets and Custom record root/name as the set's root, so the exe must find the plugin
            // at root/name/InstallationSet/SessionManagerPlugins/SessionManagerPlugin.dll.
            string folder = Path.Combine(this.root, name, "InstallationSet", "SessionManagerPlugins");
            Directory.CreateDirectory(folder);
            string plugin = Path.Combine(folder, "SessionManagerPlugin.dll");
            File.WriteAllBytes(plugin, content);
            return plugin;
        }

        private void Sets(params (string Type, string Name)[] sets)
        {
            // The Type value must be an InstallationSetKind name, because the stub parses it with
            // Enum.Parse.
            Write(SetsXml, "InstallationSets", sets.Select(s => $"<InstallationSet Type=\"{s.Type}\" RootDirectory=\"{Path.Combine(this.root, s.Name)}\" />"));
        }

        private void Custom(params string[] names)
        {
            // InstallationRoot holds the same root/name path as RootDirectory, which is how this
            // file names a set listed by Sets.
            Write(CustomXml, "CustomInstallationSets", names.Select(n => $"<CustomInstallationSet InstallationRoot=\"{Path.Combine(this.root, n)}\" />"));
        }

        private static void Write(string file, string element, IEnumerable<string> items)
        {
            // The shared folder may not exist yet, and WriteAllText replaces whatever an earlier
            // case left.
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            File.WriteAllText(file, $"<{element}>{string.Concat(items)}</{element}>");
        }
    }
}
