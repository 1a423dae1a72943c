// Stands in for the engine's core (MelveDex.Engine.Core): only the members the plug-in calls.
using System;

namespace MelveDex.Engine.Core
{
    public enum LoggingLevel { Debug, Info, Information, Warning, Critical }

    public static class Logger
    {
        public static void Log(LoggingLevel level, string message)
        {
            Console.WriteLine(level + ": " + message);
        }
    }

    public class EngineException : Exception
    {
        public EngineException(string message, Exception innerException = null) : base(message, innerException)
        {
        }
    }
}
