using System;

namespace Dalnovik.SetupAssistant.Model
{
    /// <summary>
    /// A group policy already deploys a newer version of a package than the one to deploy.
    /// </summary>
    [Serializable]
    public class PackageWithDifferentVersionExistException : Exception
    {
        public PackageWithDifferentVersionExistException(string message)
            : base(message)
        {
        }
    }
}
