// Stand-in for SOD.Common's save-game event arguments: which save the event is about.
using System;

namespace SOD.Common.Helpers
{
    public class SaveGameArgs : EventArgs
    {
        public SaveGameArgs(string filePath) { FilePath = filePath; }

        /// <summary>The save file; null for a new game.</summary>
        public string FilePath { get; }
    }
}
