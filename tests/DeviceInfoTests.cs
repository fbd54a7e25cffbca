/*
 * Verifies device and user information helpers against controlled machine state. It covers
 * registry-backed system properties, the registration reminder decision driven by module state,
 * and file lookups for an installed program and the setup choices file. A TestRegistry owns the
 * registry keys and clears them before and after use. Module state is reset in a finally block,
 * and environment variables are redirected to a temporary folder and restored afterwards.
 */
using CleanStart.HPRegistration;
using CleanStart.RegistrationUtilities;
using CleanStart.UserInfo;
using CleanStartController.Amazon;
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using Xunit;

namespace Bridge.Tests
{
    public class DeviceInfoTests
    {
        /// <summary>
        /// The four keys the property lookups read; all are passed to TestRegistry so none keeps
        /// values from outside the test.
        /// </summary>
        const string Ixvevo = @"SOFTWARE\IXVEVO\System Properties";
        const string IxvevoWow = @"SOFTWARE\WOW6432Node\IXVEVO\System Properties";
        const string MellaDor = @"SOFTWARE\MellaDor\System Properties";
        const string MellaDorHpsf = @"SOFTWARE\MellaDor\HPActiveSupport\HPSF";

        [Fact]
        public void SystemPropertiesAreReadFromTheFirstKeyThatHasThem()
        {
            // Creating TestRegistry deletes the keys first, so the first lookups see no value.
            using (var registry = new TestRegistry(Ixvevo, IxvevoWow, MellaDor, MellaDorHpsf))
            {
                SystemInfo info = SystemInfo.Instance;
                // A missing property comes back as an empty string from SystemInfo but as null
                // from the raw registry read.
                Assert.Equal("", info.GetSystemProperties("modelnumber"));
                Assert.Null(RegistryHelpers.GetRegistryValue(Ixvevo, "modelnumber"));

                registry.Set(MellaDor, "modelnumber", "m-old");
                Assert.Equal("m-old", info.GetSystemProperties("modelnumber"));
                registry.Set(Ixvevo, "modelnumber", "m-new");
                // The first key overrides the MellaDor value once both hold it.
                Assert.Equal("m-new", info.GetSystemProperties("modelnumber"));
                Assert.Equal("m-new", RegistryHelpers.GetRegistryValue(Ixvevo, "modelnumber"));
                registry.Set(IxvevoWow, "modelnumber", "m-wow");
                // The WOW6432Node key overrides both, so it is consulted first.
                Assert.Equal("m-wow", info.GetSystemProperties("modelnumber"));

                // The born-on date comes from the WSD value under the HPSF key.
                registry.Set(MellaDorHpsf, "WSD", "2024-01-02");
                registry.Set(Ixvevo, "productnumber", "AB123#XYZ");
                registry.Set(Ixvevo, "devseller", "BBUY");
                registry.Set(Ixvevo, "platformcode", "6v");
                Assert.Equal("2024-01-02", info.BornOnDate);
                // The product number is split at the '#': the part before it is the number and the
                // part after it is the localization code.
                Assert.Equal("AB123", info.ProdNumber);
                Assert.Equal("XYZ", info.ProdLocalizationCode);
                // PurLocation and IsConsumerMachine are derived from the devseller and
                // platformcode values set above.
                Assert.Equal("002", info.PurLocation);
                Assert.True(info.IsConsumerMachine);
            }
        }

        [Fact]
        public void RegistrationReminderIsSetOnlyForAnOpenModule()
        {
            try
            {
                ModuleHelper.ModuleCurrentState = null;
                // With no module state, a postponed reminder, or a completed task, the call
                // returns without reaching the scheduler.
                RegistrationHelper.SetRegistrationReminder();
                ModuleHelper.ModuleCurrentState = new Dictionary<string, ModuleHelper.ModuleState> { { "RegistrationModule", ModuleHelper.ModuleState.UserSetReminder } };
                RegistrationHelper.SetRegistrationReminder();
                ModuleHelper.ModuleCurrentState["RegistrationModule"] = ModuleHelper.ModuleState.TaskCompleted;
                RegistrationHelper.SetRegistrationReminder();

                // An open module reaches the Task Scheduler, which needs the Windows user's SID.
                ModuleHelper.ModuleCurrentState["RegistrationModule"] = ModuleHelper.ModuleState.NotStarted;
                Assert.Throws<NotImplementedException>(() => RegistrationHelper.SetRegistrationReminder());
            }
            finally
            {
                // ModuleCurrentState is static, so it is reset for the tests that follow.
                ModuleHelper.ModuleCurrentState = null;
            }
        }

        [Fact]
        public void InstalledProgramsAndSetupChoicesAreFoundInTheirFolders()
        {
            string root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
            string systemDrive = Environment.GetEnvironmentVariable("SYSTEMDRIVE");
            string windir = Environment.GetEnvironmentVariable("windir");
            try
            {
                // Both variables point at the empty temporary folder, so nothing present on the
                // machine is found.
                Environment.SetEnvironmentVariable("SYSTEMDRIVE", root);
                Environment.SetEnvironmentVariable("windir", root);
                Assert.False(AlexaHelper.IsAlexaInstalled());
                Assert.False(OOBEDataDecryptHelper.LoadCheckBoxFile(new XmlDocument()));

                // The executable is looked for under the 32-bit program folder on a 64-bit system.
                string alexa = Path.Combine(root, Environment.Is64BitOperatingSystem ? "Program Files (x86)" : "Program Files", "Amazon.com", "Alexa");
                Directory.CreateDirectory(alexa);
                File.WriteAllText(Path.Combine(alexa, "Alexa.exe"), "");
                // The choices file is read from Sysnative under windir; loading it fills the
                // document passed in.
                Directory.CreateDirectory(Path.Combine(root, "Sysnative", "oobe", "info"));
                File.WriteAllText(Path.Combine(root, "Sysnative", "oobe", "info", "userchoices.xml"), "<choices><consent>1</consent></choices>");
                var choices = new XmlDocument();
                Assert.True(AlexaHelper.IsAlexaInstalled());
                Assert.True(OOBEDataDecryptHelper.LoadCheckBoxFile(choices));
                Assert.Equal("1", choices.SelectSingleNode("//consent").InnerText);
            }
            finally
            {
                // Restoring the variables matters because the process environment is shared by all
                // tests.
                Environment.SetEnvironmentVariable("SYSTEMDRIVE", systemDrive);
                Environment.SetEnvironmentVariable("windir", windir);
                Directory.Delete(root, true);
            }
        }
    }
}
