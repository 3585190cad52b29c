/*
 * Picks a phone prompt from the profile's first phone number: 23 when there are no numbers or the
 * first one is null or empty, 24 otherwise. Shared profile facts are built first. Because the two
 * tests are complements, a normal return is always 23 or 24.
 */
using Wellato.ProfileLib;
using Wellato.PromptLib;
using System;
using System.Linq;

namespace Wellato.Prompts
{
    public class RuleSet_Phone_Rules
    {
        public static int Id { get { return 25; } }
        /// <summary>
        /// Equals the two promptId assignments in Evaluate.
        /// </summary>
        public static int RuleCount { get { return 2; } }
        public static int Priority { get { return 13; } }
        
        
        public static int Evaluate(Profile profile, Group group)
        {
            int promptId = -1;
            try {
                var email = profile.EmailAddresses.Length > 0 && !String.IsNullOrEmpty(profile.EmailAddresses[0].EmailAddress) ? profile.EmailAddresses[0].EmailAddress : null;
                var latestCurrentOrFutureStay = profile.GuestSummary.StayHistory.Length > 0 ? profile.GuestSummary.StayHistory.ToList().Where(x => x.StayType == TypeOfStay.Future && x.StatusCode != "C").FirstOrDefault() : null;
                var latestPastStay = profile.GuestSummary.StayHistory.Length > 0 ? profile.GuestSummary.StayHistory.ToList().Where(x => x.StatusCode != "C" && (x.StayType == TypeOfStay.Past || x.StayType == TypeOfStay.Current)).FirstOrDefault() : null;
                var upcomingStays = profile.GuestSummary.StayHistory.ToList().Where(x => x.StayType == TypeOfStay.PreRegistered || x.StatusCode == "O");
                var nightCount = latestCurrentOrFutureStay?.DepartDate.Date.Subtract(latestCurrentOrFutureStay.ArriveDate.Date).Days ?? 0;
                var hasEmail = profile.EmailAddresses != null && profile.EmailAddresses.Any() && !String.IsNullOrWhiteSpace(profile.EmailAddresses[0].EmailAddress);
                var thisYearsBirthday = profile.Birthday.HasValue ? profile.Birthday.Value.AddYears(DateTime.Now.Year - profile.Birthday.Value.Year) : DateTime.MinValue;
                // Only PhoneNumbers[0] is checked, so a blank first entry gives 23 even when later
                // entries hold numbers. A whitespace-only first entry passes IsNullOrEmpty and
                // gives 24. A null PhoneNumbers array throws here and is rethrown wrapped.
                if(profile.PhoneNumbers.Length == 0 || String.IsNullOrEmpty(profile.PhoneNumbers[0].Phone))
                    promptId = 23;
                else if(profile.PhoneNumbers.Length > 0 && !String.IsNullOrEmpty (profile.PhoneNumbers[0].Phone))
                    promptId = 24;
            }
            catch (Exception e) {
                // The wrapper names the rule and keeps the original exception as InnerException.
                throw new Exception("Error parsing rule Phone_Rules ", e);
            }
            return promptId;
        }
    }
}
