using System.Management.Automation;

namespace Dalnovik.Adx
{
    /// <summary>
    /// The cmdlet's output as the per-computer executors see it from their pool threads. The cmdlet
    /// queues each call and makes it on the pipeline thread, the only thread PowerShell lets write.
    /// </summary>
    public interface IThreadedCmdletOutput
    {
        void WriteObject(object sendToPipeline);

        void WriteObject(object sendToPipeline, bool expandCollections);

        void WriteError(ErrorRecord errorRecord);

        void WriteProgress(ProgressRecord progressRecord);

        void WriteWarning(string warning);

        void WriteVerbose(string text);

        void WriteDebug(string debugText);

        /// <summary>
        /// True once the pipeline is asked to stop; executors should return soon.
        /// </summary>
        bool Stopping { get; }
    }
}
