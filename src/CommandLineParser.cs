/*
 * Turns the program's argument array into flags and values that Program.Main reads after calling
 * Parse once. Each argument is tested against prefix patterns that accept '-' or '/'. At most one
 * of the four commands may appear, while LogFilePath, Help and Version can be combined with it.
 * Parse reports failure through its return value and ParseError rather than by throwing: a
 * repeated command raises an exception that is caught into a generic message, and an unknown
 * option stops the scan with a message naming it.
 */
using System;
using System.Text.RegularExpressions;

using torneTec.SessionManager.Logging;

namespace torneTec.SessionManager.RepairPlugins
{
    internal class CommandLineParser
    {
        /// <summary>
        /// Kept as passed in and read only by Parse, which treats a null array the same as an empty
        /// one.
        /// </summary>
        private readonly string[] args;

        /// <summary>
        /// Patterns are anchored only at the start and are case-sensitive, so any argument
        /// beginning with the text matches. '-Command:executeCopyOriginal' also matches this
        /// pattern, which is why Parse tests the longer pattern first.
        /// </summary>
        private readonly Regex patternCommandExecute = new Regex(@"^[/-]Command:execute");
        private readonly Regex patternCommandExecuteCopyOriginal = new Regex(@"^[/-]Command:executeCopyOriginal");
        private readonly Regex patternCommandNoExecuteCopyOriginal = new Regex(@"^[/-]Command:noExecuteCopyOriginal");
        private readonly Regex patternCommandInfo = new Regex(@"^[/-]Command:info");
        private readonly Regex patternLogFilePath = new Regex(@"^[/-]LogFilePath:");
        private readonly Regex patternHelp = new Regex(@"^[/-]Help");
        private readonly Regex patternVersion = new Regex(@"^[/-]Version");

        internal CommandLineParser(string[] args)
        {
            this.args = args;
        }

        /// <summary>
        /// True once any of the four commands is set. Parse checks it before setting a command, so
        /// a second command is rejected.
        /// </summary>
        private bool CommandRequested
        {
            get { return this.CommandExecuteRequested || this.CommandExecuteCopyOriginalRequested || this.CommandNoExecuteCopyOriginalRequested || this.CommandInfoRequested; }
        }
        internal bool CommandExecuteRequested { get; private set; }
        internal bool CommandExecuteCopyOriginalRequested { get; private set; }
        internal bool CommandNoExecuteCopyOriginalRequested { get; private set; }
        internal bool CommandInfoRequested { get; private set; }
        internal string LogFilePath { get; private set; }
        internal bool LogFilePathRequested { get; private set; }
        internal bool VersionRequested { get; private set; }
        internal bool HelpRequested { get; private set; }

        /// <summary>
        /// Null after a successful parse; otherwise holds the text Main prints when Parse returns
        /// false.
        /// </summary>
        internal string ParseError { get; private set; }

        internal bool Parse()
        {
            bool result = true;

            try
            {
                // Giving no arguments at all counts as a request for usage text, and Parse still
                // returns true.
                if (this.args == null || this.args.Length == 0)
                {
                    this.HelpRequested = true;
                }
                else
                {
                    foreach (string commandLineArg in this.args)
                    {
                        // Must come before the execute test: '-Command:executeCopyOriginal' starts
                        // with '-Command:execute' and would otherwise set CommandExecuteRequested.
                        if (this.patternCommandExecuteCopyOriginal.IsMatch(commandLineArg))
                        {
                            if (this.CommandRequested)
                            {
                                // Caught below, so the caller sees only the generic ParseError,
                                // not this text.
                                throw new Exception("Only one command allowed.");
                            }

                            this.CommandExecuteCopyOriginalRequested = true;
                        }
                        else if (this.patternCommandExecute.IsMatch(commandLineArg))
                        {
                            if (this.CommandRequested)
                            {
                                throw new Exception("Only one command allowed.");
                            }
                            
                            this.CommandExecuteRequested = true;
                        }
                        else if (this.patternCommandNoExecuteCopyOriginal.IsMatch(commandLineArg))
                        {
                            if (this.CommandRequested)
                            {
                                throw new Exception("Only one command allowed.");
                            }

                            this.CommandNoExecuteCopyOriginalRequested = true;
                        }
                        else if (this.patternCommandInfo.IsMatch(commandLineArg))
                        {
                            if (this.CommandRequested)
                            {
                                throw new Exception("Only one command allowed.");
                            }

                            this.CommandInfoRequested = true;
                        }
                        else if (this.patternLogFilePath.IsMatch(commandLineArg))
                        {
                            // Strips a fixed 13 characters, the length of '-LogFilePath:', which
                            // also fits the '/' form: '/LogFilePath:C:\logs\a.log' yields
                            // 'C:\logs\a.log'. A later LogFilePath argument overwrites an earlier
                            // one.
                            this.LogFilePath = commandLineArg.Substring("-LogFilePath:".Length);
                            this.LogFilePathRequested = true;
                        }
                        else if (this.patternHelp.IsMatch(commandLineArg))
                        {
                            this.HelpRequested = true;
                        }
                        else if (this.patternVersion.IsMatch(commandLineArg))
                        {
                            this.VersionRequested = true;
                        }
                        else
                        {
                            string msg = string.Format("Unknown command line option: '{0}'", commandLineArg);
                            LogItemServer.Instance.LogError("An error occurred at method torneTec.SessionManager.RepairPlugins.CommandLineParser.Parse: " + msg);
                            this.ParseError = msg;
                            result = false;
                            // Stops at the first unknown option. Flags set by earlier arguments
                            // stay set, but Main ignores them because Parse returns false.
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Replaces the exception message with a fixed text; the detail goes only to the
                // log.
                this.ParseError = "Failed parsing command line arguments.";
                result = false;
                LogItemServer.Instance.LogException(isRuleViolation: true, text: "Failed parsing command line arguments.", exception: ex);
            }

            return result;
        }
    }
}
