/*
 * Holds user-entered registration details as plain settable strings: name, email, country, consent
 * flags, device usage, screen version and app status. There is no validation or default.
 */
using System.Management;
using System.Security.Principal;

namespace CleanStart.HPRegistration
{
    public class Userinfo
    {
        //user info
        public string firstName { get; set; }
        public string lastName { get; set; }
        public string email { get; set; }
        public string consent { get; set; }

        public string country { get; set; }


        public string emailConsent { get; set; }





        public string deviceUsage { get; set; }

        public string screenVersion { get; set; }

        /// <summary>
        /// internal; NOT_RUN, RUNNING, COMPLETED
        /// </summary>
        public string appStatus { get; set; }
    }
}
