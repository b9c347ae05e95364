using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using SOD.Common;

namespace DetectiveRoutine.Dialog;

// DialogUIRework renders the answers. The trouble is when it renders them.
//
// It swaps `categorizedOptions` for a new display list and rebuilds the tab menu,
// so after a rebuild during speech `currentCategory` may name a tab the new menu
// does not have and our lines sit under no tab. We take the tabs from the one
// loaded UI by reflection rather than linking against DialogUIRework's types.
public static class DialogUiReworkBridge
{
    // Keyword registered for a tab of our own.
    const string OwnKeyword = "[detective-routine]";
    /// <summary>
    /// Set by Watch when the menu rebuilds during speech. It is cleared here once the tab is
    /// repaired or the conversation has ended.
    /// </summary>
    static bool _redo;
    /// <summary>
    /// The reflected UI handles are cached after the first lookup that finds the UI. While the UI
    /// is not found, every pending repair retries the lookup.
    /// </summary>
    static object _ui;
    static FieldInfo _current;
    static FieldInfo _options;
    static MethodInfo _switch;

    static bool Speaking()
    {
        Interactable talk = InteractionController.Instance?.talkingTo;
        return talk != null && talk.speechController != null && talk.speechController.speechActive;
    }

    public static void Tick()
    {
        // Nothing is pending, so every frame without a mid-speech rebuild costs only this check.
        if (!_redo)
        {
            return;
        }
        try
        {
            InteractionController ic = InteractionController.Instance;
            if (ic == null || !ic.dialogMode)
            {
                _redo = false; // the conversation ended before we could redo it
                return;
            }
            // The flag stays set, so the repair waits for a later Tick after the speech ends.
            if (Speaking())
            {
                return; // still talking
            }
            // Cleared before the repair, so a repair that throws is not retried on every following
            // tick.
            _redo = false;

            if (_ui == null)
            {
                System.Type ui = System.AppDomain.CurrentDomain.GetAssemblies()
                    .FirstOrDefault(a => a.GetName().Name == "DialogUIRework")
                    ?.GetType("DialogUIRework.DialogUIReworkPlugin");
                _ui = ui?.GetField("TabbedDialogUI", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)?.GetValue(null);
                System.Type tabs = _ui?.GetType();
                _current = tabs?.GetField("currentCategory", BindingFlags.Instance | BindingFlags.NonPublic);
                _options = tabs?.GetField("categorizedOptions", BindingFlags.Instance | BindingFlags.NonPublic);
                _switch = tabs?.GetMethod("SwitchToTab", BindingFlags.Instance | BindingFlags.Public);
            }
            if (_ui == null || _switch == null)
            {
                return;
            }
            // An empty menu has no tab to switch to, and First() below would throw on it.
            if (_options?.GetValue(_ui) is not System.Collections.IDictionary opts || opts.Count == 0)
            {
                return;
            }
            string current = _current?.GetValue(_ui) as string;
            // Keep the current tab if the new menu still has it. Otherwise take the first tab that
            // is not "All", and "All" only when it is the only tab. For example, keys {"All",
            // "Dialogue"} with current "Medical" give "Dialogue".
            string keep = (current is not null && opts.Contains(current))
                ? current
                : (System.Linq.Enumerable.Cast<string>(opts.Keys).FirstOrDefault(k => k != "All")
                   ?? System.Linq.Enumerable.Cast<string>(opts.Keys).First());
            _switch.Invoke(_ui, new object[] { keep });
            Plugin.Log.LogInfo($"[dialog] DialogUIRework: menu rebuilt mid-speech, showing the '{keep}' tab again");
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogWarning($"[dialog] DialogUIRework tab repair failed: {e.Message}");
        }
    }

    // Tabs DialogUIRework already has.
    static readonly System.Collections.Generic.HashSet<string> BuiltIn = new System.Collections.Generic.HashSet<string>
    {
        "Dialogue", "Investigation", "Transaction", "Confrontation", "Medical", "Other", "All",
    };

