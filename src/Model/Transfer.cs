using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace DetectiveRoutine.Model;

/// <summary>
/// Asking for a move to another enforcer division. The captain tells you to ask, you pick
/// a division, the captain decides after a while: approve and re-badge the employment, or
/// refuse and give a reason. The request has to have been asked for first.
/// </summary>
public static class Transfer
{
    /// <summary>The request on the captain's desk, or null.</summary>
    public static Request? Current { get; private set; }

    /// <summary>
    /// A pending request is decided once game time reaches DecideAt. Both times are in game hours:
    /// filed at 100 with a 2.5-day review gives 100 + 24 × 2.5 = 160.
    /// </summary>
    public sealed class Request
    {
        /// <summary>The form that describes the request, in Reports Due.</summary>
        public string? ReportId { get; set; }
        /// <summary>
        /// -1 stands for no office; Office returns null for any negative ID.
        /// </summary>
        public int FromAddressId { get; set; } = -1;
        public int ToAddressId { get; set; } = -1;
        public string ToName { get; set; } = "";
        public float FiledAt { get; set; }
        public float DecideAt { get; set; }
    }

    /// <summary>
    /// Restores the pending request from a save. Only one request can pend at a time
    /// (<see cref="Ask"/> refuses a second), so one slot is enough.
    /// </summary>
    public static void Load(Request? saved) => Current = saved;

    /// <summary>New-game reset.</summary>
    public static void Reset() => Current = null;

    /// <summary>
    /// Read from the config on every use, so a changed setting applies at once.
    /// </summary>
    public static bool Enabled => Plugin.Cfg.TransferEnabled.Value;

    /// <summary>
    /// Every office the detective could move to: an employer office, not his own, with a
    /// free desk. By division name, then ID, so the list is the same from one save to the next.
    /// </summary>
    public static List<NewAddress> Candidates()
    {
        // An unloaded city gives an empty list, which Ask treats as nowhere to go.
        var found = new List<NewAddress>();
        var directory = CityData.Instance?.addressDictionary;
        if (directory == null) return found;
        foreach (var pair in directory)
        {
            NewAddress candidate = pair.Value;
            if (!Employment.IsOffice(candidate) || Employment.IsOwn(candidate)) continue;
            // An office whose desks can't be counted is logged and left out; the rest of the list
            // is still built.
            try
            {
                if (Desks.Free(candidate).Count > 0) found.Add(candidate);
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogWarning($"[transfer] could not count desks in {candidate.company?.name}: {ex.Message}");
            }
        }
        // Ordinal comparison keeps the order independent of the culture. Offices with no company
        // sort first under "", and equal names are ordered by ID.
        return found.OrderBy(a => a.company?.name ?? "", System.StringComparer.Ordinal)
                    .ThenBy(a => a.id)
                    .ToList();
    }

    /// <summary>The office a stored address ID means, while it is still an enforcer office.</summary>
    public static NewAddress? Office(int addressId)
    {
        var directory = CityData.Instance?.addressDictionary;
        return addressId >= 0 && directory != null
               && directory.TryGetValue(addressId, out var office) && Employment.IsOffice(office)
            ? office
            : null;
    }

    /// <summary>The destination of a request, or null when that division has no office left or is the detective's own.</summary>
    public static NewAddress? Target(Reports.Report r)
    {
        // The draft stores its destination as an address ID in Ref.
        NewAddress? office = Office((int)r.Ref);
        if (office == null || Employment.IsOwn(office)) return null;
        return office;
    }

    /// <summary>
    /// Step the draft to the next candidate, wrapping around, and return it. Lets the
    /// detective change his mind without re-reading the whole list.
    /// </summary>
    public static NewAddress? Cycle(Reports.Report r)
    {
        List<NewAddress> candidates = Candidates();
        if (candidates.Count == 0) return null;
        // A draft whose Ref is not in the list gives -1 here, so the step lands on the first
        // candidate. With 3 candidates, index 2 wraps to (2 + 1) % 3 = 0.
        int index = candidates.FindIndex(a => a.id == (int)r.Ref);
        NewAddress next = candidates[(index + 1) % candidates.Count];
        r.Ref = next.id;
        return next;
    }

    /// <summary>
    /// A division's name as people say it: the shared part of the name, plus its floor when
    /// two divisions in the tower have the same one.
    /// </summary>
    public static string ShortName(NewAddress office)
    {
        // For example, "North Enforcer Division" shortens to "North". Names without the suffix are
        // kept whole.
        string name = office.company?.name ?? office.name;
        const string Suffix = " Enforcer Division";
        string stem = name.EndsWith(Suffix) ? name.Substring(0, name.Length - Suffix.Length) : name;
        bool shared = false;
        var directory = CityData.Instance?.addressDictionary;
        if (directory != null)
        {
            foreach (var pair in directory)
            {
                var other = pair.Value;
                // Full names are compared, and the office itself is skipped by ID. Two offices
                // under the same name count as shared.
                if (other != null && other.id != office.id && Employment.IsOffice(other)
                    && other.company.name == name)
                    shared = true;
            }
        }
        // For example, "North 3F" tells two same-named divisions apart by floor.
        return shared ? $"{stem} {office.floor?.floor}F" : stem;
    }

