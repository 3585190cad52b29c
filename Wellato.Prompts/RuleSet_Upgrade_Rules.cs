/*
 * Returns prompt 35 when the guest's first non-cancelled future stay is at the group's property
 * and is booked in room type "EMPSK"; otherwise it returns -1. Shared profile facts are computed
 * first, a single condition decides, and any exception is wrapped with the rule name.
 */
using Wellato.ProfileLib;
using Wellato.PromptLib;
using System;
using System.Linq;

namespace Wellato.Prompts
{
    public class RuleSet_Upgrade_Rules
    {
        public static int Id { get { return 23; } }
        public static int RuleCount { get { return 1; } }
        public static int Priority { get { return 6; } }
        
        
        public static int Evaluate(Profile profile, Group group)
        {
            int promptId = -1;
            try {
                var email = profile.EmailAddresses.Length > 0 && !String.IsNullOrEmpty(profile.EmailAddresses[0].EmailAddress) ? profile.EmailAddresses[0].EmailAddress : null;
                // FirstOrDefault follows StayHistory order, so only the first matching future stay
                // is tested, even if a later one would satisfy the rule.
                var latestCurrentOrFutureStay = profile.GuestSummary.StayHistory.Length > 0 ? profile.GuestSummary.StayHistory.ToList().Where(x => x.StayType == TypeOfStay.Future && x.StatusCode != "C").FirstOrDefault() : null;
                var latestPastStay = profile.GuestSummary.StayHistory.Length > 0 ? profile.GuestSummary.StayHistory.ToList().Where(x => x.StatusCode != "C" && (x.StayType == TypeOfStay.Past || x.StayType == TypeOfStay.Current)).FirstOrDefault() : null;
                var upcomingStays = profile.GuestSummary.StayHistory.ToList().Where(x => x.StayType == TypeOfStay.PreRegistered || x.StatusCode == "O");
                // Whole days between the two dates; 0 when no future stay was found.
                var nightCount = latestCurrentOrFutureStay?.DepartDate.Date.Subtract(latestCurrentOrFutureStay.ArriveDate.Date).Days ?? 0;
                var hasEmail = profile.EmailAddresses != null && profile.EmailAddresses.Any() && !String.IsNullOrWhiteSpace(profile.EmailAddresses[0].EmailAddress);
                var thisYearsBirthday = profile.Birthday.HasValue ? profile.Birthday.Value.AddYears(DateTime.Now.Year - profile.Birthday.Value.Year) : DateTime.MinValue;

                // The room type comparison is ordinal and case-sensitive, so "empsk" or a padded
                // value does not match; a null RoomType simply fails the test.
                if(latestCurrentOrFutureStay != null && latestCurrentOrFutureStay.WellatoPropertyId == group.WellatoPropertyId && latestCurrentOrFutureStay.RoomType == "EMPSK")
                    promptId = 35;
            }
            catch (Exception e) {
                throw new Exception("Error parsing rule Upgrade_Rules ", e);
            }
            return promptId;
        }
    }
}
