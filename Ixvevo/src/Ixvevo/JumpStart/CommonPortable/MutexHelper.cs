using System;
using System.Threading;

namespace Ixvevo.JumpStart.CommonPortable
{
    public sealed class MutexHelper
	{
		public delegate void LogInfo(string message);

		/// <summary>On occurrence of unexpected errors etc.</summary>
		public static event LogInfo OnError;

		/// <summary>
		/// Attempt to get mutex and ignore errors.
		/// Possible exceptions include mutex closing in parallel with active wait.
		/// Note: If acquired successfully, caller is expected to call correspondingly
		/// SafelyReleaseMutex() if required.
		/// </summary>
		/// <param name="mutex">mutex object to get</param>
		/// <param name="timeout">timeout in milliseconds</param>
		/// <returns>true if mutex acquired successfully, false otherwise</returns>
		public static bool SafelyGetMutex(Mutex mutex, int timeout)
		{
			bool ret = false;

			try
			{
				// This check handles invalid state of closed mutex object.
				if (mutex != null &&
					!mutex.GetSafeWaitHandle().IsInvalid &&
					!mutex.GetSafeWaitHandle().IsClosed)
				{
					// WaitOne returns false on timeout; a negative timeout other than -1 throws,
					// which the general catch reports as failure.
					ret = mutex.WaitOne(timeout);
				}
			}
			catch (AbandonedMutexException exc)
			{
				// An abandoned mutex is still acquired by this thread when WaitOne throws, so it
				// is released before retrying.
				OnError?.Invoke(exc.Message);
				SafelyReleaseMutex(mutex);
				// Retry recurses; if every wait keeps finding the mutex abandoned, recursion
				// continues without a bound.
				ret = SafelyGetMutex(mutex, timeout);  // retry after release
			}
			catch (Exception exc)
			{
				OnError?.Invoke(exc.Message);
			}

			return ret;
		}

		// Release a mutex, ignoring errors.
		public static void SafelyReleaseMutex(Mutex mutex)
		{
			// See comments from SafelyGetMutex().
			try
			{
				// Same handle checks as SafelyGetMutex; a null or closed mutex is skipped silently
				// without raising OnError.
				if (mutex != null &&
					!mutex.GetSafeWaitHandle().IsInvalid &&
					!mutex.GetSafeWaitHandle().IsClosed)
				{
					// Throws if the calling thread does not own the mutex; that error is reported
					// through OnError and swallowed.
					mutex.ReleaseMutex();
				}
			}
			catch (Exception exc)
			{
				OnError?.Invoke(exc.Message);
			}
		}
	}
}
