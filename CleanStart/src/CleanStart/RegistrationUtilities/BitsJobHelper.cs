using BackgroundCopyManager;
using BackgroundCopyManager1_5;
using System.IO;

namespace CleanStart.RegistrationUtilities
{
    /// <summary>
    /// BITS jobs that start a program once the network is back.
    /// </summary>
    public static class BitsJobHelper
    {
        /// <summary>
        /// Cancels every job of that display name.
        /// </summary>
        public static void CleanBitsJob(string jobName)
        {
            var manager = (IBackgroundCopyManager)new BackgroundCopyManagerClass();
            manager.EnumJobs(0, out IEnumBackgroundCopyJobs jobs);
            uint fetched = 0;
            jobs.Next(1, out IBackgroundCopyJob job, ref fetched);
            while (fetched == 1)
            {
                job.GetDisplayName(out string displayName);
                if (displayName == jobName)
                {
                    job.Cancel();
                }
                jobs.Next(1, out job, ref fetched);
            }
        }

        /// <summary>
        /// A small download from the registration server whose completion starts the program with
        /// the arguments.
        /// </summary>
        public static void StartBitsJob(string programPath, string jobName, string arguments)
        {
            var manager = (IBackgroundCopyManager)new BackgroundCopyManagerClass();
            manager.CreateJob(jobName, BG_JOB_TYPE.BG_JOB_TYPE_DOWNLOAD, out GUID jobId, out IBackgroundCopyJob job);
            job.AddFile(RegistrationConstants.RegistrationServerUrl, Path.Combine(Path.GetTempPath(), jobName + ".tmp"));
            ((IBackgroundCopyJob2)job).SetNotifyCmdLine(programPath, arguments);
            job.Resume();
        }
    }
}
