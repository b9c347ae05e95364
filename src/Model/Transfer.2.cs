using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using DetectiveRoutine.Model;
using DetectiveRoutine.Persistence;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using SOD.Common;
using SOD.Common.Lib;
using UnityEngine;

namespace DetectiveRoutine.Model
{
    /// <summary>
    /// Transfer requests, never the enforcers' "move": requesting a transfer is something the
    /// player does to their captain, on their own desk, and the captain decides at leisure. The
    /// request is a form in Reports Due (the shared reports/forms surface); the decision lands as
    /// a letter (a refusal) or in Employment (an approval). Nothing here acts immediately.
    /// </summary>
    public static class Transfer
    {
        /// <summary>
        /// A filed request, kept in the save next to the employment position:
        /// who is asking, where from, where to, and when the captain decides. The form id in
        /// `Reports` is how the form and the decision are found again after a save/load.
        /// </summary>
        public sealed class Request
        {
            public string ReportId { get; set; }

            /// <summary>The division the player serves in now; -1 when unknown.</summary>
            public int FromAddressId { get; set; } = -1;

            public int ToAddressId { get; set; } = -1;

            /// <summary>Where they want to go, for the letters, even if the office closed meanwhile.</summary>
            public string ToName { get; set; } = "";

            public float FiledAt { get; set; }

            /// <summary>Game time at which the captain answers.</summary>
            public float DecideAt { get; set; }
        }

        /// <summary>The request awaiting the captain, or null when none is on his desk.</summary>
        public static Request Current { get; private set; }

        public static bool Enabled => Plugin.Cfg.TransferEnabled.Value;

        /// <summary>Take a persisted request on (null clears it, as on a new game).</summary>
        public static void Load(Request saved) => Current = saved;

        /// <summary>Drop persisted state (a new game).</summary>
        public static void Reset() => Current = null;

        //-------------------------------------------------------------
        //  The offices offered
        //-------------------------------------------------------------

        /// <summary>
        /// Offices the player could transfer to now: offices other than their own, each with
        /// at least one free desk, ordered company by company and then by address id.
        /// </summary>
        public static List<NewAddress> Candidates()
        {
            var result = new List<NewAddress>();
            var dict = CityData.Instance?.addressDictionary;
            if (dict == null) return result;

            foreach (var kv in dict)
            {
                var address = kv.Value;
                if (!Employment.IsOffice(address) || Employment.IsOwn(address)) continue;
                try
                {
                    // An office whose desks cannot be counted is logged and left out, so one
                    // broken office does not empty the whole list.
                    if (Desks.Free(address).Count > 0) result.Add(address);
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogWarning(
                        $"[transfer] could not count desks in {address.company?.name}: {ex.Message}");
                }
            }

            // Ordinal ordering keeps the list the same on every machine, which keeps Cycle's next
            // step predictable; offices without a company sort first under the empty name.
            return result.OrderBy(a => a.company?.name ?? "", StringComparer.Ordinal)
                         .ThenBy(a => a.id).ToList();
        }

        /// <summary>The office with this address id, or null when it no longer exists.</summary>
        public static NewAddress Office(int addressId)
        {
            var dict = CityData.Instance?.addressDictionary;
            NewAddress address;
            // Ids below zero are turned away before the lookup, since -1 means unknown in a
            // Request.
            return addressId >= 0 && dict != null && dict.TryGetValue(addressId, out address)
                && Employment.IsOffice(address) ? address : null;
        }

        /// <summary>The office a filed request asks for, while someone else owns it; null otherwise.</summary>
        public static NewAddress Target(Reports.Report r)
        {
            // Ref holds the target address id; an office that has since become the player's own
            // counts as no target.
            var office = Office((int)r.Ref);
            return office != null && !Employment.IsOwn(office) ? office : null;
        }

        /// <summary>
        /// Steps an open draft to the next division on offer, wrapping round, so a longer list of
        /// offices stays reachable from the one dialogue option; null when nothing is on offer.
        /// </summary>
        public static NewAddress Cycle(Reports.Report r)
        {
            var candidates = Candidates();
            if (candidates.Count == 0) return null;
            // FindIndex gives -1 when the form's office is no longer on offer, so (i + 1) wraps to
            // 0 and the draft lands on the first candidate; with three candidates and the draft on
            // the last, (2 + 1) % 3 also returns to the first.
            var i = candidates.FindIndex(a => a.id == (int)r.Ref);
            var office = candidates[(i + 1) % candidates.Count];
            // The draft's Ref is overwritten here, so the office shown and the office File later
            // reads off the form stay the same.
            r.Ref = office.id;
            return office;
        }

