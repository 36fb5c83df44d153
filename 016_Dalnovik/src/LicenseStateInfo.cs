/*
 * Derives a point-in-time license status from a LicenseInfo, a current time and an optional count
 * of used seats. The constructor cuts the time down to its date. It then fills either the trial
 * expiration fields or the regular ones, never both. It fills the seat fields only when a seat
 * count is given, and fields left unset keep their default values.
 */
using System;

namespace Dalnovik
{
    public class LicenseStateInfo
    {
        public readonly int DaysToExpiration;
        public readonly int DaysToTrialExpiration;
        public readonly bool IsExceeded;
        public readonly bool IsExpired;
        public readonly bool IsTrialExpired;
        public readonly long NumberOfAllowedSeats;
        public readonly long NumberOfUsedSeats;
        public readonly double PercentLeftUntilExceeded;
        public readonly TimeSpan TimeUntilExpiration;
        public readonly TimeSpan TimeUntilTrialExpiration;

        public LicenseStateInfo(LicenseInfo license, DateTime currentTime, int? numberOfUsedSeats)
        {
            // Set the current date to date only, no time.
            currentTime = currentTime.Date;

            // Set the information that depends on expiration
            if (license.LicenseType == LicenseType.Trial && license.TrialValidTo != null)
            {
                this.IsTrialExpired = currentTime > license.TrialValidTo.Value;
                this.TimeUntilTrialExpiration = license.TrialValidTo.Value - currentTime;
                // If TrialValidTo is 7 days after today this gives 7, and a fractional span such
                // as 7.5 days is truncated to 7. A past date gives a negative count while
                // IsTrialExpired becomes true.
                this.DaysToTrialExpiration = (int)(license.TrialValidTo.Value - currentTime).TotalDays;
            }
            else if (license.ValidTo != null)
            {
                this.IsExpired = currentTime > license.ValidTo.Value;
                this.TimeUntilExpiration = license.ValidTo.Value - currentTime;
                this.DaysToExpiration = (int)(license.ValidTo.Value - currentTime).TotalDays;
            }
            
            
            // Set the information that depends on the number of used seats.
            if (numberOfUsedSeats != null)
            {
                this.NumberOfAllowedSeats = license.NumberOfSeats.Value;
                this.NumberOfUsedSeats = numberOfUsedSeats.Value;
                this.IsExceeded = this.NumberOfUsedSeats > this.NumberOfAllowedSeats;
                // With 10 allowed and 7 used this gives 0.3. Using more seats than allowed gives a
                // negative fraction, and zero allowed seats yields 0 instead of dividing by zero.
                this.PercentLeftUntilExceeded = (this.NumberOfAllowedSeats == 0) ? 0 : (double)(this.NumberOfAllowedSeats - this.NumberOfUsedSeats) / (double)this.NumberOfAllowedSeats;
            }
            else
            {
                this.IsExceeded = false;
            }
        }
    }
}
