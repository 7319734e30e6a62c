using System;
using System.Linq;

namespace CommandSender
{
    /// <summary>
    /// Builds Launchpad/ENGAGE wire packets: [COMMAND*param1*param2*...*paramN]
    ///
    /// Brackets, parameters separated by * and no trailing delimiter.
    /// </summary>
    internal static class LaunchpadPacket
    {
        public const char STX = '[';
        public const char ETX = ']';
        public const char DLM = '*';

        /// <summary>
        /// Special values for the surface tokens: "_ALL_" addresses every surface,
        /// while 255 addresses every play control.
        /// </summary>
        public const string ALL_SURFACES = "_ALL_";
        public const string ALL_PLAY_CONTROLS = "255";

        /// <summary>
        /// Builds a packet. Parameters that are blank are still sent so Launchpad keeps its
        /// positional meaning.
        /// </summary>
        public static string Build(char cmd, params object[] parameters)
        {
            if (parameters == null || parameters.Length == 0)
            {
                // Build('H') gives "[H]".
                return $"{STX}{cmd}{ETX}";
            }

            // The first parameter follows the command letter with no delimiter. Nulls become "".
            // Build('B', 2, null, "x") gives "[B2**x]".
            string joined = string.Concat(
                parameters[0]?.ToString(),
                string.Concat(parameters.Skip(1).Select(p => $"{DLM}{Convert.ToString(p)}")));

            return $"{STX}{cmd}{joined}{ETX}";
        }

        /// <summary>
        /// Like Build, but with a delimiter directly before the closing bracket.
        /// </summary>
        public static string BuildTrailing(char cmd, params object[] parameters)
        {
            string built = Build(cmd, parameters);
            // Drops the closing bracket and appends "*]": "[B2]" becomes "[B2*]", and "[X]"
            // becomes "[X*]".
            return built[..^1] + DLM + ETX;
        }

        /// <summary>The Launchpad protocol's own true/false representation.</summary>
        public static string Bool(bool value) => value ? "T" : "F";
    }
}
