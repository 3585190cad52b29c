/*
 * Decides whether a guest's birthday falls within their first non-cancelled future stay and
 * returns prompt 25 if it does, otherwise -1. Evaluate first builds the profile facts shared by
 * every rule. It then moves the birth date into the stay's arrival year, pushes it a year later if
 * it lands before arrival, and tests it against the arrive and depart dates. Any exception raised
 * along the way is rethrown wrapped with the rule name.
 */
using Wellato.ProfileLib;
using Wellato.PromptLib;
using System;
using System.Linq;

namespace Wellato.Prompts
{
    public class RuleSet_Birthday_Rules
    {
        public static int Id { get { return 27; } }
        public static int RuleCount { get { return 1; } }
        public static int Priority { get { return 7; } }
        
        
        public static int Evaluate(Profile profile, Group group)
        {
            // -1 is the no-prompt result and stays in place whenever a check fails.
            int promptId = -1;
            try {
                var email = profile.EmailAddresses.Length > 0 && !String.IsNullOrEmpty(profile.EmailAddresses[0].EmailAddress) ? profile.EmailAddresses[0].EmailAddress : null;
                // Picks the first Future stay in StayHistory order whose status code is not "C";
                // null when the history is empty or nothing matches.
                var latestCurrentOrFutureStay = profile.GuestSummary.StayHistory.Length > 0 ? profile.GuestSummary.StayHistory.ToList().Where(x => x.StayType == TypeOfStay.Future && x.StatusCode != "C").FirstOrDefault() : null;
                var latestPastStay = profile.GuestSummary.StayHistory.Length > 0 ? profile.GuestSummary.StayHistory.ToList().Where(x => x.StatusCode != "C" && (x.StayType == TypeOfStay.Past || x.StayType == TypeOfStay.Current)).FirstOrDefault() : null;
                var upcomingStays = profile.GuestSummary.StayHistory.ToList().Where(x => x.StayType == TypeOfStay.PreRegistered || x.StatusCode == "O");
                var nightCount = latestCurrentOrFutureStay?.DepartDate.Date.Subtract(latestCurrentOrFutureStay.ArriveDate.Date).Days ?? 0;
                var hasEmail = profile.EmailAddresses != null && profile.EmailAddresses.Any() && !String.IsNullOrWhiteSpace(profile.EmailAddresses[0].EmailAddress);
                var thisYearsBirthday = profile.Birthday.HasValue ? profile.Birthday.Value.AddYears(DateTime.Now.Year - profile.Birthday.Value.Year) : DateTime.MinValue;

                // The birth date itself must not be after departure, so a guest born after the
                // stay can never match.
                if(latestCurrentOrFutureStay != null && profile.Birthday != null && profile.Birthday.Value <= (latestCurrentOrFutureStay.DepartDate.Date))
                {
                    // AddYears keeps month and day; a 29 February birth date lands on 28 February
                    // in a non-leap year.
                    var birthday = profile.Birthday.Value.AddYears(latestCurrentOrFutureStay.ArriveDate.Date.Year - profile.Birthday.Value.Year);
                    if (birthday < latestCurrentOrFutureStay.ArriveDate.Date)
                    {
                        birthday = profile.Birthday.Value.AddYears(latestCurrentOrFutureStay.ArriveDate.Date.Year - profile.Birthday.Value.Year).AddYears(1);
                    }
                    if (birthday < latestCurrentOrFutureStay.ArriveDate.Date)
                    {
                        birthday = profile.Birthday.Value.AddYears(latestCurrentOrFutureStay.ArriveDate.Date.Year - profile.Birthday.Value.Year).AddYears(1);
                    }
                    // Both bounds are inclusive. For example, a guest born 1990-01-02 who arrives
                    // 2024-12-30 and departs 2025-01-05 gets 2024-01-02 first. That is before
                    // arrival, so it becomes 2025-01-02, which falls in the stay and yields 25.
                    if (birthday >= latestCurrentOrFutureStay.ArriveDate.Date && birthday <= latestCurrentOrFutureStay.DepartDate.Date)
                    {
                        promptId = 25;
                    }
                }
            }
            catch (Exception e) {
                throw new Exception("Error parsing rule Birthday_Rules ", e);
            }
            return promptId;
        }
    }
}
