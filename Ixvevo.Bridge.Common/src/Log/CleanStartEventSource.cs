/*
 * Logs the CleanStart extension's events under a source name of its own, through the shared Log
 * instance. Each attribute's event number matches the id passed to WriteEvent. Events 1 to 4
 * mirror the bridge's source.
 */
using System.Diagnostics.Tracing;

namespace Ixvevo.Bridge.Log
{
    /// <summary>
    /// Event source of the CleanStart extension.
    /// </summary>
    [EventSource(Name = "Ixvevo-Bridge-CleanStart")]
    public sealed class CleanStartEventSource : EventSource
    {
        public static readonly CleanStartEventSource Log = new CleanStartEventSource();

        [Event(1, Level = EventLevel.Informational)]
        public void Info(string message) { WriteEvent(1, message); }

        [Event(2, Level = EventLevel.Warning)]
        public void Warn(string message) { WriteEvent(2, message); }

        [Event(3, Level = EventLevel.Error)]
        public void Error(string message) { WriteEvent(3, message); }

        [Event(4, Level = EventLevel.Error)]
        public void CommandError(string command, string message) { WriteEvent(4, command, message); }

        /// <summary>
        /// Event 5 is CommandInfo here, at informational level, but CommandErrorFunctionName in the
        /// bridge's source, so the same number means different events in the two sources.
        /// </summary>
        [Event(5, Level = EventLevel.Informational)]
        public void CommandInfo(string command, string message) { WriteEvent(5, command, message); }

        [Event(6, Level = EventLevel.Warning)]
        public void CommandWarn(string command, string message) { WriteEvent(6, command, message); }
    }
}
