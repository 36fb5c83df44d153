/*
 * WCF contract for a remote version service: one operation says whether a version is latest, the
 * other returns a URL.
 */
using System.ServiceModel;

namespace Dalnovik.VersionChecking
{
    [ServiceContract(Name = "VersionChecker", Namespace = "dalnovik.com")]
    public interface IVersionChecker
    {
        [OperationContract]
        bool IsLatestVersion(string productName, string componentName, string version);

        [OperationContract]
        string GetResponseUrl(string productName, string componentName, string version);
    }
}
