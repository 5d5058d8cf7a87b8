/*
 * Splits a command-line array into named options with values and bare switches, both matched
 * case-insensitively. Required then fetches an option that must carry a non-blank value.
 */
using System;
using System.Collections.Generic;

internal sealed record OptionSet(IReadOnlyDictionary<string, string> Values, IReadOnlySet<string> Switches)
{
    public string Required(string name)
    {
        // A present but whitespace-only value counts as missing.
        if (!Values.TryGetValue(name, out var value) || string.IsNullOrWhiteSpace(value))
        {
            throw new ArgumentException("Missing required option " + name);
        }

        return value;
    }

    public static OptionSet Parse(string[] arguments)
    {
        var options = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var switches = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        for (var index = 0; index < arguments.Length; index++)
        {
            var current = arguments[index];
            if (!current.StartsWith("--", StringComparison.Ordinal))
            {
                throw new ArgumentException("Options must use --name syntax: " + current);
            }

            // The next argument becomes the value unless it also starts with "--", so "--out a
            // --force" gives option --out=a and switch --force. Keys keep their dashes, and a
            // repeated name keeps its last value.
            if (index + 1 < arguments.Length && !arguments[index + 1].StartsWith("--", StringComparison.Ordinal))
            {
                options[current] = arguments[++index];
            }
            else
            {
                switches.Add(current);
            }
        }

        return new OptionSet(options, switches);
    }
}
