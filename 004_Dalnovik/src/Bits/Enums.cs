using System;

namespace Dalnovik.Bits
{
    /// <summary>
    /// BITS 1.0/1.2 Job priority levels
    /// </summary>
    /// <remarks>
    /// Jobs that are created with the HIGH priority level are the highest priority jobs;
    /// they are processed first.
    /// Jobs of this priority download data with a limited impact on foreground applications
    /// and background services.
    /// All jobs that are created with this priority level are queued in a first-in first-out
    /// priority list and downloaded in that order.
    /// Foreground jobs receive all the bandwidth allocated for background transfers.
    /// Consider using this level if your user is waiting for the download to complete and
    /// you do not yet need the file.
    /// Jobs that are created with the INTERACTIVE priority level have a priority higher than jobs
    /// created with NORMAL or LOW, but lower than jobs created with the FOREGROUND priority.
    /// They are processed after all FOREGROUND jobs have downloaded. They download data using less
    /// bandwidth than a foreground transfer, but more than HIGH. They are queued first-in first-out
    /// in a priority class list and downloaded only after all higher priority jobs have finished
    /// downloaded. Consider using this if your user is waiting for the download to complete and you
    /// do not yet need the file.
    /// Jobs that are created with the NORMAL priority level have a normal priority and are processed
    /// after all INTERACTIVE, FOREGROUND, and HIGH jobs. They download data using approximately half
    /// the bandwidth made available from BITS; all background transfers share the allocated bandwidth
    /// 50/50. This level is best suited for background transfers where you want to download content
    /// or send information without any loss of network productivity.
    /// Jobs that are created with the LOW priority level are downloaded after Interactive, Foreground,
    /// High, and Normal jobs. These jobs use only a fraction of the available bandwidth. LOW priority
    /// jobs "trickle" data to avoid any noticeable reduction in comparison with other programs utilizing
    /// bandwidthes. Use LOW priority for large downloads that are not time critical.
    /// </remarks>
    public enum BitsJobPriority
    {
        /// <summary>
        ///  Fastest possible download method.
        /// </summary>
        Foreground = 0,
        /// <summary>
        /// Very aggressive download. Occupies all available foreground and
        /// background network connections.
        /// </summary>
        High = 1,
        /// <summary>
        /// Fair share of remaining bandwidth after foreground and high priority
        /// tasks.
        /// </summary>
        Normal = 2,
        /// <summary>
        /// Only use spare bandwidth. Expands as of free capability as soon as
        /// the bandwidth becomes available.
        /// </summary>
        Low = 3
    }

    /// <summary>
    /// Represents the BITS job types available
    /// </summary>
    /// <remarks>
    /// <para>
    /// <b>Versions:</b> Upload and uploadreply are 1.5+ Only. Downloads are 1.0+
    /// </para>
    /// </remarks>
    public enum BitsJobType
    {
        /// <summary>
        /// Download job type
        /// </summary>
        Download = 0,
        /// <summary>
        /// Upload job type
        /// </summary>
        Upload = 1,
        /// <summary>
        /// Upload job type that requests a response after upload completes
        /// </summary>
        UploadAndReply = 2
    }

    /// <summary>
    /// Represents the proxy setting for a BITS job
    /// </summary>
    /// <remarks>
    /// <para>
    /// <b>Versions:</b> All are 1.2. Preconfig and NoProxy are 1.0
    /// </para>
    /// </remarks>
    public enum BitsJobProxyUsage
    {
        /// <summary>
        /// Use preconfigured proxy setting. Valid in all versions
        /// </summary>
        Preconfig = 0,
        /// <summary>
        /// No proxy. Valid in all versions
        /// </summary>
        NoProxy = 1,
        /// <summary>
        /// Use proxy setting of the job. Only valid in v1.2+
        /// </summary>
        Override = 2
    }

