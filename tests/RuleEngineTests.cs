/*
 * Checks that rule conditions written as C# snippets compile into an assembly through RuleParser,
 * and that RuleEvaluator, given the same groups and that assembly, returns the matching prompts
 * with their %Tag% placeholders filled. The static helpers build rules, rule sets, groups and
 * guests in memory. Build compiles each group list into its own temporary folder. Each test then
 * calls Evaluate with a group id, a profile and a number that the assertions treat as the most
 * prompts to return.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Wellato.ProfileLib;
using Wellato.PromptLib;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Rules compiled by RuleParser (CodeDom, Mono's C# compiler) and evaluated by RuleEvaluator.
    /// </summary>
    public class RuleEngineTests
    {
        /// <summary>
        /// Wraps the condition in CDATA inside a rule element of type code, so the snippet reaches
        /// the parser unescaped; tests write conditions against names such as hasEmail and
        /// pastStays.
        /// </summary>
        internal static Rule CodeRule(int id, int priority, string condition, Prompt prompt, bool active = true)
        {
            return new Rule { Id = id, Priority = priority, Active = active, Prompt = prompt, Name = "r" + id,
                ParseTree = "<rule type=\"code\"><![CDATA[" + condition + "]]></rule>" };
        }

        internal static RuleSet Set(int id, string name, int priority, string category, params Rule[] rules)
        {
            return new RuleSet { Id = id, Name = name, Priority = priority, Category = category, Active = true, Rules = rules };
        }

        internal static Group MakeGroup(int id, int? parentId, params RuleSet[] ruleSets)
        {
            return new Group { Id = id, ParentId = parentId, Name = "Group " + id, HotelName = "Hotel " + id, Active = true, RuleSets = ruleSets.ToList() };
        }

        /// <summary>
        /// Every collection is an empty array rather than null, and a null email gives no
        /// addresses, so conditions can enumerate them freely; the last name is always Guest.
        /// </summary>
        internal static Profile Guest(string first, string email = null, params StayData[] stays)
        {
            return new Profile
            {
                FirstName = first, LastName = "Guest", ProfileInternalId = 7,
                EmailAddresses = email == null ? new Email[0] : new[] { new Email { EmailAddress = email } },
                PhoneNumbers = new PhoneNumber[0], Addresses = new Address[0], ProfileIds = new ProfileId[0], LoyaltyIds = new LoyaltyId[0],
                GuestSummary = new GuestSummary { StayHistory = stays, SpendHistory = new SpendData[0], ActivityHistory = new ActivityData[0] }
            };
        }

        internal static Assembly Build(List<Group> groups, out RuleParser.BuildStatus status)
        {
            Assembly assembly;
            // A GUID in N format names a fresh folder per build, so compiled output from separate
            // builds never shares a directory.
            var output = Path.Combine(Path.GetTempPath(), "rules-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(output);
            // The parser is disposed right after Build; only the assembly handed back through the
            // out parameter is used afterwards.
            using (var parser = new RuleParser(AppDomain.CurrentDomain.BaseDirectory, output))
                status = parser.Build(groups, out assembly);
            return assembly;
        }

        static readonly Prompt welcome = new Prompt { Id = 1, Text = "Welcome back %FirstName% to %HotelName%" };
        static readonly Prompt askEmail = new Prompt { Id = 2, Text = "Ask %FirstName% for an email" };
        static readonly Prompt parentPrompt = new Prompt { Id = 3, Text = "Parent says %Unknown%" };

        /// <summary>
        /// Parent group 1 holds an Email set at priority 5; child group 2 (parent 1) holds an
        /// uncategorised Welcome set at priority 1 and its own Email set at priority 2.
        /// </summary>
        List<Group> Groups()
        {
            var parent = MakeGroup(1, null,
                Set(10, "Parent Email", 5, "Email", CodeRule(100, 1, "!hasEmail", parentPrompt)));
            var child = MakeGroup(2, 1,
                Set(20, "Welcome", 1, null, CodeRule(200, 1, "pastStays.Any()", welcome)),
                Set(21, "Email", 2, "Email", CodeRule(210, 1, "!hasEmail", askEmail)));
            return new List<Group> { parent, child };
        }

        [Fact]
        public void CompiledRulesReturnPromptsInPriorityOrderWithPlaceholders()
        {
            var groups = Groups();
            RuleParser.BuildStatus status;
            var assembly = Build(groups, out status);
            Assert.True(status.Success, string.Join("\n", status.Messages));

            var evaluator = new RuleEvaluator(groups, assembly);
            var guest = Guest("Ann", null, new StayData { StayType = TypeOfStay.Past, StatusCode = "O", ArriveDate = DateTime.Today.AddDays(-30), DepartDate = DateTime.Today.AddDays(-28) });
            // Ann has no email and one past stay, so both child rules fire.
            var prompts = evaluator.Evaluate(2, guest, 5);

            // The child's Email rule set (priority 2) shadows the parent's one of the same category.
            Assert.Equal(new[] { "Welcome back Ann to Hotel 2", "Ask Ann for an email" }, prompts.Select(p => p.Text).ToArray());
            // With a limit of 1, only one of the two matching prompts comes back.
            Assert.Single(evaluator.Evaluate(2, guest, 1));
            // Bo has an email and no stays, so neither the Welcome nor the Email condition holds.
            Assert.Empty(evaluator.Evaluate(2, Guest("Bo", "bo@example.com"), 5));
        }

        [Fact]
        public void ParentRuleSetAppliesWhenChildHasNoneOfItsCategoryAndUnknownTagsAreMarked()
        {
            // Group 2 has no rule sets of its own, so any prompt for it must come from parent
            // group 1.
            var groups = new List<Group> { MakeGroup(1, null, Set(10, "Parent Email", 5, "Email", CodeRule(100, 1, "!hasEmail", parentPrompt))), MakeGroup(2, 1) };
            RuleParser.BuildStatus status;
            var evaluator = new RuleEvaluator(groups, Build(groups, out status));
            // %Unknown% matches no known tag and is replaced by a marker naming it rather than
            // being left as is.
            Assert.Equal("Parent says (TAG, Unknown, NOT DEFINED)", evaluator.Evaluate(2, Guest("Cy"), 5).Single().Text);
            // A group id that is not in the list yields an empty result, not an exception.
            Assert.Empty(evaluator.Evaluate(99, Guest("Cy"), 5));
        }

        [Fact]
        public void RuleSetNamesNeedNotBeIdentifiersNorUniqueAndNameTagsResolve()
        {
            var names = new Prompt { Id = 4, Text = "Hi %Nickname% %LastName% %Suffix%" };
            // Both groups use the same name, which starts with a digit and holds an apostrophe and
            // a hyphen, so the compiler has to cope with duplicate names that are not valid
            // identifiers.
            var groups = new List<Group> { MakeGroup(1, null, Set(10, "9-Email's rules", 1, null, CodeRule(100, 1, "true", names))),
                MakeGroup(2, null, Set(20, "9-Email's rules", 1, null, CodeRule(200, 1, "false", names))) };
            RuleParser.BuildStatus status;
            var assembly = Build(groups, out status);
            Assert.True(status.Success, string.Join("\n", status.Messages));
            var guest = Guest("Ann");
            guest.Nickname = "Annie";
            guest.Suffix = "Jr.";
            // Only group 1 is evaluated, and its condition is true, so exactly one prompt comes
            // back; Guest is the last name set by the helper.
            Assert.Equal("Hi Annie Guest Jr.", new RuleEvaluator(groups, assembly).Evaluate(1, guest, 5).Single().Text);
        }

        [Fact]
        public void RuleThatDoesNotCompileFailsTheBuild()
        {
            // The condition names an undeclared variable, so compilation fails.
            var groups = new List<Group> { MakeGroup(1, null, Set(10, "Broken", 1, null, CodeRule(100, 1, "noSuchVariable > 1", welcome))) };
            RuleParser.BuildStatus status;
            var assembly = Build(groups, out status);
            // A failed build reports Success false with compiler messages and returns no assembly.
            Assert.False(status.Success);
            Assert.Null(assembly);
            Assert.NotEmpty(status.Messages);
        }
    }
}