    /// <summary>One of the division's free desks, as the write-up names it.</summary>
    public static string? DeskRoom(NewAddress office)
    {
        List<FurnitureLocation> desks = Desks.Free(office);
        if (desks.Count == 0) return null;
        // Sorting by ID makes the write-up name the same desk every time while the free set is
        // unchanged.
        desks.Sort((a, b) => a.id.CompareTo(b.id));
        return desks[0].anchorNode?.room?.name;
    }

    /// <summary>
    /// The captain is asked for a transfer. Files the request in Reports Due and tells the
    /// detective what has happened; files nothing when there is nowhere to go.
    /// </summary>
    public static string Ask()
    {
        // Read once up front, because both the probation refusal and the reply pool depend on it.
        int impatience = Impatience.Level();

        // The checks run in a fixed order: frozen, probation, a request already pending, an
        // unwritten form, then no free desk. Only when all of them pass is a form filed.
        if (!Enabled) return "Transfers are frozen. Get back to work.";

        if (Discipline.OnProbation)
        {
            Plugin.Log.LogInfo("[transfer] asked on probation: refused");
            return impatience >= 1
                ? "On probation, with this killer out there? No. Prove yourself here first."
                : "Not while you're on probation. Nobody else would take you, and I wouldn't sign it.";
        }

        if (Current != null)
        {
            return "Your request for " + Current.ToName + " is already on my desk. "
                   + "You'll hear when it's decided.";
        }

        if (Reports.UnwrittenTransfer() != null)
        {
            return "You already have the form. Write it up and I'll look at it.";
        }

        // The new form's destination starts at the first candidate; Cycle moves it on from there.
        List<NewAddress> candidates = Candidates();
        if (candidates.Count == 0)
        {
            Plugin.Log.LogInfo("[transfer] asked, but no other division has a free desk");
            return "Nobody has a free desk right now. Ask me again when somebody retires.";
        }

        // The request goes into Reports Due first: when the form hasn't been written, the
        // captain has nothing to put on anybody's desk yet.
        if (Reports.Expect(Reports.Kind.Transfer, "Transfer request", candidates[0].id) == null)
            return "Not now. Ask me again later.";

        Plugin.Log.LogInfo("[transfer] request in Reports Due; "
                           + candidates.Count + " division(s) with a free desk, first " + candidates[0].company?.name);

        var random = new System.Random();
        string[] calm =
        {
            "Put it in writing. You'll find the form in Reports Due.",
            "If that's what you want. Put it in writing and I'll pass it on.",
            "Fine. Put it in writing, the usual channels.",
        };
        string[] unsettled =
        {
            "Now? Put it in writing. And don't let it get in the way of the case.",
            "With bodies turning up? Put it in writing. I'll deal with it when I can.",
        };
        string[] rattled =
        {
            "You pick this week to ask? Put it in writing. Then get back out there.",
            "A killer's loose and you want out. Put it in writing. Don't expect me to hurry it.",
        };
        // Level 2 or more picks the rattled lines and level 1 the unsettled ones. Anything else,
        // zero or negative included, picks the calm ones.
        var pool = impatience >= 2 ? rattled : impatience == 1 ? unsettled : calm;
        return pool[random.Next(pool.Length)];
    }

    /// <summary>
    /// Took the form in Reports Due: the division is chosen and the review wait starts.
    /// </summary>
    public static void File(Reports.Report r)
    {
        NewAddress? target = Target(r);
        // Without a valid destination or a job, the form goes back to NotFiled and no request is
        // created.
        if (target == null || !Employment.Employed)
        {
            r.State = Reports.WarrantState.NotFiled;
            Notify("No division picked for your transfer request; it was not filed.", InterfaceControls.Icon.WARRANT);
            return;
        }

        float now = SessionData.Instance.gameTime;
        // A negative config value is clamped to 0 days, so the request is decided on the next
        // Tick.
        float reviewDays = System.Math.Max(0f, Plugin.Cfg.TransferReviewDays.Value);
        Current = new Request
        {
            ReportId = r.Id,
            FromAddressId = Employment.DivisionAddressId,
            ToAddressId = target.id,
            ToName = target.company?.name ?? target.name,
            FiledAt = now,
            DecideAt = now + 24f * reviewDays,
        };
        // The form keeps the destination, so Reports Due keeps saying where it is going.
        r.Title = "Transfer request: " + Current.ToName;
        r.State = Reports.WarrantState.UnderReview;
        Plugin.Log.LogInfo($"[transfer] filed: to {Current.ToName} (office {target.id}), decision in {reviewDays:0.#} days");
        Notify($"Transfer request to {Current.ToName} filed. Expect an answer in about {reviewDays:0.#} days.", InterfaceControls.Icon.time);
    }

