/*
 * Writes all console output of the tool: usage text, plain lines and version lines, each passed
 * through WriteText to Console.WriteLine.
 */
using System;
using System.Text;

namespace torneTec.SessionManager.RepairPlugins
{
    internal static class ConsoleWriter
    {
        internal static void WriteUsage()
        {
            // Built as one string so the whole usage block goes out in a single WriteText call;
            // the return values listed match the exit codes in Program.
            StringBuilder sb = new StringBuilder();

            sb.AppendLine();
            sb.AppendLine("SYNTAX:");
            sb.AppendLine("RepairPlugins [-Command:<command_arg>] [-Version] [-Help]");
            sb.AppendLine();
            sb.AppendLine("[-Command:<command_arg>]:");
            sb.AppendLine("    -Command:execute: Replaces the SessionManagerPlugin assemblies of those installations for which a corrected version is available.");
            sb.AppendLine("    -Command:info: Lists the paths of the SessionManagerPlugin assemblies which would be replaced by the execute command.");
            sb.AppendLine("[-Version]: Displays version information.");
            sb.AppendLine("[-Help]: Displays usage information.");
            sb.AppendLine();
            sb.AppendLine("RETURN VALUES:");
            sb.AppendLine("'0':    Success.");
            sb.AppendLine("'-1':   Syntax error.");
            sb.AppendLine("'-2':   Other errors.");

            WriteText(sb.ToString());
        }

        internal static void WriteText(string text)
        {
            Console.WriteLine(text);
        }

        internal static void WriteVersionInfo()
        {
            // Version numbers come from Program's properties, which read the entry assembly's file
            // version resource on every call.
            WriteText("RepairPlugins torneTec InstallationManager utility.");
            WriteText("Product version: " + Program.ProductVersion);
            WriteText("File version: " + Program.FileVersion);
        }
    }
}