        /// <summary>
        /// The short form of an office's name ("North District Enforcer Division" -> "North
        /// District"); the captain says the division out loud, so the suffix is dropped.
        /// </summary>
        public static string ShortName(NewAddress office)
        {
            var name = office.company?.name ?? office.name;
            var suffix = " Enforcer Division";
            var shortName = name.EndsWith(suffix) ? name.Substring(0, name.Length - suffix.Length) : name;
            // Two offices may share a company name; then the floor tells them apart.
            var clash = false;
            var dict = CityData.Instance?.addressDictionary;
            if (dict != null)
                foreach (var kv in dict)
                    if (kv.Value != null && kv.Value.id != office.id && Employment.IsOffice(kv.Value)
                        && kv.Value.company.name == name)
                        clash = true;
            // With a clash the floor number is appended, e.g. "North District 3F".
            return clash ? $"{shortName} {office.floor?.floor}F" : shortName;
        }

        /// <summary>The named room the target assigned desk stands in, or null when it cannot be told.</summary>
        public static string DeskRoom(NewAddress office)
        {
            var free = Desks.Free(office);
            if (free.Count == 0) return null;
            // Sorting by id picks the same desk every time, so the named room stays stable between
            // asks.
            free.Sort((a, b) => a.id.CompareTo(b.id));
            return free[0].anchorNode?.room?.name;
        }

        /// <summary>
        /// What the captain says when the player asks to move: waved through as a form to fill
        /// in, or refused with the reason.
        /// </summary>
        public static string Ask()
        {
            var pressure = Impatience.Level();

            if (!Enabled)
                return "Transfers are frozen. Get back to work.";

            if (Discipline.OnProbation)
            {
                Plugin.Log.LogInfo("[transfer] asked on probation: refused");
                return pressure >= 1
                    ? "On probation, with this killer out there? No. Prove yourself here first."
                    : "Not while you're on probation. Nobody else would take you, and I wouldn't sign it.";
            }

            // Only one request may be under review at a time; a second ask repeats the pending
            // one.
            if (Current != null)
                return $"Your request for {Current.ToName} is already on my desk. You'll hear when it's decided.";

            // An unwritten form already waits in Reports Due: say that, do not offer another one.
            if (Reports.UnwrittenTransfer() != null)
                return "You already have the form. Write it up and I'll look at it.";

            var candidates = Candidates();
            if (candidates.Count == 0)
            {
                Plugin.Log.LogInfo("[transfer] asked, but no other division has a free desk");
                return "Nobody has a free desk right now. Ask me again when somebody retires.";
            }

            // Offer the form in Reports Due, first division on offer preselected.
            if (Reports.Expect(Reports.Kind.Transfer, "Transfer request", candidates[0].id) == null)
                return "Not now. Ask me again later.";

            // The log names only the first candidate; Ask preselected it as the form's Ref, and
            // Cycle steps from there.
            Plugin.Log.LogInfo(
                $"[transfer] request in Reports Due; {candidates.Count} division(s) with a free desk, " +
                $"first {candidates[0].company?.name}");
            var rng = new System.Random();
            var waits = new[]
            {
                "Put it in writing. You'll find the form in Reports Due.",
                "If that's what you want. Put it in writing and I'll pass it on.",
                "Fine. Put it in writing, the usual channels."
            };
            var impatient = new[]
            {
                "Now? Put it in writing. And don't let it get in the way of the case.",
                "With bodies turning up? Put it in writing. I'll deal with it when I can."
            };
            var angry = new[]
            {
                "You pick this week to ask? Put it in writing. Then get back out there.",
                "A killer's loose and you want out. Put it in writing. Don't expect me to hurry it."
            };
            // Pressure 2 or higher picks the angry lines, 1 the impatient ones, anything lower the
            // calm ones.
            var lines = pressure >= 2 ? angry : pressure == 1 ? impatient : waits;
            return lines[rng.Next(lines.Length)];
        }

