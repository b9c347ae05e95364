namespace DetectiveRoutine.Model
{
    public static partial class Divisions
    {
        /// <summary>
        /// Gives a division a new Greek letter: the first word of its name is replaced, and the
        /// whole old name is swapped for the new one in its office's address and room names. The
        /// name is set directly rather than through UpdateName, so the unique-name patch does not
        /// run again on its own rename.
        /// </summary>
        private static void Rename(Company c, string oldLetter, string freshLetter)
        {
            string formerName = c.name;
            if (string.IsNullOrEmpty(formerName)) return;
            // LetterOf matched the first word ignoring case, so that word is what is replaced,
            // however it is spelled; a name with a different first word gets a whole-word swap.
            string first = formerName.Split(' ')[0];
            string renamed = string.Equals(first, oldLetter, System.StringComparison.OrdinalIgnoreCase)
                ? freshLetter + formerName.Substring(first.Length)
                : Swap(formerName, oldLetter, freshLetter);
            if (renamed == formerName) return;

            c.name = renamed;
            // Rooms are named after the company ("COMPANYNAME east workshops"), so the full name is
            // swapped there; the letter alone could also match an unrelated word.
            RenameLocation(c.address, formerName, renamed);
            if (Plugin.Cfg.DebugLogging.Value)
                Plugin.Log.LogInfo($"[staff] renamed {formerName} to {renamed} (#{c.companyID}), office {c.address?.name ?? "none"}");
        }
    }
}
