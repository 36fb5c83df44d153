/*
 * Update categories; the values count up from zero in declaration order, so FTP is 0 and WAS is 8.
 */
namespace Dalnovik.SetupAssistant.Model
{
    internal enum UpdateCategory
    {
        FTP,
        ManagementCompability,
        ManagementTools,
        ApplicationDevelopment,
        CommonHttpFeatures,
        HealthAndDiagnostics,
        Performance,
        Security,
        WAS
    }
}