        /// <summary>
        /// Called the moment the player writes the transferral form: settle the target off the
        /// form, note the request on the captain's desk and start the clock.
        /// </summary>
        public static void File(Reports.Report r)
        {
            var office = Target(r);
            // A form written after the job ended, or whose office became the player's own or
            // closed, is set back to NotFiled rather than left under review.
            if (office == null || !Employment.Employed)
            {
                r.State = Reports.WarrantState.NotFiled;
                Notify("No division picked for your transfer request; it was not filed.",
                    InterfaceControls.Icon.report);
                return;
            }

            var time = SessionData.Instance.gameTime;
            // A negative review length in the config is clamped to zero, which makes the captain
            // answer on the next tick.
            var wait = Math.Max(0f, Plugin.Cfg.TransferReviewDays.Value);
            Current = new Request
            {
                ReportId = r.Id,
                FromAddressId = Employment.DivisionAddressId,
                ToAddressId = office.id,
                ToName = office.company?.name ?? office.name,
                FiledAt = time,
                DecideAt = time + 24f * wait
            };
            r.Title = "Transfer request: " + Current.ToName;
            r.State = Reports.WarrantState.UnderReview;
            Plugin.Log.LogInfo(
                $"[transfer] filed: to {Current.ToName} (office {office.id}), decision in {wait:0.#} days");
            Notify($"Transfer request to {Current.ToName} filed. Expect an answer in about {wait:0.#} days.",
                InterfaceControls.Icon.briefcase);
        }

        /// <summary>Debug: decide the open request now rather than when its day comes.</summary>
        public static void DecideNow()
        {
            var session = SessionData.Instance;
            if (Current == null || session == null)
            {
                Plugin.Log.LogInfo("[transfer] no transfer request under review");
                return;
            }
            // Setting DecideAt to now lets Tick run its normal path, including the review, instead
            // of a separate debug decision.
            Current.DecideAt = session.gameTime;
            Plugin.Log.LogInfo("[transfer] debug: deciding the transfer request now");
            Tick();
        }

        /// <summary>
        /// One captain decision step: an open request whose day has come gets approved
        /// (Employment moves the player) or refused (a letter says why and the request folds away).
        /// </summary>
        public static void Tick()
        {
            var request = Current;
            var session = SessionData.Instance;
            if (request == null || session == null) return;
            // A player who lost the job meanwhile has the request dropped without a letter, and
            // the form keeps its UnderReview state.
            if (!Employment.Employed) { Current = null; return; }   // the job ended; nothing to move
            // DecideAt is in game hours: File adds 24 per review day, so a 2-day review filed at
            // hour 100 decides at hour 148 or later.
            if (session.gameTime < request.DecideAt) return;

            // Current is cleared before the review and the letter, so a failing memo or move can
            // never make the same request decide twice on the next tick.
            Current = null;
            var target = Office(request.ToAddressId);
            // The review is read at decision time, not at filing, so an office that closed or
            // filled its last desk during the wait is refused with that reason.
            var approved = Review(request, target, out var why);

            // The form keeps its outcome, so Reports Due shows how asking ended.
            var form = Reports.ById(request.ReportId);
            if (form != null)
                form.State = approved ? Reports.WarrantState.Approved : Reports.WarrantState.Denied;

            // Review already refuses a null target; the extra null test keeps TransferTo from ever
            // receiving one.
            if (!approved || target == null)
            {
                Plugin.Log.LogInfo($"[transfer] refused: to {request.ToName} ({why})");
                // The division link needs the live company; when the office is gone, only the name
                // saved at filing is left to write.
                var headed = target != null ? MailLinks.Division(target.company, request.ToName)
                                            : request.ToName;
                Captain.Memo("Transfer request", CaptainVoice.Pick(
                    new[]
                    {
                        $"|receiver.casualname|, your transfer to {headed} didn't go through: {why}. " +
                        "You stay with us. If you still want out, ask me again and put it in writing."
                    },
                    new[]
                    {
                        $"|receiver.casualname|, transfer to {headed} refused: {why}. You stay. " +
                        "Want out, apply again."
                    },
                    new[]
                    {
                        $"|receiver.casualname|, your transfer to {headed} didn't go through: {why}. " +
                        "I can't say I'm sorry to keep you. If you still want out, ask me again " +
                        "and put it in writing, and I won't stand in your way."
                    },
                    new[]
                    {
                        $"|receiver.casualname|, your transfer to {headed} didn't go through: {why}. " +
                        "Was it something here? If you still want out, ask me again and put it in writing."
                    },
                    new[]
                    {
                        $"|receiver.casualname|, your transfer request to {headed} has been declined: {why}. " +
                        "You remain with this division. You may submit a new written request at any time."
                    },
                    new[]
                    {
                        $"|receiver.casualname|, your transfer to {headed} didn't go through: {why}. " +
                        "So you're stuck with us. Try to contain your joy. " +
                        "If you still want out, ask me again and put it in writing.",
                        $"|receiver.casualname|, your transfer to {headed} didn't go through: {why}. " +
                        "I'd say I fought it, but I'd be lying. " +
                        "If you still want out, ask me again and put it in writing."
                    }), false);
                Notify($"Transfer to {request.ToName} refused.", InterfaceControls.Icon.report);
                return;
            }

            Plugin.Log.LogInfo($"[transfer] approved: to {request.ToName}");
            // A failed move is only logged: the form already reads Approved and Current is already
            // cleared, so nothing retries it.
            if (!Employment.TransferTo(target))
                Plugin.Log.LogWarning($"[transfer] approved, but the move to {request.ToName} failed");
        }

