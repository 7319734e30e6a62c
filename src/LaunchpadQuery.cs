using System;
using System.Collections.Generic;
using System.Linq;

namespace CommandSender
{
    /// <summary>
    /// One entry of a Property Inspector pick-list. <c>value</c> is the token that
    /// gets written into the packet (and stored on the key); <c>label</c> is what the user sees.
    /// </summary>
    public class ListItem
    {
        public string value { get; set; } = "";
        public string label { get; set; } = "";
    }

    internal static class LaunchpadQuery
    {
        /// <summary>
        /// The command a pick-list is read with; the list kind also decides how its reply is parsed.
        /// </summary>
        public static readonly Dictionary<string, char> ListKinds = new(StringComparer.OrdinalIgnoreCase)
        {
            ["surfaceIndex"] = 'A',
            ["surfaceName"] = 'A',
            ["clips"] = 'B',
            ["bugs"] = 'C',
            ["audio"] = 'D',
            ["playlistAudio"] = 'E',
            ["playlistBug"] = 'F',
            ["playlistVideo"] = 'G',
            ["links"] = 'I',
            ["running"] = 'K',
        };

        public static bool TryGetCommand(string listKind, out char command)
        {
            // A null kind is looked up as "", so it fails quietly instead of throwing.
            return ListKinds.TryGetValue(listKind ?? "", out command);
        }

        /// <summary>
        /// Splits a reply on line breaks and "*". Items are trimmed and empty items are dropped.
        /// </summary>
        public static List<string> SplitItems(string reply)
        {
            if (string.IsNullOrEmpty(reply))
            {
                return new List<string>();
            }

            // "*" also separates items, so a name containing "*" comes back split. Example:
            // "a\r\nb*c" gives [a, b, c].
            return reply.Split(new[] { "\r\n", "\r", "\n", "*" }, StringSplitOptions.None)
                        .Select(item => item.Trim())
                        .Where(item => item.Length > 0)
                        .ToList();
        }

        /// <summary>Parses items such as "[0]Program"; items without an index get their position.</summary>
        public static List<(int index, string name)> ParseIndexedList(string reply)
        {
            var items = new List<(int, string)>();
            List<string> parts = SplitItems(reply);

            for (int position = 0; position < parts.Count; position++)
            {
                string part = parts[position];
                int close = part.IndexOf(']');
                // close > 1 needs at least one character between the brackets. "[3]Aux" gives (3,
                // "Aux"); "[]Aux" and "[x]Aux" fall back to their position.
                if (part.StartsWith("[") && close > 1 && int.TryParse(part.Substring(1, close - 1), out int index))
                {
                    items.Add((index, part[(close + 1)..].Trim()));
                }
                else
                {
                    // The position is counted after empty items have been dropped.
                    items.Add((position, part));
                }
            }

            return items;
        }

        public class RunningItem
        {
            public int SurfaceIndex { get; set; }
            public string SurfaceName { get; set; } = "";
            public string Layer { get; set; } = "";
            public string Item { get; set; } = "";

            /// <summary>
            /// An empty Item means nothing is playing on that layer.
            /// </summary>
            public bool IsPlaying => Item.Length > 0;
        }

        public static List<RunningItem> ParseRunningItems(string reply)
        {
            var items = new List<RunningItem>();

            foreach (string part in SplitItems(reply))
            {
                string[] fields = part.Split(',');
                // Items with fewer than three comma fields are skipped. An unparseable index
                // becomes 0.
                if (fields.Length < 3)
                {
                    continue;
                }

                int.TryParse(fields[0].Trim(), out int index);
                items.Add(new RunningItem
                {
                    SurfaceIndex = index,
                    SurfaceName = fields[1].Trim(),
                    Layer = fields[2].Trim(),
                    Item = fields.Length > 3 ? fields[3].Trim() : ""
                });
            }

            return items;
        }

        public static List<ListItem> ToListItems(string listKind, string reply)
        {
            if (string.Equals(listKind, "surfaceIndex", StringComparison.OrdinalIgnoreCase))
            {
                // Example label: "0 — Program".
                return ParseIndexedList(reply)
                    .Select(surface => new ListItem
                    {
                        value = surface.index.ToString(),
                        label = surface.index + " — " + surface.name
                    })
                    .ToList();
            }

            if (string.Equals(listKind, "surfaceName", StringComparison.OrdinalIgnoreCase))
            {
                // The name is the stored value, so unnamed surfaces are left out.
                return ParseIndexedList(reply)
                    .Where(surface => !string.IsNullOrEmpty(surface.name))
                    .Select(surface => new ListItem { value = surface.name, label = surface.name })
                    .ToList();
            }

            if (string.Equals(listKind, "running", StringComparison.OrdinalIgnoreCase))
            {
                // Only layers that are playing are listed. The value is the surface index, so
                // several entries can share one value.
                return ParseRunningItems(reply)
                    .Where(item => item.IsPlaying)
                    .Select(item => new ListItem
                    {
                        value = item.SurfaceIndex.ToString(),
                        label = $"{item.SurfaceName} · {item.Layer}: {item.Item}"
                    })
                    .ToList();
            }

            // Every other kind uses each item as both value and label.
            return SplitItems(reply).Select(name => new ListItem { value = name, label = name }).ToList();
        }

        /// <summary>
        /// Reads the state letter (S, E or D) of a 1-based channel number from a state reply,
        /// ignoring every other character. Returns '?' when there is no such channel.
        /// </summary>
        public static char ChannelState(string reply, int channelNumber)
        {
            if (string.IsNullOrEmpty(reply))
            {
                return '?';
            }

            // Only S, E and D count, in either case. For "1S 2E 3d", channel 3 gives 'D'.
            string states = new string(reply.Where(c => c == 'S' || c == 'E' || c == 'D' || c == 's' || c == 'e' || c == 'd').ToArray());
            int offset = channelNumber - 1;
            // Channel 0 or below, or past the last state letter, gives '?'.
            return offset >= 0 && offset < states.Length ? char.ToUpperInvariant(states[offset]) : '?';
        }
    }
}
