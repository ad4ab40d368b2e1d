/*
 * Implements the JS interop runtime as a no-op: every invocation finishes at once with the default
 * value of the requested type, and no script runs.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.JSInterop;

namespace Radzen.Server
{
    internal class JSRuntime : IJSRuntime
    {
        public ValueTask<TValue> InvokeAsync<TValue>(string identifier, object[] args)
        {
            return new ValueTask<TValue>(Task.FromResult(default(TValue)));
        }

        /// <summary>
        /// The cancellation token is ignored as well.
        /// </summary>
        public ValueTask<TValue> InvokeAsync<TValue>(string identifier, CancellationToken cancellationToken, object[] args)
        {
            return new ValueTask<TValue>(Task.FromResult(default(TValue)));
        }
    }
}