        //-------------------------------------------------------------
        //  The captain's decision
        //-------------------------------------------------------------

        /// <summary>
        /// Whether the request is granted, read at decision time: an office that closed in the
        /// meantime, the player's own office, or one without a free desk are refused, with the
        /// reason kept for the letter.
        /// </summary>
        private static bool Review(Request request, NewAddress target, out string why)
        {
            why = "";
            if (target == null)
            {
                why = "that division doesn't exist any more";
                return false;
            }
            if (Employment.IsOwn(target))
            {
                why = "you already serve there";
                return false;
            }
            if (Desks.Free(target).Count == 0)
            {
                why = "they have no free desk any more";
                return false;
            }
            return true;
        }

        private static void Notify(string text, InterfaceControls.Icon icon) =>
            GameMessage.Broadcast(text, InterfaceController.GameMessageType.notification, icon);
    }

    /// <summary>
    /// The search warrant sent as an ordinary email from a division's director (or an enforcer)
    /// into the player's mailbox. Letters are built at runtime: a fresh tree per letter, with
    /// shared header/footer blocks.
    /// </summary>
    public static class WarrantMail
    {
        public sealed class Record
        {
            public string Header { get; set; }
            public string HeaderText { get; set; }
            public string Footer { get; set; }
            public string FooterText { get; set; }
            public List<Line> Lines { get; set; }

            public string Tree { get; set; } = "";
            public string Message { get; set; } = "";
            public string Instance { get; set; } = "";
            public string Body { get; set; } = "";

            /// <summary>The body text, kept for re-registration after a save/load.</summary>
            public string Text { get; set; } = "";
        }

        public sealed class Line
        {
            public string Id { get; set; } = "";
            public string Text { get; set; } = "";
        }

        private static List<Record> _records = new();

        private const string HeaderBlock = "5e0c2d1a-7a51-4f0e-9d8b-3b1f6c2e9a01";
        private const string FooterBlock = "5e0c2d1a-7a51-4f0e-9d8b-3b1f6c2e9a02";
        private const string HeaderText = "SEARCH WARRANT";
        private const string FooterText = "Present on request.";

        /// <summary>The warrant letters, for the save.</summary>
        public static List<Record> Save() => _records.ToList();

        /// <summary>Re-register persisted warrant letters after a load.</summary>
        public static void Load(List<Record> records)
        {
            // A null list from an older or fresh save is treated as no letters.
            _records = records ?? new List<Record>();
            // Shared blocks are registered first because every letter without its own header or
            // footer points at them by id.
            RegisterShared();
            // Registered assets are held in the game's dictionaries, so each stored letter is
            // rebuilt after a load or its mail thread would find no tree.
            foreach (var r in _records) Register(r);
            if (_records.Count > 0)
                Plugin.Log.LogInfo($"[warrant] registered {_records.Count} warrant letters");
        }

        /// <summary>Drop the persisted warrant letters (a new game).</summary>
        public static void Reset() => _records = new List<Record>();

