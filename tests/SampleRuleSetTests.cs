/*
 * Tests the six sample rule sets of Wellato.Prompts. Each case builds a guest profile with the
 * static-imported Guest helper and a StayData from Stay. It adjusts one field through With, then
 * checks the prompt id that the rule set's static Evaluate returns for the Chicago group, or -1
 * when no rule fires. The last test registers two of these rule sets by their Id values in a
 * RuleEvaluator and checks the prompt texts it produces.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Wellato.ProfileLib;
using Wellato.PromptLib;
using Wellato.Prompts;
using Xunit;
using static Tests.RuleEngineTests;

namespace Tests
{
    /// <summary>
    /// The six sample rule sets of Wellato.Prompts, one group of cases per rule set.
    /// </summary>
    public class SampleRuleSetTests
    {
        /// <summary>
        /// The property id shared by the group and by default stays. Cases that pass "2002" put the
        /// stay at another property so the property check fails.
        /// </summary>
        const string Chicago = "1001";
        static readonly Group chicago = new Group { Id = 2, Name = "Origami Chicago", HotelName = "Origami Chicago", WellatoPropertyId = Chicago };

        /// <summary>
        /// By default this builds a two-night stay at the Chicago property with status "R" and room
        /// type EMPSK, which satisfies every rule's stay condition. Each test overrides only the
        /// field it varies.
        /// </summary>
        static StayData Stay(TypeOfStay type, string property = Chicago, string status = "R", string roomType = "EMPSK", string arrive = "2030-06-10", string depart = "2030-06-12")
        {
            return new StayData { StayType = type, WellatoPropertyId = property, StatusCode = status, RoomType = roomType,
                ArriveDate = DateTime.Parse(arrive), DepartDate = DateTime.Parse(depart) };
        }

        /// <summary>
        /// Changes the profile in place and returns the same instance, so a Guest(...) result can
        /// be adjusted inside a single expression.
        /// </summary>
        static Profile With(Profile p, Action<Profile> change)
        {
            change(p);
            return p;
        }

        // Birthday: 25 when an anniversary of the birth date falls inside the next future stay.

        [Theory]
        [InlineData("1980-06-11", "2030-06-10", "2030-06-12", 25)]   // anniversary in the arrival year, inside the stay
        [InlineData("1990-01-02", "2030-12-30", "2031-01-03", 25)]   // stay crosses New Year: the next year's anniversary
        [InlineData("1980-06-20", "2030-06-10", "2030-06-12", -1)]   // anniversary after departure
        [InlineData("1980-03-01", "2030-06-10", "2030-06-12", -1)]   // anniversary before arrival, next year's after departure
        public void BirthdayInsideTheNextFutureStay(string born, string arrive, string depart, int expected)
        {
            // In the first case the guest was born the day after arrival, so that anniversary lies
            // between arrival and departure and 25 comes back. In the crossing case the
            // anniversary of the following year is the one that falls inside the stay.
            var guest = With(Guest("Ann", null, Stay(TypeOfStay.Future, arrive: arrive, depart: depart)), p => p.Birthday = DateTime.Parse(born));
            Assert.Equal(expected, RuleSet_Birthday_Rules.Evaluate(guest, chicago));
        }

        [Fact]
        public void BirthdayNeedsABirthDateAndAFutureStayThatIsNotCancelled()
        {
            // No Birthday is set on this guest, so the rule set returns -1 even though there is a
            // future stay.
            Assert.Equal(-1, RuleSet_Birthday_Rules.Evaluate(Guest("Ann", null, Stay(TypeOfStay.Future)), chicago));
            // The birthday would fall inside this stay, so the -1 comes only from the cancelled
            // status "C".
            var cancelled = With(Guest("Ann", null, Stay(TypeOfStay.Future, status: "C")), p => p.Birthday = new DateTime(1980, 6, 11));
            Assert.Equal(-1, RuleSet_Birthday_Rules.Evaluate(cancelled, chicago));
        }

        // Email: 21 when the first address is filled in, 22 otherwise.

        [Fact]
        public void EmailLooksAtTheFirstAddressOnly()
        {
            Assert.Equal(21, RuleSet_Email_Rules.Evaluate(Guest("Ann", "ann@example.com"), chicago));
            Assert.Equal(22, RuleSet_Email_Rules.Evaluate(Guest("Ann"), chicago));
            // The second address is filled in but the first is empty, and the result is still 22,
            // so only the first entry counts.
            var firstEmpty = With(Guest("Ann"), p => p.EmailAddresses = new[] { new Email { EmailAddress = "" }, new Email { EmailAddress = "ann@example.com" } });
            Assert.Equal(22, RuleSet_Email_Rules.Evaluate(firstEmpty, chicago));
        }

        // Phone: 23 when there is no first number, 24 when there is.

        [Fact]
        public void PhoneLooksAtTheFirstNumberOnly()
        {
            Assert.Equal(23, RuleSet_Phone_Rules.Evaluate(Guest("Ann"), chicago));
            // An empty first number counts as no number, even though a later one is filled in.
            var firstEmpty = With(Guest("Ann"), p => p.PhoneNumbers = new[] { new PhoneNumber { Phone = "" }, new PhoneNumber { Phone = "555 0100" } });
            Assert.Equal(23, RuleSet_Phone_Rules.Evaluate(firstEmpty, chicago));
            var phone = With(Guest("Ann"), p => p.PhoneNumbers = new[] { new PhoneNumber { Phone = "555 0100" } });
            Assert.Equal(24, RuleSet_Phone_Rules.Evaluate(phone, chicago));
        }

        // Origami Chicago VIP: 29 for a VIP code with the next future stay at the group's property.

        [Theory]
        [InlineData(TypeOfStay.Future, Chicago, "GOLD", 29)]
        [InlineData(TypeOfStay.Future, Chicago, "", -1)]
        [InlineData(TypeOfStay.Future, "2002", "GOLD", -1)]
        [InlineData(TypeOfStay.Past, Chicago, "GOLD", -1)]
        public void VipWithAFutureStayAtThisProperty(TypeOfStay type, string property, string vipCode, int expected)
        {
            // Setting an empty VIPCode is what makes the second case fail.
            var guest = With(Guest("Ann", null, Stay(type, property)), p => p.VIPCode = vipCode);
            Assert.Equal(expected, RuleSet_Origami_Chicago_VIP_Rules.Evaluate(guest, chicago));
        }

        // Upgrade: 35 when the next future stay is at the group's property in room type EMPSK.

        [Theory]
        [InlineData(TypeOfStay.Future, Chicago, "EMPSK", 35)]
        [InlineData(TypeOfStay.Future, Chicago, "empsk", -1)]
        [InlineData(TypeOfStay.Future, "2002", "EMPSK", -1)]
        [InlineData(TypeOfStay.Current, Chicago, "EMPSK", -1)]
        public void UpgradeForEmpskAtThisProperty(TypeOfStay type, string property, string roomType, int expected)
        {
            // The lower-case "empsk" case expects -1, so the room-type match is case-sensitive. A
            // Current stay also gives -1, because only a Future stay qualifies.
            Assert.Equal(expected, RuleSet_Upgrade_Rules.Evaluate(Guest("Ann", null, Stay(type, property, roomType: roomType)), chicago));
        }

        // Welcome: 20 with a pre-registered or status "O" stay at the group's property, 19 without.

        [Theory]
        [InlineData(TypeOfStay.PreRegistered, Chicago, "R", 20)]
        [InlineData(TypeOfStay.Stay, Chicago, "O", 20)]
        [InlineData(TypeOfStay.PreRegistered, "2002", "R", 19)]
        public void WelcomeByAStayAtThisProperty(TypeOfStay type, string property, string status, int expected)
        {
            // Unlike the other rule sets, this one has a fallback id (19) instead of -1 when the
            // stay is at another property.
            Assert.Equal(expected, RuleSet_Welcome_Rules.Evaluate(Guest("Ann", null, Stay(type, property, status)), chicago));
        }

        [Fact]
        public void RuleEvaluatorFindsTheSampleRuleSetsByTheirIds()
        {
            var upgrade = new Prompt { Id = 35, Text = "Offer %FirstName% an upgrade at %HotelName%" };
            var askPhone = new Prompt { Id = 23, Text = "Ask %FirstName% for a phone number" };
            // The sets are keyed by each rule-set class's Id. That is how the evaluator pairs a
            // configured set with its compiled Evaluate.
            var group = MakeGroup(2, null,
                Set(RuleSet_Upgrade_Rules.Id, "Upgrade Rules", 1, null, CodeRule(1, 1, "", upgrade)),
                Set(RuleSet_Phone_Rules.Id, "Phone Rules", 2, null, CodeRule(2, 1, "", askPhone), CodeRule(3, 2, "", new Prompt { Id = 24 })));
            // Without this the upgrade set's property check would fail against the default Chicago
            // stay.
            group.WellatoPropertyId = Chicago;

            // The evaluator is handed the assembly that holds the sample rule-set classes.
            var evaluator = new RuleEvaluator(new List<Group> { group }, typeof(RuleSet_Birthday_Rules).Assembly);
            var prompts = evaluator.Evaluate(2, Guest("Ann", null, Stay(TypeOfStay.Future)), 5);
            // The guest has no phone number, so the phone set yields 23 rather than 24. The
            // expected texts show %FirstName% and %HotelName% filled in.
            Assert.Equal(new[] { "Offer Ann an upgrade at Hotel 2", "Ask Ann for a phone number" }, prompts.Select(p => p.Text).ToArray());
        }
    }
}
