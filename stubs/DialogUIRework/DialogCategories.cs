// Stand-in for DialogUIRework's tab table: the tabs in menu order, each with its keywords.
using System.Collections.Generic;

namespace DialogUIRework
{
    public static class DialogCategories
    {
        /// <summary>
        /// The tabs in menu order, each with the words that put a dialog option under it when found
        /// in the option's preset name (any case). "Other" takes the options no tab claims, and
        /// "All" lists every option. AddKeywords adds tabs and words.
        /// </summary>
        public static readonly Dictionary<string, List<string>> CategoryKeywords = new()
        {
            ["Dialogue"] = new List<string> { "talk", "greet", "hello", "goodbye", "introduce" },
            ["Investigation"] = new List<string> { "ask", "question", "seen", "evidence", "search" },
            ["Transaction"] = new List<string> { "buy", "sell", "pay", "price", "bribe" },
            ["Confrontation"] = new List<string> { "threaten", "accuse", "arrest", "confront" },
            ["Medical"] = new List<string> { "medical", "hospital", "heal", "fees" },
            ["Other"] = new List<string>(),
            ["All"] = new List<string>(),
        };
    }
}