        /// <summary>
        /// Send the warrant letter for this address from its division's director (or, when it has
        /// none, from an enforcer) into the player's mailbox.
        /// </summary>
        public static void Send(NewAddress address, float hours, Company division)
        {
            try
            {
                var player = Player.Instance;
                var director = division?.director;
                // Without a division director, the letter comes from the city's lowest-id
                // enforcer; with neither, no letter is sent.
                var sender = director ?? Sender();
                if (player == null || sender == null)
                {
                    Plugin.Log.LogWarning("[warrant] no one to send the warrant letter from");
                    return;
                }

                var from = SessionData.Instance.gameTime;
                var text =
                    $"The bearer, |receiver.name|, is authorised to enter and search {MailLinks.AddressLink(address)}. " +
                    $"Valid for {hours:0} hours from {SessionData.Instance.GameTimeToClock12String(from, false)}." +
                    (division == null ? "" :
                     " Issued by " + MailLinks.Division(division, "Enforcer Division") +
                     (director == null ? "." : ", approved by Captain " + MailLinks.Name(director, "") + "."));
                // Send passes no header or footer, so warrant letters use the shared SEARCH
                // WARRANT header and footer blocks.
                Letter(sender, text, null, null, "warrant letter for " + address.name);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"[warrant] could not send the warrant letter: {ex}");
            }
        }

