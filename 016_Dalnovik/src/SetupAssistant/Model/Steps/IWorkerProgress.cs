/*
 * Lets long-running work report progress as current out of total, with a text.
 */
namespace Dalnovik.SetupAssistant.Model.Steps
{
    public interface IWorkerProgress
    {
        void ReportProgress(long current, long total, string text);
    }
}
