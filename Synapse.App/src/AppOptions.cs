/*
 * Parses the command line into an immutable options record: each flag produces a changed copy
 * through a with-expression, and the profile name is checked once at the end.
 */
using System.Globalization;

namespace Synapse.App;

/// <summary>
/// The command line: [--profile NAME] [--minimized] [--exit-after SECONDS] [--demo]. Anything
/// else throws with a message for the user.
/// </summary>
public sealed record AppOptions(string Profile, bool Minimized, bool Demo, int? ExitAfter)
{
    public const string DefaultProfile = "default";

    public static AppOptions Parse(string[] args)
    {
        ArgumentNullException.ThrowIfNull(args);
        var options = new AppOptions(DefaultProfile, false, false, null);
        for (var i = 0; i < args.Length; i++)
        {
            // Takes the next argument as this flag's value and moves i past it; a missing value or
            // one starting with -- throws, e.g. --profile --demo.
            string Value() => i + 1 < args.Length && !args[i + 1].StartsWith("--", StringComparison.Ordinal)
                ? args[++i]
                : throw new ArgumentException($"{args[i]} needs a value.");
            // Flags may repeat and the last one wins. For --exit-after, NumberStyles.None rejects
            // signs, spaces and decimals, so 30 is accepted but +30, 0 and 1.5 are not.
            options = args[i] switch
            {
                "--profile" => options with { Profile = Value() },
                "--minimized" => options with { Minimized = true },
                "--demo" => options with { Demo = true },
                "--exit-after" => options with
                {
                    ExitAfter = int.TryParse(Value(), NumberStyles.None, CultureInfo.InvariantCulture, out var seconds) && seconds > 0
                        ? seconds
                        : throw new ArgumentException("--exit-after takes a whole number of seconds greater than zero."),
                },
                var other => throw new ArgumentException(
                    $"Unknown argument '{other}'.\n\nUsage: Synapse.App.exe [--profile NAME] [--minimized] [--exit-after SECONDS]"),
            };
        }

        // Validation runs after all flags are read, so a bad name from any --profile ends as an
        // ArgumentException with the user message.
        AppPaths.CheckProfile(options.Profile);
        return options;
    }
}
