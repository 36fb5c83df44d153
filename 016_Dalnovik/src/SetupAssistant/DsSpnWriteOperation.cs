namespace Dalnovik.SetupAssistant
{
    // http://msdn.microsoft.com/en-us/library/ms677946(v=vs.85).aspx
    internal enum DsSpnWriteOperation
    {
        /// <summary>
        /// The service principle name will be added to the service. If the principal name
        /// already exists, no action will take place.
        /// </summary>
        AddSpnOp,

        /// <summary>
        /// The service principal name will replace all service names currently associated
        /// with the service.
        /// </summary>
        ReplaceSpnOp,

        /// <summary>
        /// The service principal name will be removed from the service. If the principal
        /// name is not associated with the service, no action will take place.
        /// </summary>
        DeleteSpnOp
    }
}
