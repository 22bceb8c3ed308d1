using JetBrains.Annotations;

namespace Talrelor.Deployment.Lib
{
    /// <summary>
    /// An interface for communicating installation progress feedback back to a Consumer.
    /// </summary>
    public interface IInstallationFeedback
    {
        /// <summary>
        /// Resets the progress bar to empty and sets the total number of ticks.
        /// </summary>
        /// <param name="fillForward">Fill direction.  True = towards the end.</param>
        /// <param name="totalTicks">The total number of elements</param>
        /// <param name="executionPhase">True=execution phase, FALSE=non-execution phase (MSI rollback)</param>
        void ResetProgressBar(int totalTicks, bool fillForward, bool executionPhase);

        /// <summary>
        /// Increments the progress bar by the specified number of ticks.
        /// </summary>
        /// <param name="ticks">Number of ticks to increment the progress bar</param>
        void IncrementProgressBar(int ticks);


        /// <summary>
        /// Sets the text in the status output display element.
        /// </summary>
        /// <param name="message"></param>
        /// <param name="args"></param>
        [StringFormatMethod("message")]
        void SetStatusText(string message, params object[] args);
    }
}
