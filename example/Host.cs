// The host's part around the plug-in, on the stand-ins, for the example and the tests:
//   BepInEx: the config folder and the log (every message is kept in Host.Log, and printed unless
//     quiet), SOD.Common and CitizenContact, the soft dependencies installed as plug-ins, then the
//     plug-in's Plugin made and loaded by the chainloader (Plugin.Load).
//   The game: it starts and comes to the main menu; a new game builds a city and starts a session,
//     then SOD.Common raises the new-game events.
//   Unity: frames that move the game clock and call Update on every live component (the
//     heartbeat among them).
// Start() once per process, NewGame(seed) per run, Run(hours) to let game time pass.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using SOD.Common.Lib;
using UnityEngine;

namespace Example
{
    public static class Host
    {
        /// <summary>Real seconds a frame lasts; at x1 a real second is a game minute.</summary>
        public const float FrameSeconds = 0.25f;

        /// <summary>Every log message since Start, oldest first.</summary>
        public static readonly List<LogEventArgs> Log = new();

        /// <summary>Where this process keeps the config and the saves (made afresh, removed at exit).</summary>
        public static string Folder { get; private set; }

        public static bool Started { get; private set; }

        private static int _notes, _mails, _money, _logMark, _frameMark;

        /// <summary>
        /// BepInEx and the game up to the main menu, once per process: the config in a fresh
        /// folder, the log, the plug-ins in dependency order, the game's controllers and assets,
        /// and the main menu (its Start runs in the first frame). Quiet keeps the log off the
        /// console.
        /// </summary>
        public static void Start(bool quiet = false)
        {
            if (Started) return;
            Started = true;

            Folder = Path.Combine(Path.GetTempPath(), "DetectiveRoutine.Host", Environment.ProcessId.ToString());
            if (Directory.Exists(Folder)) Directory.Delete(Folder, true);
            Paths.ConfigPath = Path.Combine(Folder, "config");
            Directory.CreateDirectory(Paths.ConfigPath);
            SaveGame.SaveFolder = Path.Combine(Folder, "saves");
            AppDomain.CurrentDomain.ProcessExit += (_, _) =>
            {
                try { Directory.Delete(Folder, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            };

            if (quiet) BepInEx.Logging.Logger.Listeners.RemoveAll(l => l is ConsoleLogListener);
            BepInEx.Logging.Logger.Listeners.Add(new Recorder());

            var chainloader = IL2CPPChainloader.Instance;
            chainloader.LoadPlugin(typeof(SOD.Common.Plugin));
            chainloader.LoadPlugin(typeof(CitizenContact.Plugin));
            chainloader.LoadPlugin(typeof(DialogUIRework.DialogUIReworkPlugin));
            chainloader.LoadPlugin(typeof(partialprints.PartialPrints));
            chainloader.LoadPlugin(typeof(LoopsAndWhorls.LoopsAndWhorlsPlugin));
            chainloader.LoadPlugin(typeof(CreatureDiscomforts.CreatureDiscomfortsPlugin));
            chainloader.LoadPlugin(typeof(DetectiveRoutine.Plugin));

            City.Boot();
            City.MainMenu();
            Frames.Run(1, FrameSeconds);
        }

        /// <summary>A new game: a city from the seed, the session started, the new-game events raised.</summary>
        public static Player NewGame(int seed = 1)
        {
            Start();
            _logMark = Log.Count;
            _frameMark = Frames.Errors.Count;
            City.Build(seed);
            var player = City.StartGame();
            SaveGame.NewGame();
            _notes = InterfaceController.Instance.notifications.Count;
            _mails = CitizenContact.Vmail.Inbox.Count;
            _money = GameplayController.Instance.money;
            return player;
        }

        /// <summary>
        /// Runs frames until the game clock has moved on by the hours given. Whatever reaches the
        /// player meanwhile (notifications, vmails, money) is handed to reached as it happens.
        /// </summary>
        public static void Run(float hours, Action<string> reached = null)
        {
            var session = SessionData.Instance;
            float until = session.gameTime + hours;
            while (session.gameTime < until - 1e-4f)
            {
                Frames.Run(1, FrameSeconds);
                Poll(reached);
            }
        }

        /// <summary>
        /// The errors so far: error and fatal log messages, and exceptions thrown in frames; with
        /// thisGame, only those since the last new game began.
        /// </summary>
        public static List<string> Errors(bool thisGame = false)
            => Log.Skip(thisGame ? _logMark : 0).Where(e => e.Level is LogLevel.Error or LogLevel.Fatal).Select(e => e.ToString())
                .Concat(Frames.Errors.Skip(thisGame ? _frameMark : 0).Select(e => e.ToString())).ToList();

        /// <summary>"Mon 08:15 am", the game time as the player sees it.</summary>
        public static string Clock()
        {
            var session = SessionData.Instance;
            float hour = 0f;
            var day = SessionData.WeekDay.monday;
            int date = 0, year = 0;
            var month = SessionData.Month.january;
            session.ParseTimeData(session.gameTime, ref hour, ref day, ref date, ref month, ref year);
            string name = day.ToString();
            return char.ToUpperInvariant(name[0]) + name.Substring(1, 2) + " " + session.GameTimeToClock12String(session.gameTime, true);
        }

        private static void Poll(Action<string> reached)
        {
            var notes = InterfaceController.Instance.notifications;
            for (; _notes < notes.Count; _notes++)
                reached?.Invoke($"{Clock()} {notes[_notes].messageType}: {notes[_notes].message}");
            var inbox = CitizenContact.Vmail.Inbox;
            for (; _mails < inbox.Count; _mails++)
            {
                var mail = inbox[_mails];
                reached?.Invoke($"{Clock()} vmail from {mail.FromName}: {mail.Label}\n    " +
                                string.Join("\n    ", mail.Sections.Select(s => s.Replace("\n", "\n    "))));
            }
            int money = GameplayController.Instance.money;
            if (money != _money)
            {
                reached?.Invoke($"{Clock()} money {money - _money:+#;-#} (now {money})");
                _money = money;
            }
        }

        /// <summary>Keeps every log message.</summary>
        private sealed class Recorder : ILogListener
        {
            public void LogEvent(object sender, LogEventArgs eventArgs) => Log.Add(eventArgs);
        }
    }
}
