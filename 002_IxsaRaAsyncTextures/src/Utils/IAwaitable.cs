using System.Runtime.CompilerServices;

namespace IxsaRa.AsyncTextures.Utils
{
    /// <summary>
    /// Lets custom types be awaited through their own awaiter.
    /// </summary>
    public interface IAwaitable
    {
        /// <summary>
        /// Method to support awaitable concept.
        /// </summary>
        /// <returns>awaiter returning the task's output</returns>
        INotifyCompletion GetAwaiter();
    }
}
