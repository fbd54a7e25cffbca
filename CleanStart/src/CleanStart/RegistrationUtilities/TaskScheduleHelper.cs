using Ixvevo.Bridge.Log;
using Microsoft.Win32.TaskScheduler;
using System;

using System.Security.Principal;

namespace CleanStart.RegistrationUtilities
{
    /// <summary>
    /// Creates and deletes per-user scheduled tasks that relaunch the app as a reminder.
    /// </summary>
    public class TaskScheduleHelper
    {
        /// <summary>
        /// Create reminder task with an action in to be triggered in N ReminderStartTime In Min
        /// </summary>
        public static void CreateReminder(string ReminderTaskName, int TaskTiggerTimeInMin, string ExePath, string Arguments,bool RunOnlyIfNetworkAvailable)
        {
            BridgeEventSource.Log.Info("creating reminder - " + Arguments);

            // Elevated sessions do not get the repeating reminder directly. They schedule a
            // one-shot handler process that receives the reminder settings as arguments.
            if (IsElevated)
            {
                AdminWorkAround(ReminderTaskName, TaskTiggerTimeInMin, ExePath, Arguments,RunOnlyIfNetworkAvailable);
            }
            else
            {
                // A value of zero or less means no reminder is wanted, so the request is only
                // logged.
                if (TaskTiggerTimeInMin > 0)
                {
                    SetTimerReminderByMin(TaskTiggerTimeInMin, GetReminderNamePerUser(ReminderTaskName), RunOnlyIfNetworkAvailable, ExePath, Arguments, "Welcome Reminder Task");
                }
                else
                {
                    BridgeEventSource.Log.Info("No reminder - " + Arguments + "  " + TaskTiggerTimeInMin);
                }
            }
        }

        private static void AdminWorkAround(string remindertaskname, int tasktiggertime, string exepath, string arguments, bool runonlyifnetworkavailable)
        {
            //it's admin user is how we get the dataHandler to save info into the user.
            // when the user runs it logs in and sees the message and save the data.
            string consolehandlerexe = ModuleHelper.ApplicationDirectory + "\\RegistrationDataHandler.exe";
            // The handler's SetReminder mode, with every setting flattened into switches. Note
            // that ExePath is followed by a space before the value.
            string args = RegistrationConstants.SetReminder + " /ReminderTaskName=" + remindertaskname + " /TaskTiggerTime=" + tasktiggertime + " /RunOnlyIfNetworkAvailable=" + runonlyifnetworkavailable.ToString() + " /ExePath= " + exepath + " /Arguments=" + RegistrationConstants.CustomerRegistration;
            ////using a scheduled task here so the user does not need to be admin
            string taskname = GetReminderNamePerUser(remindertaskname);
            // The window is only 3 seconds, from now+2s to now+5s. It fires once, and
            // StartWhenAvailable lets it still run if the start is missed.
            var trig = new TimeTrigger
            {
                StartBoundary = DateTime.Now + TimeSpan.FromSeconds(2),
                EndBoundary = DateTime.Now + TimeSpan.FromSeconds(5)
               //only have to run it once.
            };

            SetTimerReminderByTrigger(taskname, trig, consolehandlerexe, args, false, "Welcome Admin Reminder Task");

        }

        /// <summary>
        /// Checks if executing as admin
        /// </summary>
        /// <value>True/false statement</value>
        private static bool IsElevated
        {
            get
            {
                // This is true only when the current token is elevated. Under UAC, an admin
                // account running unelevated returns false.
                using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
                {
                    return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
                }
            }

        }

        /// <summary>
        /// Set a task that will trigger in several minutes
        /// </summary>
        /// <param name="TaskTiggerTimeInMin">Minutes in the future to be triggered</param>
        /// <param name="ExePath">Full path to executable</param>
        /// <param name="Arguments">Parameters used for the executable</param>
        public static void SetTaskByMin(string ReminderTaskName, int TaskTiggerTimeInMin, string ExePath, string Arguments, bool RunOnlyIfNetworkAvailable, string Description)
        {
            // The task starts N minutes from now and expires 10 seconds later. For example, N=30
            // gives a start at +30m and an end at +30m10s.
            var trigger = new TimeTrigger() { StartBoundary = DateTime.Now + TimeSpan.FromMinutes(TaskTiggerTimeInMin), EndBoundary = DateTime.Now + TimeSpan.FromMinutes(TaskTiggerTimeInMin) + TimeSpan.FromSeconds(10) };
            var action = new ExecAction(ExePath, Arguments, null);
            SetTimerReminderByTrigger(ReminderTaskName, trigger, action, RunOnlyIfNetworkAvailable, Description);
        }