        /// <summary>
        /// A letter that holds itself up: a fresh tree with an optional header and footer and
        /// lines between, from this person into the player's mailbox.
        /// </summary>
        public static void Letter(Human sender, string text, string header, string footer,
                                  string label, IEnumerable<string> lines = null)
        {
            try
            {
                var player = Player.Instance;
                if (player == null || sender == null) return;

                // Every id is a fresh GUID, so no two letters share a tree, message, instance or
                // body block.
                var record = new Record
                {
                    Tree = Guid.NewGuid().ToString(), Message = Guid.NewGuid().ToString(),
                    Instance = Guid.NewGuid().ToString(), Body = Guid.NewGuid().ToString(),
                    Text = text
                };
                if (header != null) { record.Header = Guid.NewGuid().ToString(); record.HeaderText = header; }
                if (footer != null) { record.Footer = Guid.NewGuid().ToString(); record.FooterText = footer; }
                if (lines != null)
                    record.Lines = lines.Select(l => new Line { Id = Guid.NewGuid().ToString(), Text = l }).ToList();

                RegisterShared();        // message and tree find every block by id
                Register(record);        // this letter's blocks and its message
                // The record is kept before the thread is made, so a letter is saved even when the
                // game refuses to create the thread.
                _records.Add(record);

                var sent = Toolbox.Instance.NewVmailThread(player.TryCast<Human>(), sender, null, null, null,
                    record.Tree, SessionData.Instance.gameTime, 999, StateSaveData.CustomDataSource.ModThreads, -1);

                Plugin.Log.LogInfo(sent == null
                    ? "[mail] the game refused to create the " + label
                    : "[mail] " + label + " sent by " + sender.GetCitizenName());
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"[mail] could not send the {label}: {ex}");
            }
        }

        /// <summary>
        /// The sender for a letter: the enforcer with the lowest human id in the city.
        /// </summary>
        public static Human Sender()
        {
            var directory = CityData.Instance?.citizenDirectory;
            if (directory == null) return null;

            Human best = null;
            foreach (var citizen in directory)
            {
                Human candidate = citizen;
                // Only a strictly lower humanID replaces the best, so among equal ids the first
                // met in the directory wins.
                if (candidate != null && candidate.isEnforcer
                    && (best == null || candidate.humanID < best.humanID))
                    best = candidate;
            }
            return best;
        }

        //-------------------------------------------------------------
        //  Dialogue assets, built at runtime
        //-------------------------------------------------------------

        private static void RegisterShared()
        {
            AddBlock(HeaderBlock, "DR_WarrantHeader", HeaderText);
            AddBlock(FooterBlock, "DR_WarrantFooter", FooterText);
        }

        private static void Register(Record r)
        {
            var toolbox = Toolbox.Instance;
            if (toolbox == null) return;

            AddBlock(r.Body, "DR_LetterBody", r.Text);
            // A letter's own header and footer are blocks of their own; otherwise the shared ones are used.
            if (r.Header != null) AddBlock(r.Header, "DR_LetterHeader", r.HeaderText ?? "");
            if (r.Footer != null) AddBlock(r.Footer, "DR_LetterFooter", r.FooterText ?? "");
            if (r.Lines != null)
                foreach (var l in r.Lines) AddBlock(l.Id, "DR_LetterLine", l.Text);

            // The ContainsKey tests make registration idempotent, so Load and Letter may both
            // register the same record.
            if (!toolbox.allDDSMessages.ContainsKey(r.Message))
            {
                var json = "{\"name\":\"DR_Warrant\",\"id\":\"" + r.Message + "\",\"blocks\":[" +
                           string.Join(",", new[] { r.Header ?? HeaderBlock, r.Body }
                               .Concat(r.Lines?.Select(l => l.Id) ?? Enumerable.Empty<string>())
                               .Append(r.Footer ?? FooterBlock).Select(BlockCondition)) + "]}";
                toolbox.allDDSMessages[r.Message] = JsonUtility.FromJson<DDSSaveClasses.DDSMessageSave>(json);
            }

            if (!toolbox.allDDSTrees.ContainsKey(r.Tree))
            {
                var tree = JsonUtility.FromJson<DDSSaveClasses.DDSTreeSave>(TreeJson(r));
                // messageRef is built by hand from the parsed messages, keyed by instance id, so
                // startingMessage can be found in it.
                tree.messageRef = new Il2CppSystem.Collections.Generic.Dictionary<string, DDSSaveClasses.DDSMessageSettings>();
                foreach (var m in tree.messages)
                    tree.messageRef[m.instanceID] = m;
                toolbox.allDDSTrees[r.Tree] = tree;
            }
        }

        private static void AddBlock(string id, string name, string text)
        {
            var toolbox = Toolbox.Instance;
            if (toolbox == null) return;
            // A block is created only once, but its text is always rewritten, so a reload replaces
            // the text in place.
            if (!toolbox.allDDSBlocks.ContainsKey(id))
                toolbox.allDDSBlocks[id] = JsonUtility.FromJson<DDSSaveClasses.DDSBlockSave>(
                    "{\"name\":\"" + name + "\",\"id\":\"" + id + "\",\"replacements\":[]}");
            DdsStrings.AddOrUpdate("dds.blocks", id, text);
        }

        private static string BlockCondition(string blockId) =>
            "{\"blockID\":\"" + blockId + "\",\"instanceID\":\"" + Guid.NewGuid() + "\"," +
            "\"alwaysDisplay\":true,\"group\":" + 0 + ",\"forceScope\":" + 0 + ",\"useTraits\":false," +
            "\"traitConditions\":" + 0 + ",\"traits\":[]}";

        private static string Participant(bool required) =>
            "{\"required\":" + (required ? "true" : "false") + "," +
            "\"connection\":15,\"useJobs\":false,\"disableInbox\":false,\"jobs\":[]," +
            "\"useTraits\":false,\"traits\":[],\"traitConditions\":0,\"triggers\":[]}";

        private static string TreeJson(Record r) =>
            "{\"name\":\"DR_Warrant\",\"id\":\"" + r.Tree + "\"," +
            "\"participantA\":" + Participant(true) + ",\"participantB\":" + Participant(true) + "," +
            "\"participantC\":" + Participant(false) + ",\"participantD\":" + Participant(false) + "," +
            "\"repeat\":1,\"triggerPoint\":" + "3" + "," +
            "\"messages\":[{\"msgID\":\"" + r.Message + "\",\"elementName\":\"\",\"instanceID\":\"" + r.Instance + "\"," +
            "\"saidBy\":1,\"saidTo\":0," +
            "\"pos\":{\"x\":0.0,\"y\":-64.0},\"size\":{\"x\":320.0,\"y\":300.0},\"rot\":0.0," +
            "\"font\":\"Halogen\",\"col\":{\"r\":0.0,\"g\":0.0,\"b\":0.0,\"a\":1.0}," +
            "\"fontSize\":22.0,\"charSpace\":0.0,\"wordSpace\":0.0,\"lineSpace\":16.0,\"paraSpace\":0.0," +
            "\"alignH\":0,\"alignV\":0,\"fontStyle\":0,\"order\":0," +
            "\"usePages\":false,\"isHandwriting\":false,\"links\":[]}]," +
            "\"stopMovement\":true,\"ignoreGlobalRepeat\":false," +
            "\"treeType\":1," +
            "\"document\":{\"background\":\"\",\"fill\":1,\"size\":{\"x\":0.0,\"y\":0.0}," +
            "\"colour\":{\"r\":1.0,\"g\":1.0,\"b\":1.0,\"a\":1.0}}," +
            "\"startingMessage\":\"" + r.Instance + "\"," +
            "\"treeChance\":0.0,\"priority\":3,\"newspaperCategory\":0,\"newspaperContext\":0}";
    }
}