    /// <summary>
    /// This is looked up again on every call and not cached.
    /// </summary>
    static System.Type TabbedDialogUI() => System.AppDomain.CurrentDomain.GetAssemblies()
        .FirstOrDefault(a => a.GetName().Name == "DialogUIRework")
        ?.GetType("DialogUIRework.TabbedDialogUI");

    // Places the given message IDs under a tab of DialogUIRework through its AddIDs.
    // A tab it does not have is registered first through its AddKeywords; if that
    // fails, the lines go under the fallback tab.
    public static void Install(string category, string[] messageIds, string fallback = "Dialogue")
    {
        System.Type tabs = TabbedDialogUI();
        if (tabs == null || messageIds.Length == 0)
        {
            return;
        }
        // Only the overload taking (string, string[]) is accepted.
        MethodInfo add = tabs.GetMethod("AddIDs", BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(string), typeof(string[]) }, null);
        if (add == null)
        {
            return;
        }
        // Built-in tabs need no registration. The fallback is used as given, without being
        // registered.
        if (!BuiltIn.Contains(category) && !EnsureCategory(tabs, category))
        {
            Plugin.Log.LogWarning($"[dialog] DialogUIRework: could not add the '{category}' tab, using '{fallback}' instead.");
            category = fallback;
        }
        try
        {
            add.Invoke(null, new object[] { category, messageIds });
            Plugin.Log.LogInfo($"[dialog] placed {messageIds.Length} lines in the '{category}' tab of DialogUIRework.");
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogWarning($"[dialog] DialogUIRework integration failed: {e.Message}");
        }
    }

    // Registers the category with our own keyword through DialogUIRework's AddKeywords
    // and reports whether its keyword table now holds it.
    static bool EnsureCategory(System.Type type, string category)
    {
        // These are declared outside the try so the finally block can still put "All" back after
        // an early return or an exception.
        System.Collections.IDictionary dict = null;
        object wasAll = null;
        try
        {
            MethodInfo addKw = type.GetMethod("AddKeywords", BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(string), typeof(string[]) }, null);
            dict = type.Assembly.GetType("DialogUIRework.DialogCategories")?.GetField("CategoryKeywords", BindingFlags.Public | BindingFlags.Static)?.GetValue(null) as System.Collections.IDictionary;
            if (addKw == null || dict == null)
            {
                return false;
            }
            // Keep "All" out of the table while our category is added, and put it back after.
            if (!dict.Contains(category) && dict.Contains("All"))
            {
                wasAll = dict["All"];
                dict.Remove("All");
            }
            addKw.Invoke(null, new object[] { category, new[] { OwnKeyword } });
            // Success is judged by the keyword table, not by anything AddKeywords returns.
            return dict.Contains(category);
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogWarning($"[dialog] DialogUIRework: adding the '{category}' tab failed: {e.Message}");
            return false;
        }
        finally
        {
            try
            {
                // Restore only what was removed, and only if it is still missing, so Add does not
                // throw on a duplicate key.
                if (wasAll is not null && dict is not null && !dict.Contains("All"))
                {
                    dict.Add("All", wasAll);
                }
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogError($"[dialog] DialogUIRework: could not restore the 'All' tab: {e.Message}");
            }
        }
    }

    /// <summary>
    /// Runs last after every rebuild of the dialogue menu and, when the rebuild
    /// happened while someone is speaking, marks the tab for repair in <c>Tick</c>.
    /// </summary>
    [HarmonyPatch(typeof(InteractionController), nameof(InteractionController.RefreshDialogOptions))]
    public static class Watch
    {
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        public static void Postfix()
        {
            // Any failure is swallowed so it never escapes from RefreshDialogOptions.
            try
            {
                // Only a rebuild during speech is repaired; a redraw the player made
                // by clicking a tab is left alone.
                if (Speaking())
                {
                    // This only marks the repair. The tab switch itself waits in Tick until the
                    // speech is over.
                    _redo = true;
                }
            }
            catch
            {
            }
        }
    }
}
