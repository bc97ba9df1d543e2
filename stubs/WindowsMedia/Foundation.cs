// Stand-in for Windows.Foundation.IAsyncOperation and its System.WindowsRuntimeSystemExtensions
// (await and AsTask), as far as the bridge uses them.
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
