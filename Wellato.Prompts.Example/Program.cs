using System;
using System.Collections.Generic;
using System.Linq;
using Wellato.ProfileLib;
using Wellato.PromptLib;
using Wellato.Prompts;

namespace Wellato.Prompts.Example
{
    /// <summary>
    /// Evaluates one guest over the six sample rule sets with RuleEvaluator and prints the prompts.
    /// </summary>
    class Program
    {
        static Prompt P(int id, string text)
        {
            return new Prompt { Id = id, Text = text };
        }

        static RuleSet Set(int id, string name, int priority, params Prompt[] prompts)
        {
            return new RuleSet { Id = id, Name = name, Priority = priority, Active = true,
                Rules = prompts.Select((p, i) => new Rule { Id = id * 10 + i, Priority = i + 1, Active = true, Prompt = p }).ToArray() };
        }

        static void Main()
        {
            // Rule set Ids and priorities are those of the RuleSet_ classes; prompt ids are what they
            // return. The evaluator takes one rule set per group at each priority, and Welcome and
            // Email share priority 1, so the brand group holds the contact rule sets and its Chicago
            // hotel the others.
            var brand = new Group { Id = 1, Name = "Origami", Active = true, RuleSets = new List<RuleSet> {
                Set(RuleSet_Email_Rules.Id, "Email Rules", RuleSet_Email_Rules.Priority,
                    P(21, "Confirm the e-mail address %Email%"), P(22, "Ask %FirstName% for an e-mail address")),
                Set(RuleSet_Phone_Rules.Id, "Phone Rules", RuleSet_Phone_Rules.Priority,
                    P(23, "Ask %FirstName% for a phone number"), P(24, "Confirm the phone number %PhoneNumber%")) } };
            var chicago = new Group { Id = 2, ParentId = 1, Name = "Origami Chicago", HotelName = "Origami Chicago", WellatoPropertyId = "1001", Active = true, RuleSets = new List<RuleSet> {
                Set(RuleSet_Welcome_Rules.Id, "Welcome Rules", RuleSet_Welcome_Rules.Priority,
                    P(19, "Welcome to %HotelName%, %FirstName%"), P(20, "Welcome back to %HotelName%, %FirstName%")),
                Set(RuleSet_Upgrade_Rules.Id, "Upgrade Rules", RuleSet_Upgrade_Rules.Priority,
                    P(35, "Offer an upgrade from room type %CurrentRoomType%")),
                Set(RuleSet_Birthday_Rules.Id, "Birthday Rules", RuleSet_Birthday_Rules.Priority,
                    P(25, "%FirstName% has a birthday during the stay")),
                Set(RuleSet_Origami_Chicago_VIP_Rules.Id, "Origami Chicago VIP Rules", RuleSet_Origami_Chicago_VIP_Rules.Priority,
                    P(29, "VIP guest (%VIPCode%): tell the manager")) } };

            // Born 2 January; the next stay in Chicago runs over New Year, and she has stayed there before.
            var guest = new Profile
            {
                FirstName = "Ann", LastName = "Lee", VIPCode = "GOLD", Birthday = new DateTime(1990, 1, 2),
                EmailAddresses = new[] { new Email { EmailAddress = "ann@example.com" } },
                PhoneNumbers = new PhoneNumber[0], Addresses = new Address[0], ProfileIds = new ProfileId[0],
                GuestSummary = new GuestSummary { StayHistory = new[] {
                    new StayData { WellatoPropertyId = "1001", StayType = TypeOfStay.Future, StatusCode = "R", RoomType = "EMPSK",
                        ArriveDate = new DateTime(2030, 12, 30), DepartDate = new DateTime(2031, 1, 3) },
                    new StayData { WellatoPropertyId = "1001", StayType = TypeOfStay.Stay, StatusCode = "O", RoomType = "KING",
                        ArriveDate = new DateTime(2024, 5, 1), DepartDate = new DateTime(2024, 5, 3) } } }
            };

            var evaluator = new RuleEvaluator(new List<Group> { brand, chicago }, typeof(RuleSet_Birthday_Rules).Assembly);
            foreach (var prompt in evaluator.Evaluate(chicago.Id, guest, 10))
                Console.WriteLine(prompt.Id + ": " + prompt.Text);
        }
    }
}
