// Stand-in for BepInEx.Logging: log sources (ManualLogSource) hand each message to every listener
// in Logger.Listeners. By default one listener writes "[Level: Source] message" lines to the
// console; a test may add its own listener (or clear the list).
using System;
using System.Collections.Generic;
using BepInEx.Core.Logging.Interpolation;

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel
    {
        None = 0,
        Fatal = 1,
        Error = 2,
        Warning = 4,
        Message = 8,
        Info = 16,
        Debug = 32,
        All = Fatal | Error | Warning | Message | Info | Debug,
    }

    public interface ILogSource
    {
        string SourceName { get; }
    }

    public interface ILogListener
    {
        void LogEvent(object sender, LogEventArgs eventArgs);
    }

    public class LogEventArgs : EventArgs
    {
        public LogEventArgs(object data, LogLevel level, ILogSource source)
        {
            Data = data;
            Level = level;
            Source = source;
        }

        public object Data { get; }
        public LogLevel Level { get; }
        public ILogSource Source { get; }

        /// <summary>
        /// Level and source are not padded here, whereas BepInEx pads the level to seven and the
        /// source name to ten characters.
        /// </summary>
        public override string ToString() => $"[{Level}: {Source?.SourceName}] {Data}";
    }

    /// <summary>Writes every message to the console as "[Level: Source] message".</summary>
    public class ConsoleLogListener : ILogListener
    {
        public void LogEvent(object sender, LogEventArgs eventArgs)
        {
            if (eventArgs.Level is LogLevel.Error or LogLevel.Fatal) Console.Error.WriteLine(eventArgs);
            else Console.WriteLine(eventArgs);
        }
    }

    public static class Logger
    {
        public static List<ILogListener> Listeners { get; } = new() { new ConsoleLogListener() };
        public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);

        internal static void Write(ILogSource source, LogLevel level, object data)
        {
            var e = new LogEventArgs(data, level, source);
            foreach (var listener in Listeners.ToArray()) listener.LogEvent(source, e);
        }
    }

    public class ManualLogSource : ILogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public string SourceName { get; }

        /// <summary>
        /// Goes straight to the listeners, so a source made with new reaches them too, whereas in
        /// BepInEx a source logs through its LogEvent event, which is heard only once the source is
        /// in Logger.Sources.
        /// </summary>
        public void Log(LogLevel level, object data) => Logger.Write(this, level, data);

        public void LogFatal(object data) => Log(LogLevel.Fatal, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);

        // An interpolated string binds to these, as in BepInEx; the text is made the plain way.
        public void LogFatal(BepInExFatalLogInterpolatedStringHandler logHandler) => Log(LogLevel.Fatal, logHandler.ToString());
        public void LogError(BepInExErrorLogInterpolatedStringHandler logHandler) => Log(LogLevel.Error, logHandler.ToString());
        public void LogWarning(BepInExWarningLogInterpolatedStringHandler logHandler) => Log(LogLevel.Warning, logHandler.ToString());
        public void LogMessage(BepInExMessageLogInterpolatedStringHandler logHandler) => Log(LogLevel.Message, logHandler.ToString());
        public void LogInfo(BepInExInfoLogInterpolatedStringHandler logHandler) => Log(LogLevel.Info, logHandler.ToString());
        public void LogDebug(BepInExDebugLogInterpolatedStringHandler logHandler) => Log(LogLevel.Debug, logHandler.ToString());
    }
}

namespace BepInEx.Core.Logging.Interpolation
{
    using System.Runtime.CompilerServices;
    using System.Text;

    /// <summary>Builds the text of an interpolated log message, formatting as string.Format does.</summary>
    public class BepInExLogInterpolatedStringHandler
    {
        private readonly StringBuilder _text;

        /// <summary>
        /// Always builds the text, whereas the BepInEx handlers also take an out bool isEnabled and
        /// skip formatting when no listener wants the level.
        /// </summary>
        public BepInExLogInterpolatedStringHandler(int literalLength, int formattedCount)
        {
            _text = new StringBuilder(literalLength + formattedCount * 8);
        }

        public void AppendLiteral(string s) => _text.Append(s);

        public void AppendFormatted<T>(T t) => _text.Append(t);

        public void AppendFormatted<T>(T t, string format) => _text.AppendFormat("{0:" + format + "}", t);

        public void AppendFormatted<T>(T t, int alignment) => _text.AppendFormat("{0," + alignment + "}", t);

        public void AppendFormatted<T>(T t, int alignment, string format)
            => _text.AppendFormat("{0," + alignment + ":" + format + "}", t);

        public override string ToString() => _text.ToString();
    }

    [InterpolatedStringHandler]
    public class BepInExFatalLogInterpolatedStringHandler : BepInExLogInterpolatedStringHandler
    {
        public BepInExFatalLogInterpolatedStringHandler(int literalLength, int formattedCount) : base(literalLength, formattedCount) { }
    }

    [InterpolatedStringHandler]
    public class BepInExErrorLogInterpolatedStringHandler : BepInExLogInterpolatedStringHandler
    {
        public BepInExErrorLogInterpolatedStringHandler(int literalLength, int formattedCount) : base(literalLength, formattedCount) { }
    }

    [InterpolatedStringHandler]
    public class BepInExWarningLogInterpolatedStringHandler : BepInExLogInterpolatedStringHandler
    {
        public BepInExWarningLogInterpolatedStringHandler(int literalLength, int formattedCount) : base(literalLength, formattedCount) { }
    }

    [InterpolatedStringHandler]
    public class BepInExMessageLogInterpolatedStringHandler : BepInExLogInterpolatedStringHandler
    {
        public BepInExMessageLogInterpolatedStringHandler(int literalLength, int formattedCount) : base(literalLength, formattedCount) { }
    }

    [InterpolatedStringHandler]
    public class BepInExInfoLogInterpolatedStringHandler : BepInExLogInterpolatedStringHandler
    {
        public BepInExInfoLogInterpolatedStringHandler(int literalLength, int formattedCount) : base(literalLength, formattedCount) { }
    }

    [InterpolatedStringHandler]
    public class BepInExDebugLogInterpolatedStringHandler : BepInExLogInterpolatedStringHandler
    {
        public BepInExDebugLogInterpolatedStringHandler(int literalLength, int formattedCount) : base(literalLength, formattedCount) { }
    }
}
