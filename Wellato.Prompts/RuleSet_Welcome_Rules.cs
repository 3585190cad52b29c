/*
 * Chooses between two welcome prompts by whether the guest has an upcoming stay at the group's
 * property: 19 when there is none, 20 when there is one. Upcoming means pre-registered or status
 * code "O", whatever the stay's cancellation status. Shared profile facts are computed first, and
 * failures are rethrown wrapped.
 */
using Wellato.ProfileLib;
using Wellato.PromptLib;
using System;
using System.Linq;

namespace Wellato.Prompts
{
    public class RuleSet_Welcome_Rules
    {
        public static int Id { get { return 22; } }
        public static int RuleCount { get { return 2; } }
        public static int Priority { get { return 1; } }
        
        
        public static int Evaluate(Profile profile, Group group)
        {
            int promptId = -1;
            try {
                var email = profile.EmailAddresses.Length > 0 && !String.IsNullOrEmpty(profile.EmailAddresses[0].EmailAddress) ? profile.EmailAddresses[0].EmailAddress : null;
                var latestCurrentOrFutureStay = profile.GuestSummary.StayHistory.Length > 0 ? profile.GuestSummary.StayHistory.ToList().Where(x => x.StayType == TypeOfStay.Future && x.StatusCode != "C").FirstOrDefault() : null;
                var latestPastStay = profile.GuestSummary.StayHistory.Length > 0 ? profile.GuestSummary.StayHistory.ToList().Where(x => x.StatusCode != "C" && (x.StayType == TypeOfStay.Past || x.StayType == TypeOfStay.Current)).FirstOrDefault() : null;
                // Unlike the stay lookups above, this query has no empty-history guard. An empty
                // history just yields no stays, and the query runs lazily each time Any is called.
                var upcomingStays = profile.GuestSummary.StayHistory.ToList().Where(x => x.StayType == TypeOfStay.PreRegistered || x.StatusCode == "O");
                var nightCount = latestCurrentOrFutureStay?.DepartDate.Date.Subtract(latestCurrentOrFutureStay.ArriveDate.Date).Days ?? 0;
                var hasEmail = profile.EmailAddresses != null && profile.EmailAddresses.Any() && !String.IsNullOrWhiteSpace(profile.EmailAddresses[0].EmailAddress);
                var thisYearsBirthday = profile.Birthday.HasValue ? profile.Birthday.Value.AddYears(DateTime.Now.Year - profile.Birthday.Value.Year) : DateTime.MinValue;

                // The else-if repeats the same test negated, so a normal return is always 19 or
                // 20. For example, a single pre-registered stay at another property still gives
                // 19.
                if(!upcomingStays.Any(s => s.WellatoPropertyId == group.WellatoPropertyId))
                    promptId = 19;
                else if (upcomingStays.Any(s => s.WellatoPropertyId == group.WellatoPropertyId))
                    promptId = 20;
            }
            catch (Exception e) {
                throw new Exception("Error parsing rule Welcome_Rules ", e);
            }
            return promptId;
        }
    }
}
