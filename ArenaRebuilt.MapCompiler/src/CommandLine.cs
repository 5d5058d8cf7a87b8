namespace ArenaRebuilt.MapCompiler;

/// <summary>
/// Options read the way the foundation tool's OptionSet reads them: names keep their "--" prefix
/// and match case-insensitively, a following token that does not begin with "--" is the option's
/// value, a repeated option keeps its last value, and an option with no value is a switch.
/// </summary>
internal sealed record CommandLine(IReadOnlyDictionary<string, string> Values, IReadOnlySet<string> Switches)
{
    public static CommandLine Parse(string[] arguments)
    {
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var switches = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (var index = 0; index < arguments.Length; index++)
        {
            var current = arguments[index];
            Safety.Require(current.StartsWith("--", StringComparison.Ordinal), "OPTION_SYNTAX_INVALID:" + current);
            if (index + 1 < arguments.Length && !arguments[index + 1].StartsWith("--", StringComparison.Ordinal))
                values[current] = arguments[++index];
            else
                switches.Add(current);
        }
        return new CommandLine(values, switches);
    }

    /// <summary>
    /// A missing option and one whose value is only whitespace are both refused.
    /// </summary>
    public string Required(string name)
    {
        Safety.Require(Values.TryGetValue(name, out var value) && !string.IsNullOrWhiteSpace(value), "OPTION_REQUIRED:" + name);
        return value!;
    }

    public bool HasSwitch(string name) => Switches.Contains(name);
}
