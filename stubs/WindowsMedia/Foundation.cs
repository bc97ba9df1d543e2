// Stand-in for Windows.Foundation.IAsyncOperation, as far as the bridge uses it: awaited, or turned
// into a Task with AsTask() (on Windows an extension in System.WindowsRuntimeSystemExtensions).
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace Windows.Foundation
{
	public interface IAsyncOperation<TResult>
	{
		Task<TResult> AsTask();
		TaskAwaiter<TResult> GetAwaiter() => AsTask().GetAwaiter();
	}

	sealed class Done<TResult> : IAsyncOperation<TResult>
	{
		readonly TResult result;
		public Done(TResult result) { this.result = result; }
		public Task<TResult> AsTask() { return Task.FromResult(result); }
	}
}
