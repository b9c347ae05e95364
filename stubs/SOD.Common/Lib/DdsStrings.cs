// Stand-in for SOD.Common's access to the game's strings table (dictionary name -> key -> text,
// e.g. "dds.blocks" -> block id -> the block's text), the game's own table (Strings.textTable).
using System.Collections.Generic;

namespace SOD.Common.Lib
{
    public static class DdsStrings
    {
        /// <summary>The table: dictionary name, then key, to text.</summary>
        public static Dictionary<string, Dictionary<string, string>> Table => global::Strings.textTable;

        public static void AddOrUpdate(string dictionary, string key, string value)
        {
            if (!Table.TryGetValue(dictionary, out var entries)) Table[dictionary] = entries = new Dictionary<string, string>();
            entries[key] = value ?? "";
        }

        /// <summary>The text under the key, or "" when there is none.</summary>
        public static string Get(string dictionary, string key)
            => key != null && Table.TryGetValue(dictionary, out var entries) && entries.TryGetValue(key, out var text) ? text : "";
    }
}
