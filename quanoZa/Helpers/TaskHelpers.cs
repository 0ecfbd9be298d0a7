/*
 * Extension that routes faults of unawaited tasks to the app's storage log.
 */
namespace quanoZa.Helpers
{
    using System;
    using System.Diagnostics;
    using System.Threading.Tasks;

    using quanoZa.Services;

    using Xamarin.Forms;

    public static class TaskHelpers
    {
        #region Public Methods and Operators

        /// <summary>
        /// The continuation runs only when the task faults. It flattens nested AggregateExceptions
        /// and logs each inner exception's message and stack trace through IStorage.
        /// </summary>
        public static void LogExceptions(this Task task)
        {
            task.ContinueWith(
                t =>
                {
                    foreach (var e in t.Exception.Flatten().InnerExceptions)
                    {
                        DependencyService.Get<IStorage>().Log("Error "+e.Message, e.StackTrace);
                    }
                },
                TaskContinuationOptions.OnlyOnFaulted);
        }

        #endregion
    }
}
