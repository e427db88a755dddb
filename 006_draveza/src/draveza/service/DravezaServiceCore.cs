using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Draveza.Protos.CustomTypes;

namespace draveza.service
{
    /// <summary>
    /// Base of a draveza service: the status it publishes to the life-cycle manager.
    /// </summary>
    public abstract class DravezaServiceCore : IDisposable
    {
        public EServiceStatus ServiceStatus { get; protected set; }

        protected virtual void Dispose(bool disposing)
        {
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }

    public static class TaskExtensions
    {
        /// <summary>
        /// Awaits without coming back to the captured context.
        /// </summary>
        public static ConfiguredTaskAwaitable<T> CfAwait<T>(this Task<T> task) => task.ConfigureAwait(false);
    }
}
