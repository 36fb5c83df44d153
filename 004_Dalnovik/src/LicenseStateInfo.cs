using System;

namespace Dalnovik
{
    /// <summary>
    /// Class LicenseStateInfo.
    /// </summary>
    public class LicenseStateInfo
    {


        /// <summary>
        /// The days to expiration
        /// </summary>
        public readonly int DaysToExpiration;
        /// <summary>
        /// The days to trial expiration
        /// </summary>
        public readonly int DaysToTrialExpiration;
        /// <summary>
        /// The is exceeded
        /// </summary>
        public readonly bool IsExceeded;
        /// <summary>
        /// The is expired
        /// </summary>
        public readonly bool IsExpired;
        /// <summary>
        /// The is trial expired
        /// </summary>
        public readonly bool IsTrialExpired;
        /// <summary>
        /// The number of allowed seats
        /// </summary>
        public readonly long NumberOfAllowedSeats;
        /// <summary>
        /// The number of used seats
        /// </summary>
        public readonly long NumberOfUsedSeats;
        /// <summary>
        /// The percent left until exceeded
        /// </summary>
        public readonly double PercentLeftUntilExceeded;
        /// <summary>
        /// The time until expiration
        /// </summary>
        public readonly TimeSpan TimeUntilExpiration;
        /// <summary>
        /// The time until trial expiration
        /// </summary>
        public readonly TimeSpan TimeUntilTrialExpiration;


        /// <summary>
        /// Initializes a new instance of the <see cref="LicenseStateInfo" /> class.
        /// </summary>
        /// <param name="license">The license.</param>
        /// <param name="currentTime">The current time.</param>
        /// <param name="numberOfUsedSeats">The number of used seats.</param>
        public LicenseStateInfo(LicenseInfo license, DateTime currentTime, int? numberOfUsedSeats)
        {

            // Dropping the time of day makes every comparison and day count below work in whole
            // days, whatever hour the check runs.
            currentTime = currentTime.Date;

            // A trial with an end date uses only the trial fields. The regular expiry fields then
            // keep their defaults (false and zero), and the reverse holds for other licenses.
            if (license.LicenseType == LicenseType.Trial && license.TrialValidTo != null)
            {
                DateTime trialValidTo = license.TrialValidTo.Value;


                // The license is still valid on the end date itself and counts as expired only
                // from the next day.
                IsTrialExpired = (currentTime > trialValidTo);
                TimeUntilTrialExpiration = trialValidTo - currentTime;
                // The cast truncates toward zero and turns negative after expiry, so 2.5 days
                // gives 2 and -1.5 gives -1.
                DaysToTrialExpiration = (int)(trialValidTo - currentTime).TotalDays;
            }
            else if (license.ValidTo != null)
            {

                DateTime validTo = license.ValidTo.Value;

                IsExpired = (currentTime > validTo);
                TimeUntilExpiration = validTo - currentTime;
                DaysToExpiration = (int)(validTo - currentTime).TotalDays;
            }

            // With no used-seat count, the seat fields stay zero and the license is never reported
            // as exceeded.
            if (numberOfUsedSeats != null)
            {
                // When a used-seat count is passed, license.NumberOfSeats must be set; Value
                // throws InvalidOperationException otherwise.
                NumberOfAllowedSeats = license.NumberOfSeats.Value;
                NumberOfUsedSeats = numberOfUsedSeats.Value;
                IsExceeded = (NumberOfUsedSeats > NumberOfAllowedSeats);

                // This is a fraction, not a percent: 10 allowed and 7 used gives 0.3. It goes
                // negative once exceeded, and zero allowed seats yields 0 instead of dividing by
                // zero.
                PercentLeftUntilExceeded = (NumberOfAllowedSeats == 0) ? 0 :
                    ((double)(NumberOfAllowedSeats - NumberOfUsedSeats) / NumberOfAllowedSeats);
            }
            else
            {
                IsExceeded = false;
            }
        }
    }
}
