/*
 * A read-only view of license state (customer, seat count, trial, expiry and whether a license is
 * missing), plus UpdateLicense, which takes a license file path.
 */
using System;

namespace Dalnovik.SetupAssistant
{
    public interface ILicenseInfo
    {
        bool HasValidLicense { get; }
        string CustomerName { get; }
        int NumberOfSeats { get; }
        bool IsMissing { get; }
        bool IsTrial { get; }
        bool IsExpired { get; }
        DateTime TrialValidTo { get; }
        void UpdateLicense(string filePath);
    }
}
