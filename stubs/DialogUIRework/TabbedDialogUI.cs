// Stand-in for DialogUIRework's tabbed dialog UI: the options of the dialog menu sorted into tabs,
// and the tab shown.
//
// Each rebuild (after the game's RefreshDialogOptions) makes a new categorizedOptions: every
// option the player is offered goes under the tab its message id was filed under with AddIDs, else
// under the first tab one of whose keywords is in its preset name, else under "Other"; "All" lists
// them all. Only tabs with options are in the menu. The tab shown (currentCategory) is kept across
// rebuilds as it is, even when the new menu no longer has it; a new conversation starts on the
// first tab. SwitchToTab shows another tab of the menu.
using System;
using System.Collections.Generic;
using System.Linq;

namespace DialogUIRework
{
    public class TabbedDialogUI
    {
        /// <summary>The tab each message id was filed under by AddIDs.</summary>
        private static readonly Dictionary<string, string> TabOfId = new();

        private string currentCategory;
        private Dictionary<string, List<EvidenceWitness.DialogOption>> categorizedOptions = new();

        /// <summary>The tab shown; null when there is no menu.</summary>
        public string CurrentCategory => currentCategory;

        /// <summary>The tabs of the menu, in order.</summary>
        public IReadOnlyCollection<string> Tabs => categorizedOptions.Keys;

        /// <summary>The options under a tab of the menu (none when the menu has no such tab).</summary>
        public IReadOnlyList<EvidenceWitness.DialogOption> OptionsIn(string category)
            => category != null && categorizedOptions.TryGetValue(category, out var options)
                ? options
                : Array.Empty<EvidenceWitness.DialogOption>();

        /// <summary>The options the player sees: those under the tab shown.</summary>
        public IReadOnlyList<EvidenceWitness.DialogOption> ShownOptions => OptionsIn(currentCategory);

        /// <summary>Shows the given tab, if the menu has it.</summary>
        public void SwitchToTab(string category)
        {
            if (category != null && categorizedOptions.ContainsKey(category)) currentCategory = category;
        }

        /// <summary>Files the dialog lines with these message ids under the tab.</summary>
        public static void AddIDs(string category, string[] ids)
        {
            if (category == null || ids == null) return;
            foreach (var id in ids)
                if (!string.IsNullOrEmpty(id)) TabOfId[id] = category;
        }

        /// <summary>Adds the keywords to the tab, adding the tab at the end of the table if it is new.</summary>
        public static void AddKeywords(string category, string[] keywords)
        {
            if (category == null) return;
            if (!DialogCategories.CategoryKeywords.TryGetValue(category, out var words))
                DialogCategories.CategoryKeywords[category] = words = new List<string>();
            if (keywords == null) return;
            foreach (var word in keywords)
                if (!string.IsNullOrEmpty(word) && !words.Contains(word)) words.Add(word);
        }

        /// <summary>
        /// Sorts the options of whoever the player is talking to into a new menu of tabs, highest
        /// ranking first. Out of dialog the menu is empty and no tab is shown.
        /// </summary>
        public void Rebuild()
        {
            var menu = new Dictionary<string, List<EvidenceWitness.DialogOption>>();
            var ic = InteractionController.Instance;
            var options = ic != null && ic.dialogMode ? Offered(ic.talkingTo) : new List<EvidenceWitness.DialogOption>();
            if (options.Count == 0)
            {
                categorizedOptions = menu;
                currentCategory = null;
                return;
            }
            var sorted = options.OrderByDescending(o => o.preset != null ? o.preset.ranking : 0).ToList();
            foreach (var category in DialogCategories.CategoryKeywords.Keys)
            {
                var under = category == "All" ? sorted : sorted.Where(o => TabOf(o) == category).ToList();
                if (under.Count > 0) menu[category] = under;
            }
            categorizedOptions = menu;
            currentCategory ??= menu.Keys.First();
        }

        /// <summary>The tab an option goes under: by its message id, else by keyword, else "Other".</summary>
        private static string TabOf(EvidenceWitness.DialogOption option)
        {
            var preset = option.preset;
            if (preset != null && !string.IsNullOrEmpty(preset.msgID) && TabOfId.TryGetValue(preset.msgID, out var filed)
                && DialogCategories.CategoryKeywords.ContainsKey(filed))
                return filed;
            string name = preset?.presetName ?? "";
            foreach (var pair in DialogCategories.CategoryKeywords)
                if (pair.Key != "All" && pair.Value.Any(k => name.Contains(k, StringComparison.OrdinalIgnoreCase)))
                    return pair.Key;
            return "Other";
        }

        /// <summary>
        /// The options on offer: what the thing talked to offers, and its person's evidence card
        /// offers, once each, if the game's own check (DialogController.TestSpecialCaseAvailability)
        /// shows them.
        /// </summary>
        private static List<EvidenceWitness.DialogOption> Offered(Interactable talkingTo)
        {
            var options = new List<EvidenceWitness.DialogOption>();
            if (talkingTo == null) return options;
            if (talkingTo.dialogOptions != null)
                foreach (var pair in talkingTo.dialogOptions)
                    if (pair.Value != null)
                        foreach (var option in pair.Value)
                            if (option != null && !options.Contains(option)) options.Add(option);
            var card = talkingTo.isActor?.TryCast<Human>()?.evidenceEntry;
            if (card?.dialogOptions != null)
                foreach (var option in card.dialogOptions)
                    if (option != null && !options.Contains(option)) options.Add(option);
            var dialog = DialogController.Instance;
            var citizen = talkingTo.isActor?.TryCast<Citizen>();
            if (dialog != null) options.RemoveAll(o => !dialog.TestSpecialCaseAvailability(o.preset, citizen, o.jobRef));
            return options;
        }
    }
}
