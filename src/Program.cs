/*
 * Entry point of a console tool that finds SessionManagerPlugin.dll files with a file major
 * version below 2 under custom installation roots, then lists them, backs them up or overwrites
 * them with an embedded replacement, depending on the command. Main parses the arguments,
 * optionally adds a log file, prints version or usage text, then asks an initialized session
 * manager for its installation sets. A file qualifies only if its set is of the Custom kind and
 * its root is listed in CustomInstallationSets.xml, which is read once and cached. Each file is
 * first copied to a '.old' backup, which is copied back if the write or cleanup fails.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;
using System.Xml.Linq;

using torneTec.SessionManager.Logging;
using torneTec.SessionManager.RepairPlugins.Properties;
using torneTec.SessionManagerInterfaces;
using torneTec.SessionManagerInterfaces.Enums;

namespace torneTec.SessionManager.RepairPlugins
{
    public class Program
    {
        /// <summary>
        /// Exit codes returned by Main and listed in the usage text: a rejected command line gives
        /// -1, and any exception reaching Main's outer catch gives -2.
        /// </summary>
        private const int Success = 0;
        private const int SyntaxError = -1;
        private const int Error = -2;

        /// <summary>
        /// Null until first read through SolutionPaths. After that it is never null, since
        /// CollectSolutionPaths assigns a list before any step that can fail and again in its
        /// catch.
        /// </summary>
        private static List<string> solutionPaths; // list containing solution paths which should be modified

        internal static string FileVersion
        {
            get
            {
                // Read from the version resource of the entry assembly's file on every access,
                // without caching.
                return FileVersionInfo.GetVersionInfo(Assembly.GetEntryAssembly().Location).FileVersion;
            }
        }

        internal static string ProductVersion
        {
            get
            {
                return FileVersionInfo.GetVersionInfo(Assembly.GetEntryAssembly().Location).ProductVersion;
            }
        }

        /// <summary>
        /// Built lazily on first use; CollectSolutionPaths returns an empty list after a failure,
        /// so no plugin is modified.
        /// </summary>
        private static List<string> SolutionPaths
        {
            get
            {
                if (Program.solutionPaths == null)
                {
                    Program.solutionPaths = CollectSolutionPaths();
                }

                return Program.solutionPaths;
            }
        }

        protected static int Main(string[] args)
        {
            int result = Success;

            // Joined only for logging; each argument is followed by one space, so the text ends
            // with a trailing space.
            string argsAsText = string.Empty;
            foreach (string arg in args)
            {
                argsAsText += arg + @" ";
            }

            LogItemServer.Instance.LogInfo("Method torneTec.SessionManager.RepairPlugins.Program.Main: Start. Command line arguments = " + argsAsText);
            LogItemServer.Instance.LogInfo("RepairPlugins: ProductVersion = " + Program.ProductVersion + ", FileVersion = " + Program.FileVersion);

            try
            {
                CommandLineParser parser = new CommandLineParser(args);
                // On a parse failure the tool returns -1 before any other option is acted on, and
                // the closing 'End' log entry is not written.
                if (!parser.Parse())
                {
                    ConsoleWriter.WriteText(parser.ParseError);
                    result = SyntaxError;
                    LogItemServer.Instance.LogError("An error occurred at method torneTec.SessionManager.RepairPlugins.Program.Main: Method will return with exit code " + result + @".");
                    return result;
                }

                if (parser.LogFilePathRequested)
                {
                    LogItemServer.Instance.LogInfo(@"The LogFilePath will now be set to '" + parser.LogFilePath + @"'.");
                    // The start entries were logged before this path was set, so they are repeated
                    // after it.
                    LogItemServer.Instance.AdditionalLogFilePath = parser.LogFilePath;
                    LogItemServer.Instance.LogInfo("Method torneTec.SessionManager.RepairPlugins.Program.Main was called with these Command line arguments: " + argsAsText);
                    LogItemServer.Instance.LogInfo("RepairPlugins: ProductVersion = " + Program.ProductVersion + ", FileVersion = " + Program.FileVersion);
                }

                // Version and Help are separate checks: both can print, and a command given
                // alongside them still runs.
                if (parser.VersionRequested)
                {
                    ConsoleWriter.WriteVersionInfo();
                }

                if (parser.HelpRequested)
                {
                    ConsoleWriter.WriteUsage();
                }

                bool doWork = parser.CommandInfoRequested || parser.CommandExecuteRequested || parser.CommandExecuteCopyOriginalRequested || parser.CommandNoExecuteCopyOriginalRequested;
                if (doWork)
                {
                    // The session manager is created and initialized only when a command is
                    // present; info and the changing commands all work from this same candidate
                    // list.
                    List<Tuple<FileInfo, byte[]>> toBeReplaced = CollectFilesToBeReplaced(CreateSessionManager());

                    // Info only reports: no backup is made and no file is written.
                    if (parser.CommandInfoRequested)
                    {
                        if (toBeReplaced.Count == 0)
                        {
                            LogItemServer.Instance.LogInfo("Method torneTec.SessionManager.RepairPlugins.Program.Main (Command:info): There are no files to be replaced.");
                            ConsoleWriter.WriteText("There are no files to be replaced.");
                        }
                        else
                        {
                            LogItemServer.Instance.LogInfo("Method torneTec.SessionManager.RepairPlugins.Program.Main (Command:info): The following files would be replaced with the appropriate command:");
                            ConsoleWriter.WriteText("No files will be replaced! The following files would be replaced with the appropriate command:");
                            foreach (Tuple<FileInfo, byte[]> fileData in toBeReplaced)
                            {
                                LogItemServer.Instance.LogInfo(fileData.Item1.FullName);
                                ConsoleWriter.WriteText(fileData.Item1.FullName);
                            }
                        }
                    }
                    else if (toBeReplaced.Count == 0)
                    {
                        LogItemServer.Instance.LogInfo("Method torneTec.SessionManager.RepairPlugins.Program.Main: There are no files to be replaced.");
                        ConsoleWriter.WriteText("There are no files to be replaced.");
                    }
                    else
                    {
                        // Modes: execute replaces the file and deletes the backup;
                        // executeCopyOriginal replaces it and keeps
                        // 'SessionManagerPlugin.dll.old'; noExecuteCopyOriginal only writes the
                        // backup. With noExecuteCopyOriginal, both flags are false, so the loop
                        // below just copies and reports each file.
                        bool replaceFile = parser.CommandExecuteRequested || parser.CommandExecuteCopyOriginalRequested;
                        bool deleteBackupFile = parser.CommandExecuteRequested;
                       
                        // The list is announced up front only when files will actually change.
                        if(replaceFile)
                        { 
                            LogItemServer.Instance.LogInfo("The following files will now be replaced:");
                            ConsoleWriter.WriteText("The following files will now be replaced:");
                            foreach (Tuple<FileInfo, byte[]> fileData in toBeReplaced)
                            {
                                LogItemServer.Instance.LogInfo(fileData.Item1.FullName);
                                ConsoleWriter.WriteText(fileData.Item1.FullName);
                            }
                        }

                        foreach (Tuple<FileInfo, byte[]> fileData in toBeReplaced)
                        {
                            ConsoleWriter.WriteText("Processing file " + fileData.Item1.FullName);
                            LogItemServer.Instance.LogInfo("Processing file " + fileData.Item1.FullName);

                            // The backup sits next to the file with '.old' appended, and CopyTo's
                            // true flag overwrites a backup left by an earlier run.
                            string backupFilePath = fileData.Item1.FullName + ".old";
                            // This copy is outside the inner try, so a failure here goes to the
                            // outer catch, ends the run with -2, and leaves later files
                            // unprocessed.
                            fileData.Item1.CopyTo(backupFilePath, true);
                            LogItemServer.Instance.LogInfo("Copied file to " + backupFilePath);
                            FileInfo backupFile = new FileInfo(backupFilePath);
                            // The backup path is shown on the console only when the backup is
                            // kept.
                            if(!deleteBackupFile)
                            {
                                ConsoleWriter.WriteText("Copied file to " + backupFilePath);
                            }

                            try
                            {
                                if (replaceFile)
                                {
                                    // Overwrites the whole file with the embedded bytes paired
                                    // with it in CollectFilesToBeReplaced.
                                    File.WriteAllBytes(fileData.Item1.FullName, fileData.Item2);
                                    LogItemServer.Instance.LogInfo("Replaced file " + fileData.Item1.FullName);
                                }

                                if (deleteBackupFile)
                                { 
                                    LogItemServer.Instance.LogInfo("Deleting file " + backupFile.FullName);
                                    ConsoleWriter.WriteText("Deleting file " + backupFile.FullName);
                                    backupFile.Delete();
                                    LogItemServer.Instance.LogInfo("Deleted file " + backupFile.FullName);
                                    ConsoleWriter.WriteText("Deleted file " + backupFile.FullName);
                                }

                                ConsoleWriter.WriteText("Processed file " + fileData.Item1.FullName);
                                LogItemServer.Instance.LogInfo("Processed file " + fileData.Item1.FullName);
                            }
                            catch (Exception ex)
                            {
                                // Any failure above, in the write or in deleting the backup, leads
                                // here. Copying the backup over the target puts the original bytes
                                // back; if that copy fails, the exception escapes to the outer
                                // catch.
                                LogItemServer.Instance.LogException(isRuleViolation: true, text: "An error occurred while processing file " + fileData.Item1.FullName, exception: ex);
                                LogItemServer.Instance.LogInfo("Trying to restore the original file.");
                                backupFile.CopyTo(fileData.Item1.FullName, true);
                                LogItemServer.Instance.LogInfo("Finished to restore the original file.");
                                ConsoleWriter.WriteText("An error occurred. The original file will be kept.");
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Reached by a failing backup or restore copy, or by errors from the session
                // manager or file collection. The exit code becomes -2, and files handled earlier
                // keep their new state.
                LogItemServer.Instance.LogException(isRuleViolation: true, text: "An error occurred at method torneTec.SessionManager.RepairPlugins.Program.Main", exception: ex);
                ConsoleWriter.WriteText("An error occurred. Program will exit now.");
                result = Error;
            }

            LogItemServer.Instance.LogInfo("Method torneTec.SessionManager.RepairPlugins.Program.Main: End. Return value = " + result + @".");
            return result;
        }

        private static ISessionManager CreateSessionManager()
        {
            // Initialize runs before the instance is handed to CollectFilesToBeReplaced, which
            // reads InstallationSets right away.
            ISessionManager sesMngr = new InstallationSetServer();
            sesMngr.Initialize();
            return sesMngr;
        }

        private static List<Tuple<FileInfo, byte[]>> CollectFilesToBeReplaced(ISessionManager sessionManager)
        {
            List<Tuple<FileInfo, byte[]>> result = new List<Tuple<FileInfo, byte[]>>();
            foreach (IInstallationSet installationSet in sessionManager.InstallationSets)
            {
                // Both conditions must hold: the set is Custom, and its RootDirectory equals an
                // InstallationRoot from the XML file exactly, case included, because List.Contains
                // uses default string equality. The first access to SolutionPaths reads that file.
                if (installationSet.Type == InstallationSetKind.Custom && SolutionPaths.Contains(installationSet.RootDirectory))
                {
                    // The plugin path is the root with a fixed relative path appended after a
                    // backslash; if no file exists there, the set is skipped.
                    string filePath = installationSet.RootDirectory + @"\InstallationSet\SessionManagerPlugins\SessionManagerPlugin.dll";
                    if (File.Exists(filePath))
                    {
                        FileVersionInfo fileVersionInfo = FileVersionInfo.GetVersionInfo(filePath);

                        if (fileVersionInfo.FileMajorPart < 2)
                        {
                            // Pairs the file with the bytes of the Application_2_0_0_0 resource,
                            // which Main later writes over it.
                            result.Add(new Tuple<FileInfo, byte[]>(new FileInfo(filePath), Resources.Application_2_0_0_0));
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Reads installation roots from the XML file in common application data; a missing file
        /// yields an empty list, and so does any error.
        /// </summary>
        private static List<string> CollectSolutionPaths()
        {
            LogItemServer.Instance.LogInfo("Method torneTec.SessionManager.RepairPlugins.Program.CollectSolutionPaths: Start.");
            
            try
            {
                // Second guard on the cache; SolutionPaths already calls this method only while
                // the field is null.
                if (Program.solutionPaths == null)
                {
                    Program.solutionPaths = new List<string>(); // list containing solution paths which should be modified
                    // Fixed location under the machine-wide application data folder.
                    string file = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\torneTec\CustomInstallationSets\CustomInstallationSets.xml";
                    
                    if (File.Exists(file))
                    {
                        // DTDs are prohibited and no resolver is set, so the reader fetches no
                        // external entities or documents.
                        XmlReaderSettings readerSettings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
                        XElement root;
                        using (XmlReader reader = XmlReader.Create(file, readerSettings))
                        {
                            root = XElement.Load(reader);
                        }

                        // Only direct children named CustomInstallationSet are read and other
                        // elements are ignored; a root listed twice is added twice, which does not
                        // change the Contains check.
                        foreach (XElement item in root.Elements("CustomInstallationSet"))
                        {
                            // An entry without an InstallationRoot attribute throws here, and the
                            // whole list is emptied.
                            string path = item.Attribute("InstallationRoot").Value;
                            // Paths are stored exactly as written in the attribute, so they must
                            // match RootDirectory text exactly to take effect.
                            Program.solutionPaths.Add(path);
                            LogItemServer.Instance.LogInfo("Method torneTec.SessionManager.RepairPlugins.Program.CollectionSolutionPaths: Found solutions path '" + path + "'.");
                        }
                    }
                    else
                    {
                        LogItemServer.Instance.LogInfo(@"Method torneTec.SessionManager.RepairPlugins.Program.CollectSolutionPaths: No file CustomInstallationSets.xml found. No existing plugin will be modified.");
                    }
                }
            }
            catch (Exception ex)
            {
                // Discards entries added before the failure, so a malformed file leads to no
                // installation being modified rather than only some.
                Program.solutionPaths = new List<string>();
                LogItemServer.Instance.LogException(isRuleViolation: true, text: "An error occurred at method torneTec.SessionManager.RepairPlugins.Program.CollectSolutionPaths. No existing plugin will be modified.", exception: ex);
            }

            LogItemServer.Instance.LogInfo("Method torneTec.SessionManager.RepairPlugins.Program.CollectSolutionPaths: End.");
            // Returns the same list instance the static field holds, so the assignment in
            // SolutionPaths leaves the cache unchanged.
            return Program.solutionPaths;
        }
    }
}
