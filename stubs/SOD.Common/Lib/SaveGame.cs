// Stand-in for SOD.Common's save-game events and per-save data paths.
//
// The host raises the events with the calls below, where the player would save, load, start a new
// game or delete a save:
//     SaveGame.Save("name")   -> OnBeforeSave, then the save file <SaveFolder>/name.sod is written
//     SaveGame.Load("name")   -> OnAfterLoad
//     SaveGame.NewGame()      -> OnBeforeNewGame, then OnAfterNewGame
//     SaveGame.Delete("name") -> OnBeforeDelete, then the save file and its data folder are removed
// GetSaveGameDataPath gives each save a folder of its own, <SaveFolder>/name/, for a plug-in's files.
using System;
using System.IO;
using SOD.Common.Helpers;

namespace SOD.Common.Lib
{
    public static class SaveGame
    {
        public static event EventHandler<SaveGameArgs> OnBeforeSave;
        public static event EventHandler<SaveGameArgs> OnAfterLoad;
        public static event EventHandler<SaveGameArgs> OnBeforeNewGame;
        public static event EventHandler<SaveGameArgs> OnAfterNewGame;
        public static event EventHandler<SaveGameArgs> OnBeforeDelete;

        /// <summary>Where the saves go; the host may set it before the first save.</summary>
        public static string SaveFolder { get; set; } = Path.Combine(Path.GetTempPath(), "SOD.Common", "Saves");

        /// <summary>The path of a plug-in's file for this save, in the save's own folder (made if missing).</summary>
        public static string GetSaveGameDataPath(SaveGameArgs args, string fileName)
        {
            if (string.IsNullOrEmpty(args?.FilePath)) throw new ArgumentException("There is no save file for these arguments.", nameof(args));
            string folder = Path.Combine(Path.GetDirectoryName(args.FilePath)!, Path.GetFileNameWithoutExtension(args.FilePath));
            Directory.CreateDirectory(folder);
            return Path.Combine(folder, fileName);
        }

        public static SaveGameArgs Save(string saveName)
        {
            var args = ArgsFor(saveName);
            OnBeforeSave?.Invoke(null, args);
            Directory.CreateDirectory(SaveFolder);
            File.WriteAllText(args.FilePath, saveName);
            return args;
        }

        public static SaveGameArgs Load(string saveName)
        {
            var args = ArgsFor(saveName);
            if (!File.Exists(args.FilePath)) throw new FileNotFoundException($"No save named {saveName}.", args.FilePath);
            OnAfterLoad?.Invoke(null, args);
            return args;
        }

        public static void NewGame()
        {
            var args = new SaveGameArgs(null);
            OnBeforeNewGame?.Invoke(null, args);
            OnAfterNewGame?.Invoke(null, args);
        }

        public static void Delete(string saveName)
        {
            var args = ArgsFor(saveName);
            OnBeforeDelete?.Invoke(null, args);
            if (File.Exists(args.FilePath)) File.Delete(args.FilePath);
            string folder = Path.Combine(SaveFolder, saveName);
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
        }

        private static SaveGameArgs ArgsFor(string saveName) => new(Path.Combine(SaveFolder, saveName + ".sod"));
    }
}
