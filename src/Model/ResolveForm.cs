using System;

namespace DetectiveRoutine.Model;

/// <summary>
/// A murder case's accusation, read from the case's resolve form: the question the
/// detective types the culprit's name into, and the citizen that name resolves to.
/// </summary>
public static class ResolveForm
{
    /// <summary>The outcomes, in the order they are checked. Kept apart
    /// from the formatting so the states are testable on their own.</summary>
    public enum State { NoCase, NotMurder, NoQuestion, Unanswered, Unknown, Unavailable, Named }

    /// <summary>The result of reading the accusation. <see cref="Human"/> is set when
    /// <see cref="State"/> is <see cref="State.Named"/> or <see cref="State.Unavailable"/>;
    /// <see cref="Input"/> is what the detective typed, for the messages that quote it.</summary>
    public sealed record Answer(State State, Case? Case, Human? Human, string Input);

    /// <summary>Is this a murder case?</summary>
    public static bool IsMurder(Case c) => c.caseType == Case.CaseType.Murder;

    /// <summary>The case currently open in the case panel, or null.</summary>
    public static Case? ActiveCase() => CasePanelController.Instance?.activeCase;

    /// <summary>
    /// The open case with this id, or null.
    /// </summary>
    public static Case? ById(int? id)
    {
        if (!id.HasValue) return null;

        CasePanelController? panel = CasePanelController.Instance;
        if (panel == null) return null;

        // The open case is tried first, then the panel's other active cases; the first one with a
        // matching id wins.
        if (panel.activeCase != null && panel.activeCase.id == id) return panel.activeCase;
        Il2CppSystem.Collections.Generic.List<Case>? cases = panel.activeCases;
        if (cases == null) return null;
        foreach (Case? c in cases)
        {
            if (c != null && c.id == id) return c;
        }
        return null;
    }

    /// <summary>
    /// The case's Arrest question, found by its input type, or null.
    /// </summary>
    public static Case.ResolveQuestion? ArrestQuestion(Case c)
    {
        Il2CppSystem.Collections.Generic.List<Case.ResolveQuestion>? questions = c.resolveQuestions;
        if (questions == null) return null;
        foreach (Case.ResolveQuestion? q in questions)
        {
            if (q != null && q.inputType == Case.InputType.Arrest) return q;
        }
        return null;
    }

    public static Case.ResolveQuestion? NameQuestion(Case c)
    {
        Il2CppSystem.Collections.Generic.List<Case.ResolveQuestion>? questions = c.resolveQuestions;
        if (questions == null) return null;

        // The Arrest question's revengeObjective, when set, names the question that holds the
        // culprit's name; the match ignores case. Only when that finds nothing does the first
        // NPCName question stand in.
        string? objective = ArrestQuestion(c)?.revengeObjective;
        if (!string.IsNullOrEmpty(objective))
        {
            foreach (Case.ResolveQuestion? q in questions)
            {
                if (q?.name != null && string.Equals(q.name.ToLower(), objective.ToLower(),
                        StringComparison.Ordinal)) return q;
            }
        }
        foreach (Case.ResolveQuestion? q in questions)
        {
            if (q != null && q.inputType == Case.InputType.NPCName) return q;
        }
        return null;
    }

    /// <summary>
    /// Read the accusation of the case passed in; <see cref="ReadActive"/> is the
    /// usual call.
    /// </summary>
    public static Answer Read(Case? c)
    {
        if (c == null)        return new Answer(State.NoCase, null, null, "");
        if (!IsMurder(c))     return new Answer(State.NotMurder, c, null, "");

        Case.ResolveQuestion? q = NameQuestion(c);
        if (q == null)        return new Answer(State.NoQuestion, c, null, "");

        // A null input is treated as empty, so Unanswered covers null, empty and whitespace-only
        // text alike.
        string input = q.input ?? "";
        if (string.IsNullOrWhiteSpace(input))
            return new Answer(State.Unanswered, c, null, "");

        Human? human = CitizenNamed(input);
        if (human == null)
            return new Answer(State.Unknown, c, null, input);
        // A found citizen is still unavailable when it is the player, dead or removed from the
        // world; the human is kept so messages can name them.
        if (human.isPlayer || human.isDead || human.removedFromWorld)
            return new Answer(State.Unavailable, c, human, input);

        return new Answer(State.Named, c, human, input);
    }

    /// <summary>Read the accusation of the case open in the case panel.</summary>
    public static Answer ReadActive() => Read(ActiveCase());

    private static string? _lastInput;

    private static int _lastHumanId = -1;

    /// <summary>
    /// The citizen whose name matches the typed text, ignoring case, or null. The last
    /// match is remembered against the typed text and looked up again by its id.
    /// </summary>
    public static Human? CitizenNamed(string input)
    {
        // The cache only helps when the same text is typed again; a stale id whose human can no
        // longer be found falls through to a full directory scan.
        if (_lastInput == input && _lastHumanId >= 0)
        {
            Human? cached = Arrests.HumanById(_lastHumanId);
            if (cached != null) return cached;
        }

        Il2CppSystem.Collections.Generic.List<Citizen>? directory = CityData.Instance?.citizenDirectory;
        if (directory == null) return null;

        // Both sides are lowercased before an exact compare, so "Ann" matches "ann" and no
        // trimming is done.
        string wanted = input.ToLower();
        foreach (Citizen? c in directory)
        {
            if (c == null) continue;
            string? name = c.GetCitizenName();
            if (name != null && name.ToLower() == wanted)
            {
                // Only a hit is remembered; a miss leaves the previous entry in place, so unknown
                // names are scanned again on every call.
                _lastInput    = input;
                _lastHumanId  = c.humanID;
                return c;
            }
        }
        return null;
    }

    /// <summary>
    /// Clears the remembered match so the next lookup scans the citizen directory afresh.
    /// </summary>
    public static void Reset()
    {
        _lastInput   = null;
        _lastHumanId = -1;
    }

    /// <summary>
    /// Re-check whether the accusation still supports the arrest, and run the case's
    /// validation when asked to or when the question has just become valid. null when the
    /// case has no Arrest question.
    /// </summary>
    public static bool? RefreshArrestQuestion(Case c, bool full)
    {
        Case.ResolveQuestion? q = ArrestQuestion(c);
        if (q == null) return null;

        bool wasValid = q.isValid;
        bool changed  = q.UpdateValid(c);
        // Validation runs only on a request for a full check or when the question turns from
        // invalid to valid; a change back to invalid does not trigger it.
        if (full || (changed && !wasValid)) c.ValidationCheck();
        return q.isValid;
    }
}
