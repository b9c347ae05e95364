using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace DetectiveRoutine.Dialog
{
    /// <summary>
    /// Optional bridge to DialogUIRework: where that mod is loaded, this mod's lines are
    /// placed in one of its tabs. Where it is absent, none of this runs.
    ///
    /// Everything is done through reflection against DialogUIRework's public static API,
    /// so there is no hard reference to an assembly that may not be installed.
    /// </summary>
    public static class DialogUiReworkBridge
    {
        /// The keyword recorded on our categories, so that a tab created by this mod has
        /// something to hold it open.
        private const string OwnKeyword = "[detective-routine]";

        /// Categories that exist in DialogUIRework itself, so no group needs creating.
        private static readonly HashSet<string> BuiltIn = new()
        {
            "Dialogue",
            "Investigation",
            "Transaction",
            "Confrontation",
            "Medical",
            "Other",
            "All",
        };

        /// <summary>
        /// Looked up by assembly name at call time, so nothing here fails when DialogUIRework is
        /// not loaded; null means it is absent.
        /// </summary>
        private static Type TabbedDialogUI() =>
            AppDomain.CurrentDomain.GetAssemblies()
                .FirstOrDefault(a => a.GetName().Name == "DialogUIRework")
                ?.GetType("DialogUIRework.TabbedDialogUI");

        /// <summary>
        /// Files <paramref name="messageIds"/> under <paramref name="category"/>, creating
        /// the tab first if the mod has never heard of it. If that cannot be done the lines
        /// go under <paramref name="fallback"/> instead.
        /// </summary>
        public static void Install(string category, string[] messageIds, string fallback = "Dialogue")
        {
            var type = TabbedDialogUI();
            // With no mod or nothing to file there is nothing to do, and no tab is created for an
            // empty list.
            if (type == null || messageIds.Length == 0) return;

            // AddIDs(category, string[]) files the given message ids under the category.
            var add = type.GetMethod(
                "AddIDs",
                BindingFlags.Public | BindingFlags.Static,
                null,
                new[] { typeof(string), typeof(string[]) },
                null);
            // Without AddIDs the lines cannot be filed at all, so no tab is created either.
            if (add == null) return;

            // Built-in names skip creation. If creation fails the fallback is used as given and is
            // not checked or created itself.
            if (!BuiltIn.Contains(category) && !EnsureCategory(type, category))
            {
                Plugin.Log.LogWarning(
                    $"[dialog] DialogUIRework: could not add the '{category}' tab, using '{fallback}' instead.");
                category = fallback;
            }

            try
            {
                // A failure inside AddIDs arrives wrapped by reflection and is only logged; the
                // lines then stay out of the tabs.
                add.Invoke(null, new object[] { category, messageIds });
                Plugin.Log.LogInfo(
                    $"[dialog] placed {messageIds.Length} lines in the '{category}' tab of DialogUIRework.");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"[dialog] DialogUIRework integration failed: {e.Message}");
            }
        }

        /// <summary>
        /// Makes a tab the mod has not seen before, through its public AddKeywords method.
        /// </summary>
        /// <remarks>
        /// While the category is added, the 'All' entry is taken out of the mod's keyword
        /// table, and it is put back afterwards exactly as it was.
        /// </remarks>
        private static bool EnsureCategory(Type type, string category)
        {
            IDictionary keywords = null;
            object all = null;
            try
            {
                var add = type.GetMethod(
                    "AddKeywords",
                    BindingFlags.Public | BindingFlags.Static,
                    null,
                    new[] { typeof(string), typeof(string[]) },
                    null);
                // The table is read from the field itself, so removing 'All' below changes the
                // live table, not a copy.
                keywords = type.Assembly.GetType("DialogUIRework.DialogCategories")
                    ?.GetField("CategoryKeywords", BindingFlags.Public | BindingFlags.Static)
                    ?.GetValue(null) as IDictionary;
                if (add == null || keywords == null) return false;

                // 'All' is lifted out only when the category is new, so a new tab is not placed
                // after it; if the category already exists nothing is moved.
                if (!keywords.Contains(category) && keywords.Contains("All"))
                {
                    all = keywords["All"];
                    keywords.Remove("All");
                }
                // The tab carries our own keyword so that it has at least one entry.
                add.Invoke(null, new object[] { category, new[] { OwnKeyword } });
                // Success is judged by the table afterwards, not by the call, since AddKeywords
                // returns nothing to check.
                return keywords.Contains(category);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"[dialog] DialogUIRework: adding the '{category}' tab failed: {e.Message}");
                return false;
            }
            finally
            {
                // 'All' is always put back, whatever the outcome.
                try
                {
                    // Re-adding to a dictionary appends, so 'All' ends up after the new category.
                    // It is skipped if 'All' has come back some other way, which avoids a
                    // duplicate-key error.
                    if (all != null && keywords != null && !keywords.Contains("All")) keywords.Add("All", all);
                }
                catch (Exception e)
                {
                    Plugin.Log.LogError($"[dialog] DialogUIRework: could not restore the 'All' tab: {e.Message}");
                }
            }
        }
    }
}
