/*
 * Returns prompt 29 when the guest's first non-cancelled future stay is at the group's property
 * and the profile carries any VIP code; otherwise it returns -1. The common profile facts are
 * computed first, then one combined condition decides, and any failure is rethrown wrapped with
 * the rule name.
 */
using Wellato.ProfileLib;
using Wellato.PromptLib;
using System;
using System.Linq;

namespace Wellato.Prompts
{
    public class RuleSet_Origami_Chicago_VIP_Rules
    {
        public static int Id { get { return 29; } }
        /// <summary>
        /// RuleCount matches the single prompt assignment in Evaluate.
        /// </summary>
        public static int RuleCount { get { return 1; } }
        public static int Priority { get { return 12; } }
        
        
        public static int Evaluate(Profile profile, Group group)
        {
            // Stays -1 when there is no qualifying stay, when the stay is at another property, or
            // when VIPCode is empty.
            int promptId = -1;
            try {
                var email = profile.EmailAddresses.Length > 0 && !String.IsNullOrEmpty(profile.EmailAddresses[0].EmailAddress) ? profile.EmailAddresses[0].EmailAddress : null;
                var latestCurrentOrFutureStay = profile.GuestSummary.StayHistory.Length > 0 ? profile.GuestSummary.StayHistory.ToList().Where(x => x.StayType == TypeOfStay.Future && x.StatusCode != "C").FirstOrDefault() : null;
                var latestPastStay = profile.GuestSummary.StayHistory.Length > 0 ? profile.GuestSummary.StayHistory.ToList().Where(x => x.StatusCode != "C" && (x.StayType == TypeOfStay.Past || x.StayType == TypeOfStay.Current)).FirstOrDefault() : null;
                var upcomingStays = profile.GuestSummary.StayHistory.ToList().Where(x => x.StayType == TypeOfStay.PreRegistered || x.StatusCode == "O");
                var nightCount = latestCurrentOrFutureStay?.DepartDate.Date.Subtract(latestCurrentOrFutureStay.ArriveDate.Date).Days ?? 0;
                var hasEmail = profile.EmailAddresses != null && profile.EmailAddresses.Any() && !String.IsNullOrWhiteSpace(profile.EmailAddresses[0].EmailAddress);
                var thisYearsBirthday = profile.Birthday.HasValue ? profile.Birthday.Value.AddYears(DateTime.Now.Year - profile.Birthday.Value.Year) : DateTime.MinValue;

                // The conditions short-circuit from left to right, so VIPCode is only read once a
                // matching stay exists. Any() on a null VIPCode throws ArgumentNullException,
                // which the catch wraps.
                if(latestCurrentOrFutureStay != null && latestCurrentOrFutureStay.WellatoPropertyId == group.WellatoPropertyId && profile.VIPCode.Any())
                    promptId = 29;
            }
            catch (Exception e) {
                throw new Exception("Error parsing rule Origami_Chicago_VIP_Rules ", e);
            }
            return promptId;
        }
    }
}
