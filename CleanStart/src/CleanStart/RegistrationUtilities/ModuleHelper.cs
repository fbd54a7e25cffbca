using Ixvevo.Bridge.Log;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace CleanStart.RegistrationUtilities
{
    public static class ModuleHelper
    {
        public enum ModuleState
        {
            NotStarted,
            UserSetReminder,
            TaskCompleted
        }

        /// <summary>
        /// The state of each module by name; null until the program fills it.
        /// </summary>
        public static Dictionary<string, ModuleState> ModuleCurrentState;

        /// <summary>
        /// The running program's executable; this library's file where a native host loaded it.
        /// </summary>
        public static string ApplicationPath => (Assembly.GetEntryAssembly() ?? typeof(ModuleHelper).Assembly).Location;

        public static string ApplicationDirectory => Path.GetDirectoryName(ApplicationPath);

        /// <summary>
        /// Creates the folder of the file path, after expanding its variables. True when the folder
        /// exists afterwards.
        /// </summary>
        public static bool CreateDirectory(string filePath)
        {
            try
            {
                string directory = Path.GetDirectoryName(Environment.ExpandEnvironmentVariables(filePath));
                Directory.CreateDirectory(directory);
                return Directory.Exists(directory);
            }
            catch (Exception e)
            {
                BridgeEventSource.Log.CommandError("Unable to create the folder of " + filePath, e.Message);
                return false;
            }
        }
    }
}