    /// <summary>
    /// Available BITS job states
    /// </summary>
    /// <remarks>
    /// <para>
    /// <b>Versions:</b> All are 1.2. 1.0 only uses QUEUED (0), CONNECTING (1),
    /// TRANSFERRING (2), SUSPENDED (3), and ERROR (4)
    /// </para>
    /// </remarks>
    public enum BitsJobState
    {
        /// <summary>
        /// Job is queued and not transferring. Valid in all versions
        /// </summary>
        Queued = 0,
        /// <summary>
        /// Job is connecting. Valid in all versions
        /// </summary>
        Connecting = 1,
        /// <summary>
        /// Job is transferring. Valid in all versions
        /// </summary>
        Transferring = 2,
        /// <summary>
        /// Job is suspended. Valid in all versions
        /// </summary>
        Suspended = 3,
        /// <summary>
        /// Job has a fatal error. Valid in all versions
        /// </summary>
        Error = 4,
        /// <summary>
        /// Job has a temporary (recoverable) error. The BITS service is managing
        /// the error, and awaiting the appropriate time to retry the job. Network
        /// outages that prevent the job from connecting or transferring are also
        /// reported as TransientError. A job that has been in the TransientError
        /// state for BackgroundCopyManager.ErrorTimout seconds trasitions to the
        /// Error state. Job callbacks are invoked when the state transitions to
        /// TransientError from Transferring.
        /// </summary>
        TransientError = 5,
        /// <summary>
        /// Job has transferred and is awaiting to be completed. Valid in all versions
        /// </summary>
        Transferred = 6,
        /// <summary>
        /// Job has transferred and completed. Valid in all versions
        /// </summary>
        Acknowledged = 7,
        /// <summary>
        /// Job has been cancelled. Valid in all versions
        /// </summary>
        Cancelled = 8
    }

    /// <summary>
    /// Identifies which BITS component raised an error; the values follow the native
    /// BG_ERROR_CONTEXT numbering and must not be renumbered.
    /// </summary>
    public enum BitsErrorContext
    {
        /// <summary>
        /// An empty error struct for program initialization.
        /// </summary>
        None = 0,
        /// <summary>
        /// BITS encountered an error, but does not know which component.
        /// </summary>
        Unknown = 1,
        /// <summary>
        /// The queue manager encountered an error.
        /// </summary>
        GeneralQueueManager = 2,
        /// <summary>
        /// The BITS server interface called the callback
        /// IBackgroundCopyCallback::JobError and an error occured.
        /// </summary>
        QueueManagerNotification = 3,
        /// <summary>
        /// BITS encountered an error while processing a local file.
        /// </summary>
        LocalFile = 4,
        /// <summary>
        /// BITS encountered an error while processing a remote file.
        /// </summary>
        RemoteFile = 5,
        /// <summary>
        /// The error occured for reasons other than a queue manager, file
        /// transfer or notification call back.
        /// </summary>
        General = 6
    }

    /// <summary>
    /// Flags for Job notification types
    /// </summary>
    [Flags]
    public enum BitsJobNotificationType : uint
    {
        /// <summary>
        /// The job completed successfully
        /// </summary>
        JobTransferred = 0x00000001,
        /// <summary>
        /// The job encountered an error
        /// </summary>
        JobError = 0x00000002,
        /// <summary>
        /// The job has been suspended for some reason
        /// </summary>
        JobDisable = 0x00000004,
        /// <summary>
        /// The job is about to be auto-suspended
        /// </summary>
        JobModification = 0x00000008
    }

    /// <summary>
    /// Configures the authentication credentials to use with HTTP requests.
    /// </summary>
    public enum BitsAuthenticationScheme
    {
        /// <summary>
        /// The Basic authentication scheme as defined in RFC 2617.
        /// </summary>
        Basic = 1,
        /// <summary>
        /// The Digest authentication scheme as defined in RFC 2069, 2617, and 2245.
        /// </summary>
        Digest = 2,
        /// <summary>
        /// The NTLM authentication scheme, an abbreviation for NT LAN Manager, is a challenge-response authentication protocol.
        /// </summary>
        Ntlm = 3,
        /// <summary>
        /// The Negotiate authentication scheme as defined in RFC 2478.
        /// </summary>
        Negotiate = 4,
        /// <summary>
        /// The proprietary Passport authentication scheme as defined by Microsoft.
        /// </summary>
        Passport = 5
    }

    /// <summary>
    /// Authentication target.
    /// </summary>
    public enum BitsAuthenticationTarget
    {
        /// <summary>
        /// The server authentication credentials
        /// </summary>
        Server = 1,
        /// <summary>
        /// The proxy authentication credentials
        /// </summary>
        Proxy = 2
    }

    /// <summary>
    /// Possible BITS versions
    /// </summary>
    public enum BitsVersions
    {
        /// <summary>
        /// No version, BITS might not be installed
        /// </summary>
        None = 0,
        /// <summary>
        /// BITS 1.0 or 1.2
        /// </summary>
        Version10Or12 = 10,
        /// <summary>
        /// BITS 1.5
        /// </summary>
        Version15 = 15,
        /// <summary>
        /// BITS 2.0
        /// </summary>
        Version20 = 20
    }
}
