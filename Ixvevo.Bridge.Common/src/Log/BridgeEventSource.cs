/*
 * Writes the bridge programs' log events through one shared instance, Log. Each event number in an
 * attribute matches the id passed to WriteEvent, which EventSource needs in order to map the
 * calls.
 */
using System.Diagnostics.Tracing;

namespace Ixvevo.Bridge.Log
{
    /// <summary>
    /// Event source of the bridge programs.
    /// </summary>
    [EventSource(Name = "Ixvevo-Bridge")]
    public sealed class BridgeEventSource : EventSource
    {
        public static readonly BridgeEventSource Log = new BridgeEventSource();

        [Event(1, Level = EventLevel.Informational)]
        public void Info(string message) { WriteEvent(1, message); }

        [Event(2, Level = EventLevel.Warning)]
        public void Warn(string message) { WriteEvent(2, message); }

        [Event(3, Level = EventLevel.Error)]
        public void Error(string message) { WriteEvent(3, message); }

        /// <summary>
        /// Takes the action that failed first and the exception's message second, the order in
        /// which ModuleHelper and NetworkHelper call it.
        /// </summary>
        [Event(4, Level = EventLevel.Error)]
        public void CommandError(string command, string message) { WriteEvent(4, command, message); }

        [Event(5, Level = EventLevel.Error)]
        public void CommandErrorFunctionName(string message, string functionName) { WriteEvent(5, message, functionName); }
    }
}