        /// <summary>
        /// The first run is after mins minutes, then it repeats every 10 minutes. The trigger ends
        /// one year from now.
        /// </summary>
        private static void SetTimerReminderByMin(int mins, string name, bool runonlyifnetworkavailable, string pathToExecutable, string paramsToExecutable = null, string description = "Welcome Reminder Task")
        {

            var trigger = new TimeTrigger
            {
                StartBoundary = DateTime.Now + TimeSpan.FromMinutes(mins),
                EndBoundary = DateTime.Now + TimeSpan.FromDays(365),

            };
            // Duration Zero means the repetition is unbounded within the trigger's end boundary.
            // The true flag stops a running instance when the repetition ends.
            trigger.SetRepetition(TimeSpan.FromMinutes(10), TimeSpan.Zero, true);

            SetTimerReminderByTrigger(name, trigger, pathToExecutable, paramsToExecutable, runonlyifnetworkavailable, description);
        }
        private static void SetTimerReminderByTrigger(string name, Trigger trigger, string pathToExecutable, string paramsToExecutable, bool runonlyifnetworkavailable, string description)
        {

            var action = new ExecAction(pathToExecutable, paramsToExecutable, null);

            SetTimerReminderByTrigger(name, trigger, action, runonlyifnetworkavailable, description);
        }
        /// <summary>
        /// Registers or replaces the task under the root folder as the current user. Any scheduler
        /// failure is logged and swallowed, so callers never see it.
        /// </summary>
        private static void SetTimerReminderByTrigger(string name, Trigger trigger, Microsoft.Win32.TaskScheduler.Action action, bool runonlyifnetworkavailable, string description)
        {

            using (var ts = new TaskService())
            {
                try
                {
                    
                    TaskDefinition td = ts.NewTask();

                    td.RegistrationInfo.Description = description;
                    td.RegistrationInfo.Author = "Example Vendor";

                    // Start the task as soon as possible after a scheduled start is missed.

                    td.Settings.StartWhenAvailable = true;

                    // Allow task to run on battery power.

                    td.Settings.DisallowStartIfOnBatteries = false;

                    // delete the task after it runs... only start it once.

                    td.Settings.DeleteExpiredTaskAfter = TimeSpan.FromSeconds(1);
                    // Battery settings are both off, so reminders run and keep running on laptops
                    // without mains power.
                    td.Settings.RunOnlyIfNetworkAvailable = runonlyifnetworkavailable;
                    td.Settings.StopIfGoingOnBatteries = false;
                    // With logon type None and no password, the task runs under this account's
                    // identity.
                    string trigUserId;
                    using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
                    {
                        trigUserId = identity.Name;
                    }
                    td.Triggers.Add(trigger);
                    td.Actions.Add(action);
                    // CreateOrUpdate overwrites a task of the same name, so calling this again
                    // reschedules instead of adding duplicates.
                    ts.RootFolder.RegisterTaskDefinition(name, td, TaskCreation.CreateOrUpdate, trigUserId, null, TaskLogonType.None);
                    BridgeEventSource.Log.Info("Set schedule task reminder complete");
                }
                catch (Exception e)
                {
                    BridgeEventSource.Log.CommandError("Schedule Task Exception: ", e.Message);
                }
            }

        }
        /// <summary>
        /// Appends "-&lt;user SID&gt;" to the end of the supplied string/prefix. 
        /// </summary>
        /// <param name="namePrefix">String/Prefix that will have the user SID appended</param>
        /// <returns></returns>
        private static string GetReminderNamePerUser(string namePrefix)
        {

            // The SID suffix keeps each user's task distinct in the shared root folder. For
            // example, "Reminder" becomes "Reminder-S-1-5-21-…".
            using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
            {
                return namePrefix + "-" + identity.User.ToString();
            }
        }

        public static void DeleteTask(string ReminderTaskName)
        {
            try
            {
                // The name passed in is the base name. The SID suffix is added here to match what
                // was registered.
                ReminderTaskName = GetReminderNamePerUser(ReminderTaskName);
                BridgeEventSource.Log.Info("Try delete task reminder - " + ReminderTaskName);
    
                using (TaskService ts = new TaskService())
                {
                    if (TaskExist(ReminderTaskName, ts))
                    {
                        // The existence check comes first, so deleting an absent task is a no-op
                        // rather than an exception.
                        ts.RootFolder.DeleteTask(ReminderTaskName, false);
                    }
                }
                BridgeEventSource.Log.Info("Delete task reminder - " + ReminderTaskName + " Completed");
            }
            catch (Exception e)
            {
                BridgeEventSource.Log.CommandError("Error deleting schedule Task:" + ReminderTaskName, e.Message);
            }
        }
        public static bool TaskExist(string name)
        {
            using (var ts = new TaskService())
            {
                return TaskExist(name, ts);
            }
        }
        private static bool TaskExist(string name, TaskService ts)
        {
            // The second argument searches subfolders as well as the root.
            var task = ts.FindTask(name, true);
            return (task != null);
        }
    }
}
