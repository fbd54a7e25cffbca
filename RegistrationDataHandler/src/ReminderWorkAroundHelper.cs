/*
 * Creates a scheduled reminder from command-line tokens of the form Name=value. Task name, trigger
 * time and network flag come from fixed positions 1 to 3. The executable path is rebuilt from
 * position 4 up to the first token containing "Arguments=", and an argument string from position 5
 * on. The reminder is created only when both name and path come out non-empty.
 */
using System;
using System.Text;

namespace RegistrationDataHandler
{
    class ReminderWorkAroundHelper
    {
        protected internal static void SetReminder(string[] reminderArgs)
        {
            string ReminderName = string.Empty;
            int interval = 1440;
            string ModulePath = string.Empty;
            bool RunOnlyIfNetworkAvailable = false;
            string startCommandArguments = string.Empty;

            StringBuilder chars = new StringBuilder();

            try
            {
                // At least six tokens are needed, counting the verb in args[0]; with fewer,
                // nothing happens and nothing is logged.
                if (reminderArgs.Length > 5)
                {
                    ReminderName = GetReminderString(reminderArgs[1].Trim(), "ReminderTaskName=");
                    // A missing or non-numeric value keeps the default interval.
                    int parsedInterval;
                    if (int.TryParse(GetReminderString(reminderArgs[2].Trim(), "TaskTiggerTime="), out parsedInterval))
                    {
                        interval = parsedInterval;
                    }
                    // A failed parse sets the flag to false, so the reminder is then not limited
                    // to network availability.
                    bool.TryParse(GetReminderString(reminderArgs[3].Trim(), "RunOnlyIfNetworkAvailable="), out RunOnlyIfNetworkAvailable);
                    chars.Clear();
                    // A path containing spaces arrives split over several tokens. They are joined
                    // again with single spaces, stopping before the first token that contains
                    // "Arguments=".
                    for (int i = 4; i < reminderArgs.Length; i++)
                    {
                        if (reminderArgs[i].Contains("Arguments="))
                        {
                            break;
                        }
                        chars.Append(reminderArgs[i]);
                        chars.Append(" ");
                    }
                    if(chars.Length>0)
                    {
                        ModulePath = GetReminderString(chars.ToString().Trim(), "ExePath=");
                    }

                    chars.Clear();
                    // This loop starts at 5 whatever the path loop consumed, so path fragments
                    // before "Arguments=" end up in the first split piece and are dropped.
                    for (int i = 5; i < reminderArgs.Length; i++)
                    {
                        chars.Append(reminderArgs[i]);
                        chars.Append(" ");
                    }
                    if (chars.Length > 0)
                    {
                        startCommandArguments = GetReminderString(chars.ToString().Trim(), "Arguments=");
                    }
                    // Interval and network flag have defaults, but name and path are required. The
                    // reminder always passes the customer registration method.
                    if (!String.IsNullOrEmpty(ReminderName) && !String.IsNullOrEmpty(ModulePath))
                    {
                        CleanStart.RegistrationUtilities.TaskScheduleHelper.CreateReminder(ReminderName, interval, ModulePath, CleanStart.RegistrationUtilities.RegistrationConstants.CustomerRegistration, RunOnlyIfNetworkAvailable);
                    }
                    else
                    {
                        Ixvevo.Bridge.Log.BridgeEventSource.Log.Info("No reminder set");
                    }
                }
            }
            catch(Exception e)
            {
                // Any exception, including one from CreateReminder, is logged here and not
                // rethrown.
                Ixvevo.Bridge.Log.BridgeEventSource.Log.CommandError("Unable to parse reminder argument",e.Message);
            }
        }

        private static string GetReminderString(string reminderstring, string argumentname)
        {
            if (!String.IsNullOrEmpty(reminderstring))
            {
                string[] stringarguments = reminderstring.Split(new string[] { argumentname }, StringSplitOptions.RemoveEmptyEntries);

                // Splitting drops empty pieces, so index 1 exists only when non-empty text comes
                // before the prefix. For example, "/ExePath=a.exe" splits into "/" and "a.exe" and
                // returns "a.exe". A third piece from a repeated prefix is ignored.
                if (stringarguments.Length > 1)
                {
                    Ixvevo.Bridge.Log.BridgeEventSource.Log.Info("Reminder Argument : "+stringarguments[1]);
                    return stringarguments[1];
                }
                else
                {
                    Ixvevo.Bridge.Log.BridgeEventSource.Log.Info("Unable to parse reminder argument : " + argumentname + ", "+ reminderstring);
                }
            }
            else
            {
                Ixvevo.Bridge.Log.BridgeEventSource.Log.Info("Unable to parse reminder argument : " + argumentname+" "+  reminderstring);
            }
            return string.Empty;
        }
    }
}
