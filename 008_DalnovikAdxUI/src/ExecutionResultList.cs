using System.Collections.ObjectModel;
using System.Linq;

namespace Dalnovik.Adx.UI
{
    /// <summary>
    /// The rows of the execution page, one per target computer, updated from the reports the
    /// running command sends through CommandFeedback.
    /// </summary>
    public class ExecutionResultList : ObservableCollection<ExecutionResult>
    {
        /// <summary>
        /// Removes every row, before the rows of a new run are added.
        /// </summary>
        public void ClearAll()
        {
            Clear();
        }

        /// <summary>
        /// The row of the reporting computer takes the report's status and message and the time of
        /// the report. A report about a computer without a row is ignored.
        /// </summary>
        public void UpdateExecution(AdxProgressEventArgs e)
        {
            var row = this.FirstOrDefault(r => r.Computer == e.Computer);
            if (row != null)
            {
                row.Result = e.Message;
                row.Status = GetStatus(e.Status);
                row.SetTimestamp(System.DateTime.Now);
            }
        }

        /// <summary>
        /// Marks every row that is still in progress as failed, when the run as a whole failed.
        /// </summary>
        public void SetNonCompletedToFailed()
        {
            foreach (var row in this.Where(r => r.Status == ExecutionResultStatus.InProgress))
            {
                row.Status = ExecutionResultStatus.Failed;
            }
        }

        private static ExecutionResultStatus GetStatus(AdxProgressStatus status)
        {
            switch (status)
            {
                case AdxProgressStatus.Succeeded:
                    return ExecutionResultStatus.Succeeded;
                case AdxProgressStatus.Failed:
                    return ExecutionResultStatus.Failed;
                default:
                    return ExecutionResultStatus.InProgress;
            }
        }
    }
}
