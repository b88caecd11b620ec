using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using MibeFen.Models;

namespace MibeFen.Utilities
{
    /// <summary>
    /// Converts between a launch command line and a ProcessEntry. Parse fills the known fields and
    /// keeps the rest; ReconstructCommandLine writes them back with quoted values.
    /// </summary>
    public static class CommandLineParser
    {
        // Regex to split a command line string into arguments, respecting quoted segments.
        private static readonly Regex _commandLineSplitRegex = new Regex(@"(?:[^""]\S*|"".+?"")\s*", RegexOptions.Compiled | RegexOptions.IgnoreCase);

        /// <summary>
        /// Parses the given command line string into a ProcessEntry object containing all known parameters.
        /// </summary>
        /// <param name="fullCommandLineFromWMIInput">The full command line string from WMI (ProcessCommandLine).</param>
        /// <param name="processExecutablePath">The full path to the executable, if known.</param>
        /// <returns>A ProcessEntry object with parsed values.</returns>
        public static ProcessEntry Parse(string? fullCommandLineFromWMIInput, string? processExecutablePath = null)
        {
            // A null command line yields an entry with no arguments rather than an exception.
            string fullCommandLine = fullCommandLineFromWMIInput ?? string.Empty;
            ProcessEntry entry = new ProcessEntry
            {
                FullCommandLine = fullCommandLine
            };

            // WMI typically returns the full command line including the executable itself as the first argument.
            var arguments = SplitCommandLineArguments(fullCommandLine);
            List<string> relevantArguments;

            if (arguments.Count > 0)
            {
                // Check if the first argument is an executable path.
                string possibleExePath = arguments[0];
                // Only a first token ending in ".exe" is taken as the executable; anything else
                // stays a game argument.
                if (possibleExePath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                {
                    entry.ExecutablePath = possibleExePath;
                    entry.ExecutableName = Path.GetFileName(entry.ExecutablePath) ?? entry.ExecutableName;
                    relevantArguments = arguments.Skip(1).ToList(); // Skip the first argument (executable path)
                }
                else
                {
                    relevantArguments = arguments; // No executable path detected, all are game args
                }
            }
            else
            {
                relevantArguments = new List<string>();
            }

            // If an executable path was provided via WMI lookup, it overrides the heuristic
            // because the WMI lookup is more reliable.
            if (!string.IsNullOrWhiteSpace(processExecutablePath))
            {
                entry.ExecutablePath = processExecutablePath;
                entry.ExecutableName = Path.GetFileName(processExecutablePath) ?? entry.ExecutableName;
            }
            // Ensure ExecutableName is set if only ExecutablePath was available from the command line.
            if (string.IsNullOrWhiteSpace(entry.ExecutableName) && !string.IsNullOrWhiteSpace(entry.ExecutablePath))
            {
                entry.ExecutableName = Path.GetFileName(entry.ExecutablePath);
            }

            List<string> remainingAdditionalArguments = new List<string>();

            for (int i = 0; i < relevantArguments.Count; i++)
            {
                string currentArg = relevantArguments[i];
                // A value flag takes the next token only when that token does not begin with "-".
                // Otherwise the flag gets no value and the token is read as a flag of its own, so
                // a value starting with "-" is never captured.
                string? nextArg = (i + 1 < relevantArguments.Count) ? relevantArguments[i + 1] : null;

                // Flags match case-insensitively, so "-Server" and "-SERVER" both set the server.
                switch (currentArg.ToLowerInvariant())
                {
                    case "-server":
                        if (nextArg != null && !nextArg.StartsWith("-")) { entry.Server = nextArg; i++; }
                        break;
                    case "-username":
                        if (nextArg != null && !nextArg.StartsWith("-")) { entry.Email = nextArg; i++; }
                        break;
                    case "-password":
                        if (nextArg != null && !nextArg.StartsWith("-")) { entry.Password = nextArg; i++; }
                        break;
                    case "-lordname":
                        if (nextArg != null && !nextArg.StartsWith("-")) { entry.Lordname = nextArg; i++; }
                        break;
                    case "-delay":
                        if (nextArg != null && !nextArg.StartsWith("-")) { entry.Delay = nextArg; i++; }
                        break;
                    case "-title":
                        if (nextArg != null && !nextArg.StartsWith("-")) { entry.WindowTitle = nextArg; i++; }
                        break;
                    case "-proxy":
                        // This flag toggles the checkbox and can optionally be followed by a proxy value
                        entry.Proxy = true;
                        if (nextArg != null && !nextArg.StartsWith("-"))
                        {
                            entry.DiscoveredProxyValue = nextArg;
                            i++;
                        }
                        break;
                    case "-neatokey":
                        // Optional value following the key
                        if (nextArg != null && !nextArg.StartsWith("-"))
                        {
                            entry.DiscoveredNEATOKeyValue = nextArg;
                            i++;
                        }
                        break;
                    // Unmatched tokens keep their order. A value after an unmatched flag also
                    // lands here, since nothing consumes it.
                    default:
                        // This argument is not recognized or is part of AdditionalArguments
                        remainingAdditionalArguments.Add(currentArg);
                        break;
                }
            }
            // An empty result becomes null, so "no extra arguments" has a single representation.
            entry.AdditionalArguments = string.Join(" ", remainingAdditionalArguments.Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => s.Any(char.IsWhiteSpace) ? "\"" + s + "\"" : s));
            if (string.IsNullOrWhiteSpace(entry.AdditionalArguments))
            {
                entry.AdditionalArguments = null;
            }

            return entry;
        }

