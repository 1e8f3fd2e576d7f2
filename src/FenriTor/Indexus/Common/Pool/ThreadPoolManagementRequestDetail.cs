using System;
using System.Threading;
using FenriTor.Indexus.Common.Handler;

namespace FenriTor.Indexus.Common.Pool {
	/// <summary>
	/// Runs the loaders' detail requests on the thread pool and counts those still pending.
	/// </summary>
	public static class ThreadPoolManagementRequestDetail {
		#region Variables
		private static readonly object pendingLock = new object();
		private static int pending;
		#endregion

		/// <summary>
		/// Makes the pool start enough threads for a batch of detail requests at once. May be
		/// called before every batch.
		/// </summary>
		public static void ThreadPoolInit() {
			ThreadPool.GetMinThreads(out int workers, out int ports);
			ThreadPool.SetMinThreads(Math.Max(workers, 16), ports);
		}

		/// <summary>
		/// Runs the delegate with its arguments on a pool thread. The caller's culture flows with it.
		/// </summary>
		public static void PostRequest(Delegate request, object[] args) {
			lock (pendingLock)
				pending++;
			ThreadPool.QueueUserWorkItem(delegate {
				try {
					request.DynamicInvoke(args);
				} catch (Exception ex) {
					LogHandler.Error(request.Method.DeclaringType + "." + request.Method.Name, ex.InnerException ?? ex);
				} finally {
					lock (pendingLock) {
						pending--;
						Monitor.PulseAll(pendingLock);
					}
				}
			});
		}

		/// <summary>
		/// Waits until no posted request is pending, or the timeout has passed. Returns whether
		/// all have finished.
		/// </summary>
		public static bool WaitForPendingRequests(TimeSpan timeout) {
			System.DateTime end = System.DateTime.UtcNow + timeout;
			lock (pendingLock) {
				while (pending > 0) {
					TimeSpan left = end - System.DateTime.UtcNow;
					if (left <= TimeSpan.Zero || !Monitor.Wait(pendingLock, left))
						return pending == 0;
				}
			}
			return true;
		}
	}
}
