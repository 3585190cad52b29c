/*
 * Chooses an email prompt from the profile's first email address: 21 when that address is
 * non-empty, 22 when the list is empty or the first entry is null or empty. The two branches are
 * exact complements, so a normal return is always 21 or 22.
 */
using Wellato.ProfileLib;
using Wellato.PromptLib;
using System;
using System.Linq;

namespace Wellato.Prompts
{
    public class RuleSet_Email_Rules
    {
        public static int Id { get { return 24; } }
        public static int RuleCount { get { return 2; } }
        public static int Priority { get { return 1; } }
        
        
        public static int Evaluate(Profile profile, Group group)
        {
            int promptId = -1;
            try {
                // These shared facts are computed for every rule. Reading Length here throws if
                // EmailAddresses is null, and that throw surfaces as the wrapped exception below.
                var email = profile.EmailAddresses.Length > 0 && !String.IsNullOrEmpty(profile.EmailAddresses[0].EmailAddress) ? profile.EmailAddresses[0].EmailAddress : null;
                var latestCurrentOrFutureStay = profile.GuestSummary.StayHistory.Length > 0 ? profile.GuestSummary.StayHistory.ToList().Where(x => x.StayType == TypeOfStay.Future && x.StatusCode != "C").FirstOrDefault() : null;
                var latestPastStay = profile.GuestSummary.StayHistory.Length > 0 ? profile.GuestSummary.StayHistory.ToList().Where(x => x.StatusCode != "C" && (x.StayType == TypeOfStay.Past || x.StayType == TypeOfStay.Current)).FirstOrDefault() : null;
                var upcomingStays = profile.GuestSummary.StayHistory.ToList().Where(x => x.StayType == TypeOfStay.PreRegistered || x.StatusCode == "O");
                var nightCount = latestCurrentOrFutureStay?.DepartDate.Date.Subtract(latestCurrentOrFutureStay.ArriveDate.Date).Days ?? 0;
                var hasEmail = profile.EmailAddresses != null && profile.EmailAddresses.Any() && !String.IsNullOrWhiteSpace(profile.EmailAddresses[0].EmailAddress);
                var thisYearsBirthday = profile.Birthday.HasValue ? profile.Birthday.Value.AddYears(DateTime.Now.Year - profile.Birthday.Value.Year) : DateTime.MinValue;

                // Only the first address counts, and the test is IsNullOrEmpty rather than
                // IsNullOrWhiteSpace. A whitespace-only first entry therefore gives 21, while an
                // empty first entry followed by a valid second one gives 22.
                if(profile.EmailAddresses.Length > 0 && !String.IsNullOrEmpty (profile.EmailAddresses[0].EmailAddress))
                    promptId = 21;
                else if(profile.EmailAddresses.Length == 0 || String.IsNullOrEmpty (profile.EmailAddresses[0].EmailAddress))
                    promptId = 22;
            }
            catch (Exception e) {
                throw new Exception("Error parsing rule Email_Rules ", e);
            }
            return promptId;
        }
    }
}
