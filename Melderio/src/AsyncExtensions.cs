/*
 * Lets a caller stop waiting on a task once a cancellation token fires, without stopping the task
 * itself. There is one version for tasks with a result and one for tasks without.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Melderio
{
	public static class AsyncExtensions
	{
		public static async Task<T> WithCancellation<T>(this Task<T> task, CancellationToken cancellationToken)
		{
			var tcs = new TaskCompletionSource<bool>();
			// The registration completes the helper source when the token is cancelled, or at once
			// if it already is. Disposing the registration afterwards detaches the callback.
			using (cancellationToken.Register(s => ((TaskCompletionSource<bool>)s).TrySetResult(true), tcs))
			{
				var t = await Task.WhenAny(task, tcs.Task);
				if (t != task)
					throw new OperationCanceledException(cancellationToken);
			}
			return task.Result;
		}

		public static async Task WithCancellation(this Task task, CancellationToken cancellationToken)
		{
			var tcs = new TaskCompletionSource<bool> ();
			using (cancellationToken.Register (s => ((TaskCompletionSource<bool>)s).TrySetResult (true), tcs)) {
				var t = await Task.WhenAny (task, tcs.Task);
				if (t != task)
					throw new OperationCanceledException (cancellationToken);
			}
			// The task has completed here; awaiting it rethrows its fault or cancellation.
			await task;
		}
	}
}
