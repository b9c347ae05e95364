// Stand-in for the game's cases and the case board (Case and its resolve questions, SideJob, CasePanelController, the resolve form's ResolveController and InputFieldController): plain data and the plain obvious behaviour the plug-in's code calls; no game rules.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>A case on the player's board: its questions to answer, and what is pinned to it.</summary>
public class Case : Il2CppSystem.Object
{
    private static int _nextId = 1;

    public enum CaseType { mainStory, Murder, Crime, Suicide, retirement, custom }
    public enum CaseStatus { handInCollected, closed }
    public enum InputType { Text, Toggle, NPCName, Arrest }

    public int id;
    public string name = "";
    public CaseType caseType;
    public CaseStatus caseStatus;
    public Il2CppSystem.Collections.Generic.List<ResolveQuestion> resolveQuestions = new();
    /// <summary>What is pinned on the case's board.</summary>
    public Il2CppSystem.Collections.Generic.List<CaseElement> caseElements = new();
    /// <summary>True when every required answer is valid, so the case can be handed in.</summary>
    public bool handInValid;
    /// <summary>Set once the case is resolved (handed in).</summary>
    public bool isSolved;

    public Case() { id = _nextId++; }

    public Case(string newName, CaseType newType, CaseStatus newStatus) : this()
    {
        name = newName ?? "";
        caseType = newType;
        caseStatus = newStatus;
    }

    /// <summary>Whether every required question is answered.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool ValidationCheck()
    {
        var all = true;
        foreach (var q in resolveQuestions)
            if (q != null && !q.isOptional && !q.UpdateValid(this))
                all = false;
        handInValid = all;
        return all;
    }

    /// <summary>The case is handed in: its answers are marked right or wrong and it is closed.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Resolve()
    {
        foreach (var q in resolveQuestions)
            q?.UpdateCorrect(this, true);
        isSolved = true;
        caseStatus = CaseStatus.closed;
    }

    /// <summary>One thing pinned on the board: the evidence's id and where it sits.</summary>
    public class CaseElement : Il2CppSystem.Object
    {
        public string id = "";
        public Il2CppSystem.Collections.Generic.List<Evidence.DataKey> dk = new();
        public Vector2 pinnedPosition;
    }

    /// <summary>A question of the resolve form, with what the player put in.</summary>
    public class ResolveQuestion : Il2CppSystem.Object
    {
        public string name = "";
        public InputType inputType;
        public bool displayObjective = true;
        public bool isOptional;
        public int reward;
        public int penalty;
        /// <summary>For an arrest question: the name of the question naming who is arrested.</summary>
        public string revengeObjective = "";
        public Il2CppSystem.Collections.Generic.List<string> correctAnswers = new();
        /// <summary>What the player typed (or chose).</summary>
        public string input = "";
        public bool isValid;
        public bool isCorrect;
        /// <summary>0..1; a toggle is done at 1.</summary>
        public float progress;

        public void SetProgress(float newProgress, bool forceUpdate = false)
        {
            progress = newProgress;
        }

        /// <summary>Valid when answered: a toggle when done, anything else when not blank.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool UpdateValid(Case forCase)
        {
            isValid = inputType == InputType.Toggle ? progress >= 1f : !string.IsNullOrWhiteSpace(input);
            return isValid;
        }

        /// <summary>Correct when the answer is one of the correct answers (ignoring case and spaces around).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool UpdateCorrect(Case forCase, bool resolve)
        {
            var given = (input ?? "").Trim();
            isCorrect = false;
            if (inputType == InputType.Toggle) isCorrect = progress >= 1f;
            else if (correctAnswers != null)
                foreach (var answer in correctAnswers)
                    if (answer != null && string.Equals(answer.Trim(), given, StringComparison.OrdinalIgnoreCase))
                        isCorrect = true;
            return isCorrect;
        }

        /// <summary>The question's text, with its reward and penalty when asked for.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public string GetText(Case forCase, bool includeReward, bool includePenalty)
        {
            var text = name;
            if (includeReward && reward != 0) text += $" (+{reward})";
            if (includePenalty && penalty != 0) text += $" (-{penalty})";
            return text;
        }
    }
}

/// <summary>A side job a citizen posts.</summary>
public class SideJob : Il2CppSystem.Object
{
}

/// <summary>The case board: the open cases, the active one, and what is pinned on them.</summary>
public class CasePanelController : UnityEngine.MonoBehaviour
{
    public CasePanelController() { }
    public CasePanelController(IntPtr ptr) : base(ptr) { }