        private static List<string> SplitCommandLineArguments(string commandLine)
        {
            if (string.IsNullOrWhiteSpace(commandLine))
            {
                return new List<string>();
            }

            var arguments = new List<string>();
            // A token not starting with a quote ends at the next whitespace, so a="b c" splits
            // into two. A quoted token ends at the next quote.
            MatchCollection matches = _commandLineSplitRegex.Matches(commandLine);

            foreach (Match match in matches)
            {
                string arg = match.Value.Trim();
                // Remove surrounding quotes if present
                if (arg.StartsWith("\"") && arg.EndsWith("\""))
                {
                    // A lone quote both starts and ends with a quote, hence the length check. It
                    // becomes empty and is dropped below.
                    arg = arg.Length >= 2 ? arg.Substring(1, arg.Length - 2) : string.Empty;
                }
                if (!string.IsNullOrEmpty(arg))
                {
                    arguments.Add(arg);
                }
            }
            return arguments;
        }

        /// <summary>
        /// Reconstructs a command line string from a ProcessEntry, typically for starting a new process.
        /// </summary>
        /// <param name="entry">The ProcessEntry containing the command line parameters.</param>
        /// <param name="selectedProxyAddress">The selected proxy address to use, if `entry.Proxy` is true.</param>
        /// <param name="neatOKeyToUse">The NEATO key value to use (either from account or discovered).</param>
        /// <returns>The reconstructed command line string.</returns>
        public static string ReconstructCommandLine(ProcessEntry entry, string? selectedProxyAddress = null, string? neatOKeyToUse = null)
        {

                List<string> args = new List<string>();

                // Only add known arguments that are part of the "core" launch parameters
                string? server = ph(entry.Server);
                if (!string.IsNullOrEmpty(server)) args.Add($"-server {server}");

                string? user = ph(entry.Email);
                if (!string.IsNullOrEmpty(user)) args.Add($"-username {user}");

                string? pass = ph(entry.Password);
                if (!string.IsNullOrEmpty(pass)) args.Add($"-password {pass}");

                string? lord = ph(entry.Lordname);
                if (!string.IsNullOrEmpty(lord)) args.Add($"-lordname {lord}");

                string? delay = ph(entry.Delay);
                if (!string.IsNullOrEmpty(delay)) args.Add($"-delay {delay}");

                string? title = ph(entry.WindowTitle);
                if (!string.IsNullOrEmpty(title)) args.Add($"-title {title}");

                // If the goal values are empty strings, do not add the flag.
                string? prepend = ph(entry.PrependGoals);
                if (!string.IsNullOrEmpty(prepend)) args.Add($"-prependgoals {prepend}");

                string? append = ph(entry.AppendGoals);
                if (!string.IsNullOrEmpty(append)) args.Add($"-appendgoals {append}");

                string? runScript = ph(entry.RunScriptPath);
                if (!string.IsNullOrEmpty(runScript)) args.Add($"-runscript {runScript}");

                // Proxy logic: Only add if enabled AND we have a selected proxy address
                if (entry.Proxy && !string.IsNullOrWhiteSpace(selectedProxyAddress))
                {
                    string? proxyArg = ph(selectedProxyAddress);
                    if (!string.IsNullOrEmpty(proxyArg))
                    {
                        args.Add($"-proxy {proxyArg}");
                    }
                }

                // Add NEATO key if present
                if (!string.IsNullOrWhiteSpace(neatOKeyToUse))
                {
                    args.Add($"-neatokey {ph(neatOKeyToUse)}");
                }

                // Re-add any additional arguments that were not explicitly parsed
                if (!string.IsNullOrWhiteSpace(entry.AdditionalArguments))
                {
                    // Extra arguments are appended verbatim, without ph quoting.
                    args.Add(entry.AdditionalArguments);
                }

            return string.Join(" ", args.Where(s => !string.IsNullOrWhiteSpace(s)));
        }

        // Helper to ensure all relevant launch parameter values are always wrapped in quotes
        internal static string ph(string? s)
        {
            // Null or blank input returns empty, which callers treat as "leave the flag out".
            if (string.IsNullOrWhiteSpace(s)) return string.Empty;
            
            string trimmed = s.Trim();
            // Already quoted values are kept as they are, so quotes are never doubled. A padded x
            // becomes "x", while "a b" stays unchanged.
            if (trimmed.StartsWith("\"") && trimmed.EndsWith("\""))
            {
               return trimmed; 
            }
            
            return "\"" + trimmed + "\"";
        }
    }
}