    /// <summary>Debug: make the captain decide now.</summary>
    public static void DecideNow()
    {
        var session = SessionData.Instance;
        if (Current == null || session == null)
        {
            Plugin.Log.LogInfo("[transfer] no transfer request under review");
            return;
        }
        // Pulling the due time back to now makes Tick's time check pass immediately.
        Current.DecideAt = session.gameTime;
        Plugin.Log.LogInfo("[transfer] debug: deciding the transfer request now");
        Tick();
    }

    /// <summary>
    /// A request whose day has come is decided. Approval moves the employment to the new
    /// division; a refusal comes as a memo from the captain.
    /// </summary>
    public static void Tick()
    {
        Request? request = Current;
        var session = SessionData.Instance;
        if (request == null || session == null) return;
        // Losing the job drops the request without a decision or a memo, and the form's state is
        // left as it was.
        if (!Employment.Employed)
        {
            Current = null;
            return;
        }
        // Before the due time the request stays pending and nothing changes.
        if (session.gameTime < request.DecideAt) return;

        // Cleared before the review, so the request is decided only once and the detective can ask
        // again straight after.
        Current = null;
        NewAddress? target = Office(request.ToAddressId);
        bool approved = Review(request, target, out string why);

        // The form may no longer exist; the decision still goes ahead without it.
        var form = Reports.ById(request.ReportId);
        if (form != null) form.State = approved ? Reports.WarrantState.Granted : Reports.WarrantState.Refused;

        // Approval already requires a target, so testing it here also guarantees a non-null target
        // below.
        if (!approved || target == null)
        {
            Plugin.Log.LogInfo($"[transfer] refused: to {request.ToName} ({why})");
            // The division is linked only while its office still exists; otherwise the stored name
            // is used.
            string to = target != null ? MailLinks.Division(target.company, request.ToName) : request.ToName;
            Captain.Memo("Transfer request", CaptainVoice.Pick(
                new[] {
                    $"|receiver.casualname|, your transfer to {to} didn't go through: {why}. "
                    + "You stay with us. If you still want out, ask me again and put it in writing." },
                new[] { $"|receiver.casualname|, transfer to {to} refused: {why}. You stay. Want out, apply again." },
                new[] {
                    $"|receiver.casualname|, your transfer to {to} didn't go through: {why}. "
                    + "I can't say I'm sorry to keep you. If you still want out, ask me again and put it in writing, "
                    + "and I won't stand in your way." },
                new[] {
                    $"|receiver.casualname|, your transfer to {to} didn't go through: {why}. "
                    + "Was it something here? If you still want out, ask me again and put it in writing." },
                new[] {
                    $"|receiver.casualname|, your transfer request to {to} has been declined: {why}. "
                    + "You remain with this division. You may submit a new written request at any time." },
                new[] {
                    $"|receiver.casualname|, your transfer to {to} didn't go through: {why}. "
                    + "So you're stuck with us. Try to contain your joy. If you still want out, ask me again and put it in writing.",
                    $"|receiver.casualname|, your transfer to {to} didn't go through: {why}. "
                    + "I'd say I fought it, but I'd be lying. If you still want out, ask me again and put it in writing." })
            );
            Notify("Transfer to " + request.ToName + " refused.", InterfaceControls.Icon.WARRANT);
            return;
        }

        Plugin.Log.LogInfo($"[transfer] approved: to {request.ToName}");
        // A failed move is only logged. The form already reads Granted, and the request is gone.
        if (!Employment.TransferTo(target))
            Plugin.Log.LogWarning($"[transfer] approved, but the move to {request.ToName} failed");
    }

    /// <summary>
    /// The captain's decision, made when the request's day comes: the division must still
    /// exist, have a free desk, and not be the detective's own.
    /// </summary>
    static bool Review(Request request, NewAddress? target, out string why)
    {
        // An approval leaves the reason empty.
        why = "";
        // These conditions are checked again at decision time, because offices, desks and the
        // detective's own division may have changed during the wait.
        if (target == null) { why = "that division doesn't exist any more"; return false; }
        if (Employment.IsOwn(target)) { why = "you already serve there"; return false; }
        if (Desks.Free(target).Count == 0) { why = "they have no free desk any more"; return false; }
        return true;
    }

    static void Notify(string text, InterfaceControls.Icon icon)
        => SOD.Common.Lib.GameMessage.Broadcast(text, InterfaceController.GameMessageType.notification, icon);
}
