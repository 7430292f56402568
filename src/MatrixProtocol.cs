/*
 * Turns a named action and an operator's argument string into a matrix control command, using a
 * per-model table read once from an embedded tab-separated resource. Lookup finds an action by
 * model number and case-insensitive name. Arguments splits the string against the action's
 * parameter list and hands each piece to Validate, which takes its limits from the model number
 * and from earlier parameters. Build fills the action's template with the validated values, while
 * FollowUp validates the same arguments and then builds the linked action, if any. The catalog is
 * built when the class is first used, so a malformed resource fails at that point.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;

namespace TalmeNix
{
    internal static class MatrixProtocol
    {
        private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;
        /// <summary>
        /// Keyed by model number, then by action name, and only read after loading.
        /// </summary>
        private static readonly Dictionary<int, Dictionary<string, Command>> Catalog = Load();

        /// <summary>
        /// One resource row: Template holds {name} placeholders, Parameters holds "name:kind"
        /// descriptors in argument order, Follow names another action of the same model or is
        /// empty, and Options holds "code=label" pairs for enum parameters.
        /// </summary>
        private sealed class Command
        {
            internal string Template;
            internal string Follow;
            internal bool Query;
            internal string[] Parameters;
            internal string[] Options;
        }

        private static Dictionary<int, Dictionary<string, Command>> Load()
        {
            var catalog = new Dictionary<int, Dictionary<string, Command>>();
            using (Stream stream = typeof(MatrixProtocol).Assembly.GetManifestResourceStream("TalmeNix.actions.tsv"))
            {
                if (stream == null) throw new InvalidOperationException("Matrix command resource missing.");
                using (var reader = new StreamReader(stream))
                {
                    // Skips the header row.
                    reader.ReadLine();
                    string row;
                    while ((row = reader.ReadLine()) != null)
                    {
                        string[] fields = row.Split('\t');
                        if (fields.Length != 7) throw new InvalidDataException("Invalid matrix command resource.");
                        int model = int.Parse(fields[0], Invariant);
                        Dictionary<string, Command> actions;
                        if (!catalog.TryGetValue(model, out actions))
                            catalog.Add(model, actions = new Dictionary<string, Command>(StringComparer.OrdinalIgnoreCase));
                        // Dictionary.Add throws on a repeated action name within one model, so
                        // duplicates stop loading. Query uses a case-sensitive "Read" prefix, even
                        // though lookups ignore case.
                        actions.Add(fields[1], new Command
                        {
                            Query = fields[1].StartsWith("Read", StringComparison.Ordinal),
                            Template = fields[3],
                            Parameters = fields[4].Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries),
                            Follow = fields[5],
                            Options = fields[6].Split(new[] { "; " }, StringSplitOptions.RemoveEmptyEntries)
                        });
                    }
                }
            }
            return catalog;
        }

        private static Command Lookup(int model, string action)
        {
            Dictionary<string, Command> actions;
            Command command;
            // An unknown model, a null action and an unknown name all give the same exception.
            if (!Catalog.TryGetValue(model, out actions) || action == null || !actions.TryGetValue(action, out command))
                throw new ArgumentException("Unknown action for the selected matrix model.");
            return command;
        }

        internal static bool IsQuery(int model, string action)
        {
            return Lookup(model, action).Query;
        }

        internal static string Build(int model, string action, string args)
        {
            Command command = Lookup(model, action);
            var values = Arguments(model, command, args);
            // Each {word} placeholder is swapped for the validated value of that name. A
            // placeholder with no matching parameter throws KeyNotFoundException.
            return Regex.Replace(command.Template, @"\{(\w+)\}", match => values[match.Groups[1].Value]);
        }

        internal static string FollowUp(int model, string action, string args)
        {
            Command source = Lookup(model, action);
            var values = Arguments(model, source, args);
            // The arguments are validated before the Follow check, so bad input throws even when
            // there is no follow-up.
            if (source.Follow.Length == 0) return "";
            Command follow = Lookup(model, source.Follow);
            if (follow.Parameters.Length == 0) return follow.Template;
            string kind = follow.Parameters[0];
            // The follow-up gets one argument: the source's t value when its first parameter is
            // t:preset or t:useredid, otherwise "0". That value passes through the follow action's
            // own validation. Example: t=3 with t:preset builds the follow action with "3".
            return Build(model, source.Follow, kind == "t:preset" || kind == "t:useredid" ? values["t"] : "0");
        }

        private static Dictionary<string, string> Arguments(int model, Command command, string args)
        {
            args = args ?? "";
            foreach (char value in args)
            {
                // Control characters, non-ASCII and '!' are rejected before any splitting.
                if (value < 32 || value > 126 || value == '!')
                    throw new ArgumentException("Use printable ASCII without !.");
            }
            var values = new Dictionary<string, string>();
            int start = 0;
            // Each parameter except the last takes the next space-delimited token after leading
            // spaces are skipped. The last takes the rest of the string, so labels may contain
            // spaces. Example: "a:input b:text" with "2  Lobby Left" gives a="2" and b="Lobby
            // Left". Missing tokens come through as "" and fail validation.
            for (int position = 0; position < command.Parameters.Length; position++)
            {
                string[] descriptor = command.Parameters[position].Split(':');
                while (start < args.Length && args[start] == ' ') start++;
                int end = position == command.Parameters.Length - 1 ? args.Length : args.IndexOf(' ', start);
                if (end < 0) end = args.Length;
                string raw = args.Substring(start, end - start);
                // Labels keep trailing spaces, and those spaces count toward their length limit.
                if (descriptor[1] != "text" && descriptor[1] != "wallname") raw = raw.TrimEnd(' ');
                // Values are stored in parameter order, so later kinds can read earlier ones such
                // as wallRows, wallCols or family.
                values[descriptor[0]] = Validate(model, command, descriptor[0], descriptor[1], raw, values);
                start = end;
            }
            // When there are parameters, the last one absorbs any extra text, so this check
            // applies only to parameterless actions.
            if (command.Parameters.Length == 0 && args.Trim().Length != 0)
                throw new ArgumentException("This action takes no arguments.");
            return values;
        }

        private static int Integer(string text, int min, int max)
        {
            int value;
            // NumberStyles.None accepts digits only, with no sign, spaces or separators. Values
            // that overflow int also fail.
            if (!int.TryParse(text, NumberStyles.None, Invariant, out value) || value < min || value > max)
                throw new ArgumentException("Expected an integer in " + min + ".." + max + ".");
            return value;
        }

        private static string Bounded(string text, int min, int max)
        {
            // Parsing and reprinting drops leading zeros: "007" becomes "7".
            return Integer(text, min, max).ToString(Invariant);
        }

        private static string Validate(int model, Command command, string name, string kind, string raw,
            Dictionary<string, string> values)
        {
            // Models 100 and up take their output count from model-100 and allow 64 presets.
            // Others use model/10 and allow 8. Example: 160 gives 60 outputs and 44 gives 4.
            bool extended = model >= 100;
            int controllerOutputs = extended ? model - 100 : model / 10;
            int maxPresets = extended ? 64 : 8;
            switch (kind)
            {
                case "input": case "output":
                    // Only a parameter named t may be 0.
                    return Bounded(raw, name == "t" ? 0 : 1, controllerOutputs);
                case "cecin": case "cecout": case "inputall":
                    return Bounded(raw, 0, controllerOutputs);
                case "rows": case "physicaloutput":
                    return Bounded(raw, 1, controllerOutputs);
                case "mcols":
                    return Bounded(raw, 1, int.Parse(values["wallCols"], Invariant));
                case "mrows":
                    return Bounded(raw, 1, int.Parse(values["wallRows"], Invariant));
                case "screen":
                    return Bounded(raw, 1, int.Parse(values["wallRows"], Invariant) * int.Parse(values["wallCols"], Invariant));
                case "mosaic":
                    return Bounded(raw, 1, 8);
                case "cols":
                    // Integer division: 16 outputs with wallRows 3 allows up to 5 columns.
                    return Bounded(raw, 1, controllerOutputs / int.Parse(values["wallRows"], Invariant));
                case "port":
                    return Bounded(raw, 1, 65535);
                case "card":
                    return Bounded(raw, 1, 4);
                case "preset":
                    return Bounded(raw, 1, maxPresets);
                case "controlid":
                    // Zero-padded to three digits: "7" becomes "007".
                    return Integer(raw, 0, 999).ToString("D3", Invariant);
                case "resolution":
                    int[] caps = { 17, 12, 13, 28 };
                    // The family value picks the cap by position. Example: family 2 allows 0..12.
                    return Bounded(raw, 0, caps[int.Parse(values["family"], Invariant) - 1]);
                case "edid":
                    // Examples: model 44 (4 outputs) allows 1..21, model 88 allows 1..31, and
                    // model 124 allows 1..36.
                    return Bounded(raw, 1, extended ? 20 + Math.Min(16, controllerOutputs) : controllerOutputs == 4 ? 21 : 31);
                case "enum":
                    string[] options = command.Options;
                    for (int index = 0; index < options.Length; index++)
                    {
                        string option = options[index];
                        int equals = option.IndexOf('=');
                        string code = option.Substring(0, equals);
                        // Either the code or the label matches exactly, with case. The code is
                        // returned, and the first match wins.
                        if (raw == code || raw == option.Substring(equals + 1)) return code;
                    }
                    throw new ArgumentException("Select a documented option.");
                case "useredid":
                    return Bounded(raw, 1, 2);
                case "text": case "wallname":
                    // Labels must not be all spaces and may have up to 16 characters for text or
                    // 32 for wallname.
                    if (raw.Trim().Length == 0 || raw.Length > (kind == "text" ? 16 : 32))
                        throw new ArgumentException("Matrix label length outside the allowed range.");
                    return raw;
                case "token":
                    if (!Regex.IsMatch(raw, @"\A[A-Za-z0-9_-]{1,32}\z"))
                        throw new ArgumentException("Invalid IR token.");
                    return raw;
                case "ip":
                    string[] octets = raw.Split('.');
                    if (octets.Length != 4) throw new ArgumentException("Expected four IPv4 octets.");
                    for (int index = 0; index < octets.Length; index++)
                    {
                        // The length cap applies before parsing, and normalization turns "010"
                        // into "10".
                        if (octets[index].Length > 3) throw new ArgumentException("IPv4 octet too long.");
                        octets[index] = Bounded(octets[index], 0, 255);
                    }
                    return string.Join(".", octets);
                case "hex":
                    // Spaces are removed and letters uppercased. The length must be even so the
                    // digits form whole bytes.
                    string hex = raw.Replace(" ", "").ToUpperInvariant();
                    if (hex.Length < 2 || hex.Length > 8192 || hex.Length % 2 != 0
                        || !Regex.IsMatch(hex, @"\A[0-9A-F]+\z"))
                        throw new ArgumentException("Expected 1 to 4096 hexadecimal bytes.");
                    return hex;
                case "outputs":
                    var outputs = new List<string>();
                    foreach (string value in raw.Split(','))
                    {
                        string output = Bounded(value.Trim(), 0, controllerOutputs);
                        // Values are normalized before the duplicate check, so "3, 03,1" becomes
                        // "3,1" with first-seen order kept.
                        if (!outputs.Contains(output)) outputs.Add(output);
                    }
                    // 0 stands for every output, so it must appear alone.
                    if (outputs.Contains("0") && outputs.Count != 1)
                        throw new ArgumentException("Use 0 alone for all outputs.");
                    return string.Join(",", outputs);
            }
            // A kind in the resource that no case handles is reported as bad data.
            throw new InvalidDataException("Unknown matrix parameter type.");
        }
    }
}
