/*
 * Checks small shared utilities: the mutex helpers, which report problems through the OnError
 * event instead of throwing, the user name and email validators, and the native method slots of
 * the BITS COM interfaces that the copy helper calls.
 */
using CleanStart.RegistrationUtilities;
using CleanStart.UserInfo;
using Ixvevo.JumpStart.CommonPortable;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using Xunit;

namespace Bridge.Tests
{
    public class UtilityTests
    {
        [Fact]
        public void MutexIsTakenAndReleasedSafely()
        {
            var errors = new List<string>();
            // Errors are collected through the event, which is static, so the handler is removed
            // in finally.
            MutexHelper.LogInfo onError = errors.Add;
            MutexHelper.OnError += onError;
            try
            {
                using (var mutex = new Mutex())
                {
                    Assert.True(MutexHelper.SafelyGetMutex(mutex, 100));
                    MutexHelper.SafelyReleaseMutex(mutex);
                    Assert.Empty(errors);

                    // Releasing a mutex that is not held reports one error instead of throwing.
                    MutexHelper.SafelyReleaseMutex(mutex);
                    Assert.Single(errors);
                    // A timeout below -1 is invalid: the call returns false and reports a second
                    // error.
                    Assert.False(MutexHelper.SafelyGetMutex(mutex, -2));
                    Assert.Equal(2, errors.Count);

                    // The thread ends while holding the mutex, leaving it abandoned.
                    var owner = new Thread(() => mutex.WaitOne());
                    owner.Start();
                    owner.Join();
                    // Taking an abandoned mutex succeeds but still reports an error.
                    Assert.True(MutexHelper.SafelyGetMutex(mutex, 1000));
                    Assert.Equal(3, errors.Count);
                    MutexHelper.SafelyReleaseMutex(mutex);
                }
                var closed = new Mutex();
                closed.Dispose();
                // A disposed mutex or null gives false.
                Assert.False(MutexHelper.SafelyGetMutex(closed, 100));
                Assert.False(MutexHelper.SafelyGetMutex(null, 100));
            }
            finally
            {
                MutexHelper.OnError -= onError;
            }
        }

        [Fact]
        public void UserNamesAndEmailsAreValidated()
        {
            var regex = new RegexUtilities();
            Assert.True(regex.IsValidUserName("Ana-Maria"));
            // Spaces and angle brackets are rejected, as is an empty name.
            Assert.False(regex.IsValidUserName("Ana Maria"));
            Assert.False(regex.IsValidUserName("a<b"));
            Assert.False(regex.IsValidUserName(""));

            Assert.True(regex.IsValidEmail("ana.maria@example.com"));
            // A domain with non-ASCII letters is accepted.
            Assert.True(regex.IsValidEmail("ana@bücher.example"));
            Assert.False(regex.IsValidEmail("ana..maria@example.com"));
            Assert.False(regex.IsValidEmail("ana.example.com"));
            // A local part of 65 characters is too long, and null is rejected without an
            // exception.
            Assert.False(regex.IsValidEmail(new string('a', 65) + "@example.com"));
            Assert.False(regex.IsValidEmail(null));
        }

        // The interfaces are embedded interop types (TypeIdentifier), which the compiler does not
        // let another assembly name, so they are found by name in the library.
        static int BitsSlot(string interfaceName, string method)
        {
            return Marshal.GetComSlotForMethodInfo(typeof(BitsJobHelper).Assembly.GetType(interfaceName).GetMethod(method));
        }

        [Fact]
        public void BitsMembersThatTheHelperCallsSitAtTheirNativeSlots()
        {
            // Slots 0 to 2 belong to IUnknown, so 3 is the first method of an interface; a
            // misordered managed declaration would call the wrong native method.
            Assert.Equal(3, BitsSlot("BackgroundCopyManager.IBackgroundCopyManager", "CreateJob"));
            Assert.Equal(5, BitsSlot("BackgroundCopyManager.IBackgroundCopyManager", "EnumJobs"));
            Assert.Equal(3, BitsSlot("BackgroundCopyManager.IEnumBackgroundCopyJobs", "Next"));
            Assert.Equal(4, BitsSlot("BackgroundCopyManager.IBackgroundCopyJob", "AddFile"));
            Assert.Equal(7, BitsSlot("BackgroundCopyManager.IBackgroundCopyJob", "Resume"));
            Assert.Equal(8, BitsSlot("BackgroundCopyManager.IBackgroundCopyJob", "Cancel"));
            Assert.Equal(18, BitsSlot("BackgroundCopyManager.IBackgroundCopyJob", "GetDisplayName"));
            // IBackgroundCopyJob2 extends IBackgroundCopyJob, so its own methods follow the
            // inherited slots.
            Assert.Equal(35, BitsSlot("BackgroundCopyManager1_5.IBackgroundCopyJob2", "SetNotifyCmdLine"));
        }
    }
}