    public static CasePanelController Instance;

    public Il2CppSystem.Collections.Generic.List<Case> activeCases = new();
    public Case activeCase;
    /// <summary>Closed cases, oldest first.</summary>
    public Il2CppSystem.Collections.Generic.List<Case> archivedCases = new();

    private void Awake() => Instance = this;

    public void SetActiveCase(Case newCase)
    {
        activeCase = newCase;
    }

    /// <summary>The case leaves the board.</summary>
    public void CloseCase(Case closing)
    {
        if (closing == null) return;
        activeCases.Remove(closing);
        archivedCases.Add(closing);
        if (activeCase == closing) activeCase = activeCases.Count > 0 ? activeCases[0] : null;
    }

    /// <summary>Redraws the case tabs: in the stand-in, an active case is kept on the board.</summary>
    public void UpdateCaseControls()
    {
        if (activeCase != null && !activeCases.Contains(activeCase)) activeCase = null;
    }

    /// <summary>Pins evidence on a case's board, showing the given keys.</summary>
    public void PinToCasePanel(Case pinTo, Evidence evidence, Il2CppSystem.Collections.Generic.List<Evidence.DataKey> keys,
        bool forceAutoPin, Vector2 forcedPosition, bool openEvidence)
    {
        if (pinTo == null || evidence == null) return;
        foreach (var existing in pinTo.caseElements)
            if (existing != null && existing.id == evidence.evID) return;
        var element = new Case.CaseElement { id = evidence.evID, pinnedPosition = forcedPosition };
        if (keys != null) foreach (var k in keys) element.dk.Add(k);
        pinTo.caseElements.Add(element);
    }
}

/// <summary>The resolve form of the active case: one input field per question, and the submit button.</summary>
public class ResolveController : UnityEngine.MonoBehaviour
{
    public ResolveController() { }
    public ResolveController(IntPtr ptr) : base(ptr) { }

    public static ResolveController Instance;

    public Il2CppSystem.Collections.Generic.List<InputFieldController> spawnedInputFields = new();
    public bool isValid;
    public TMPro.TextMeshProUGUI invalidText;
    public TMPro.TextMeshProUGUI descriptionText;
    public UnityEngine.UI.Button submitButton;

    private void Awake() => Instance = this;

    private static Case Active() => CasePanelController.Instance?.activeCase;

    /// <summary>One input field for each question of the active case.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateResolveFields()
    {
        foreach (var old in spawnedInputFields)
            if (old != null) Destroy(old.gameObject);
        spawnedInputFields.Clear();
        var c = Active();
        if (c?.resolveQuestions == null) return;
        foreach (var q in c.resolveQuestions)
        {
            if (q == null) continue;
            var field = new GameObject("InputField").AddComponent<InputFieldController>();
            field.transform.SetParent(transform);
            field.Setup(q, c);
            spawnedInputFields.Add(field);
        }
    }

    /// <summary>The form is valid when the active case passes its check.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ValidationUpdate()
    {
        var c = Active();
        isValid = c != null && c.ValidationCheck();
        foreach (var field in spawnedInputFields) field?.UpdateCheckbox();
    }

    /// <summary>Hands in the active case when the form is valid.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SubmitButton()
    {
        ValidationUpdate();
        var c = Active();
        if (c == null || !isValid) return;
        c.Resolve();
    }
}

/// <summary>One field of the resolve form: its question, title and checkbox.</summary>
public class InputFieldController : UnityEngine.MonoBehaviour
{
    public InputFieldController() { }
    public InputFieldController(IntPtr ptr) : base(ptr) { }

    public Case.ResolveQuestion question;
    public Case belongsToCase;
    public TMPro.TextMeshProUGUI titleText;
    public UnityEngine.UI.Image checkbox;
    public Sprite filledSprite;
    public Sprite emptySprite;
    /// <summary>True when the form shows the results of a handed-in case.</summary>
    public bool resultsMode;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(Case.ResolveQuestion newQuestion, Case newCase)
    {
        question = newQuestion;
        belongsToCase = newCase;
        if (titleText != null && question != null) titleText.text = question.GetText(newCase, true, true);
        UpdateCheckbox();
    }

    /// <summary>The checkbox shows whether the question is validly answered.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateCheckbox()
    {
        if (checkbox == null || question == null) return;
        var sprite = question.isValid ? filledSprite : emptySprite;
        if (sprite != null) checkbox.sprite = sprite;
    }
}
