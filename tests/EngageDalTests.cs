/*
 * Exercises EngageDAL against live engage and template databases, and NorreRioAppDbDAL inside a
 * separate application domain. EngageDalFixture builds uniquely named groups, rule sets and rules
 * through the DAL itself. Each test reads those rows back through other DAL methods, or through
 * raw SQL via PromptSite.Sql. The fixture's Dispose deletes rule sets before their groups, then
 * clears banner rows keyed by Own. AppDbSite reseeds fixed company and user rows in appDb through
 * EngageSite.Sql before its tests, and its AppDbDriver runs in the site domain, so test calls
 * cross the domain boundary by reference.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using EngageCommon;
using Wellato.EngageDAL;
using Wellato.ProfileLib;
using Wellato.PromptLib;
using Xunit;
using Group = Wellato.PromptLib.Group;
using HistoryRecord = GuestProfileService.ServiceModel.HistoryRecord;

namespace Tests
{
    /// <summary>
    /// EngageDAL on the engage and template databases, for what PromptServiceTests and GuestProfileServiceTests
    /// do not reach. Its groups ("DAL9 ... run") are made inactive at once, since the rules assembly compiles every
    /// active group's rules, and are deleted at the end; rows keyed by a group or guest use the ids Own and Guest.
    /// </summary>
    public class EngageDalFixture : IDisposable
    {
        public const string Db = "Data Source=127.0.0.1,1433;User ID=sa;Password=stand-in;Encrypt=False;Initial Catalog=";
        /// <summary>
        /// The first eight hex digits of a new GUID; added to every name so that Single lookups
        /// match only this run's rows, not rows left by earlier or parallel runs.
        /// </summary>
        public readonly string Run = Guid.NewGuid().ToString("N").Substring(0, 8);
        /// <summary>
        /// The second argument is the logger, as
        /// AFailedConnectionIsLoggedWithoutTheConnectionString shows; it is null here, and the
        /// third argument is the template connection.
        /// </summary>
        public readonly EngageDAL Dal = new EngageDAL(Db + "engage", null, Db + "template");
        /// <summary>
        /// Own falls between -(int.MaxValue - 1) and -1000, and Guest between 900000000 and
        /// int.MaxValue - 1; both serve as keys for rows that no created group or guest owns.
        /// </summary>
        public readonly int Own = -new Random().Next(1000, int.MaxValue), Guest = new Random().Next(900000000, int.MaxValue);
        /// <summary>
        /// Every group this fixture created, in creation order, so that Dispose can remove them and
        /// their rule sets.
        /// </summary>
        readonly List<Group> groups = new List<Group>();

        /// <summary>
        /// CreateGroup only returns a bool, so the new group is found again by its full name;
        /// Single fails the test if that name occurs twice.
        /// </summary>
        public Group Group(string name, int parentId = 0)
        {
            name = "DAL9 " + name + " " + Run;
            Assert.True(Dal.CreateGroup(name, parentId, "L9", null, "Wellato", null, "Hotel Nine", "Property", null, null));
            var g = Dal.GetGroups(false, false).Single(x => x.Name == name);
            // Between CreateGroup and this UpdateGroup the group is briefly active; the returned
            // object is the one kept and handed to tests, so callers see Active as false.
            g.Active = false;
            Assert.True(Dal.UpdateGroup(g));
            groups.Add(g);
            return g;
        }

        /// <summary>
        /// Category holds the bare name so that Sets can print it compactly, while Name carries the
        /// prefix and Run; CreateRuleSet is expected to fill in s.Id.
        /// </summary>
        public RuleSet RuleSet(Group g, string name, int priority, bool active = true)
        {
            var s = new RuleSet { GroupId = g.Id, Name = "DAL9 " + name + " " + Run, Category = name, Priority = priority, Active = active };
            Assert.True(Dal.CreateRuleSet(s) && s.Id > 0);
            return s;
        }

        public Rule Rule(RuleSet s, string name)
        {
            // The rule is built with name in two places, and PromptsAndResponses shows that its
            // prompt text then reads back as that same name.
            var r = PromptSite.CodeRule(s.Id, name, "true", name);
            Assert.True(Dal.CreateRule(r) && r.Id > 0);
            return r;
        }

        /// <summary>
        /// Each group's rule sets are deleted before the group itself, and the DAL is disposed last
        /// because every earlier step uses it.
        /// </summary>
        public void Dispose()
        {
            foreach (var g in groups)
            {
                foreach (var s in Dal.GetRuleSetsForGroup(g.Id)) Dal.DeleteRuleSet(s);
                Dal.DeleteGroup(g.Id);
            }
            // Banner rows are inserted by raw SQL rather than through Group, so they are removed
            // here by their Own key.
            PromptSite.Sql("engage", "DELETE FROM BannerConfigs WHERE Fk_group = @g", "@g", Own);
            Dal.Dispose();
        }
    }

    public class EngageDalTests : IClassFixture<EngageDalFixture>
    {
        readonly EngageDalFixture f;
        readonly EngageDAL dal;
        public EngageDalTests(EngageDalFixture f) { this.f = f; dal = f.Dal; }

        /// <summary>
        /// Prints each rule set as Category:Priority, with a trailing dash when inactive, in the
        /// order the DAL returns them; for example "B:1- A:2".
        /// </summary>
        string Sets(int groupId, bool onlyActive = false) =>
            string.Join(" ", dal.GetRuleSetsForGroup(groupId, onlyActive).Select(s => s.Category + ":" + s.Priority + (s.Active ? "" : "-")));

        [Fact]
        public void GetGroupsLeavesOutInactiveGroupsUnlessAskedAndTheirRuleSetsFollowTheSameFlag()
        {
            var top = f.Group("Top");
            var child = f.Group("Child", top.Id);
            var on = f.RuleSet(child, "On", 1);
            var off = f.RuleSet(child, "Off", 2, active: false);
            // With default arguments GetGroups omits the inactive child.
            Assert.DoesNotContain(dal.GetGroups(), g => g.Id == child.Id);
            // Asking for inactive groups also returns the child's inactive rule set, so both come
            // back, in priority order 1 then 2.
            Assert.Equal(new[] { on.Id, off.Id }, dal.GetGroups(true, false).Single(g => g.Id == child.Id).RuleSets.Select(s => s.Id));
            // By id an inactive group is found, with its reaction counts and (without evaluation) its active rule sets.
            var read = dal.GetGroup(child.Id, addRuleSets: true);
            // ParentId is nullable; .Value throws if the parent link was not stored.
            Assert.Equal((false, 0, top.Id), (read.Active, read.ReactionResults.Results.Count, read.ParentId.Value));
            Assert.Equal(new[] { on.Id }, read.RuleSets.Select(s => s.Id));
            // Each rule set comes with its own group's name, also among all rule sets.
            Assert.All(dal.GetRuleSetsForGroup(child.Id), s => Assert.Equal(child.Name, s.GroupName));
            Assert.Equal(child.Name, dal.GetAllRuleSets(false).Single(s => s.Id == off.Id).GroupName);
        }

        [Fact]
        public void RuleSetMovesDeactivationAndDeleteShiftTheOthers()
        {
            var g = f.Group("Sets");
            var a = f.RuleSet(g, "A", 1);
            f.RuleSet(g, "B", 2);
            var c = f.RuleSet(g, "C", 3);
            f.Rule(c, "c1");
            // a moves back from 1 to 3; the ones it passes move forward by one.
            Assert.True(dal.UpdateRuleSet(a, 3));
            // Trace: starting from A:1 B:2 C:3, moving A to 3 shifts B from 2 to 1 and C from 3 to
            // 2.
            Assert.Equal("B:1 C:2 A:3", Sets(g.Id));
            // Without a priority only the fields change; an inactive rule set is left out of the active ones.
            var read = dal.GetRuleSetsForGroup(g.Id);
            // read[0] is B, because reads come back in priority order.
            read[0].Active = false;
            Assert.True(dal.UpdateRuleSet(read[0]));
            // Deactivating B renumbers nothing: C keeps 2 and A keeps 3, and only B drops out of
            // the active read.
            Assert.Equal("C:2 A:3", Sets(g.Id, true));
            // Deleting C (2) takes its rules and moves the later ones up.
            Assert.True(dal.DeleteRuleSet(read[1]));
            Assert.Equal("B:1- A:2", Sets(g.Id));
            // The rule c1 made under C is gone along with its rule set, counted by C's id.
            Assert.Equal(0, Convert.ToInt32(PromptSite.Sql("engage", "SELECT COUNT(*) FROM Rules WHERE FK_RuleSet = @s", "@s", c.Id)));
        }

        [Fact]
        public void RulesComeLastInTheirSetAndAnInactiveRuleIsLeftOutOfActiveReads()
        {
            var g = f.Group("Rules");
            var s = f.RuleSet(g, "R", 1);
            f.Rule(s, "one");
            f.Rule(s, "two");
            var rules = dal.GetRuleByRuleSet(s.Id);
            // The two rules take priorities 1 and 2 in the order they were created.
            Assert.Equal("one:1 two:2", string.Join(" ", rules.Select(r => r.Name + ":" + r.Priority)));
            rules[1].Active = false;
            Assert.True(dal.UpdateRule(rules[1], null));
            // An active-only read filters the rules inside a rule set as well as the rule sets
            // themselves.
            Assert.Equal(new[] { "one" }, dal.GetRuleSetsForGroup(g.Id, true).Single().Rules.Select(r => r.Name));
            // The unfiltered read still carries both rules.
            Assert.Equal(2, dal.GetRuleSetsForGroup(g.Id).Single().Rules.Length);
        }

        [Fact]
        public void PromptsAndResponses()
        {
            var s = f.RuleSet(f.Group("Responses"), "P", 1);
            f.Rule(s, "ask");
            var id = dal.GetRuleByRuleSet(s.Id).Single().Prompt.Id;
            // Raw SQL sets bar-delimited options and a digits-only pattern, so that GetPrompt's
            // parsing of both columns can be checked.
            PromptSite.Sql("engage", "UPDATE Prompts SET BarDelimitedOptions = 'Yes|No', Validator = @v WHERE PK_Prompt = @p", "@v", @"^\d+$", "@p", id);
            var prompt = dal.GetPrompt(id);
            // ResponseTitle and Collects read back as empty strings, not null.
            Assert.Equal(("ask", "", ""), (prompt.Text, prompt.ResponseTitle, prompt.Collects));
            // The stored 'Yes|No' is split on the bar into two options.
            Assert.Equal(new[] { "Yes", "No" }, prompt.Options);
            Assert.True(prompt.Validator.IsMatch("42") && !prompt.Validator.IsMatch("x"));
            // An update gives the prompt's id, also while another thread reads on the shared connection.
            prompt.Text = "ask again";
            // One hundred reads on a second thread run alongside one hundred updates on this one;
            // Join waits for all reads to finish before the final check.
            var reader = new Thread(() => { for (int i = 0; i < 100; i++) dal.GetPrompt(id); });
            reader.Start();
            for (int i = 0; i < 100; i++)
                Assert.Equal(id, dal.UpdatePrompt(prompt));
            reader.Join();
            Assert.Equal("ask again", dal.GetPrompt(id).Text);

            // One row per prompt, guest and group: a second answer updates it. No reaction is stored as Skipped.
            var response = new Response { PromptId = id, WellatoProfileId = "DAL9" + f.Run, GroupId = f.Own, UserReaction = Reaction.Favorable };
            Assert.True(dal.SetResponse(response, "dal9", out var first));
            response.UserReaction = Reaction.Angry;
            Assert.True(dal.SetResponse(response, "dal9", out var second));
            // The same key returned twice means the second answer updated the first row instead of
            // inserting a new one.
            Assert.Equal(first, second);
            Assert.Equal(Reaction.Angry, dal.GetReaction(response.WellatoProfileId, id));
            // Reaction 0 is used as the "no reaction" case.
            response.UserReaction = 0;
            dal.SetResponse(response, "dal9", out second);
            Assert.Equal("Skipped", PromptSite.Sql("engage", "SELECT Reaction FROM Responses WHERE PK_Response = @r", "@r", first));
            // Only the last 90 days count.
            response.UserReaction = Reaction.Neutral;
            dal.SetResponse(response, "dal9", out second);
            // The row was just written as Neutral; back-dating it to 91 days puts it one day
            // outside the window, so GetReaction returns Skipped instead of Neutral.
            PromptSite.Sql("engage", "UPDATE Responses SET LastUpdated = @d WHERE PK_Response = @r", "@d", DateTime.Now.AddDays(-91), "@r", first);
            Assert.Equal(Reaction.Skipped, dal.GetReaction(response.WellatoProfileId, id));
            Assert.True(dal.UpdateResponseSyncDate(first, DateTime.Now));
            // An id of -1 matches no row, so the update reports false.
            Assert.False(dal.UpdateResponseSyncDate(-1, DateTime.Now));
        }

        [Fact]
        public void LatestUpdateMovesOnEachChangeOfRuleDataIncludingDeletes()
        {
            // The 50 ms pauses make each new timestamp strictly later even on a coarse clock;
            // Group performs both a create and an update.
            var before = dal.LatestUpdate;
            Thread.Sleep(50);
            var g = f.Group("Latest");
            var created = dal.LatestUpdate;
            Assert.True(created > before);
            // The builder compares it with its own clock.
            Assert.InRange(created, DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
            Thread.Sleep(50);
            // The group is deleted here directly; the fixture will later try to delete it again
            // from its list.
            Assert.True(dal.DeleteGroup(g.Id));
            Assert.True(dal.LatestUpdate > created);
        }

        [Fact]
        public void SearchHistoryLeavesOutTheExcludedOriginAndKeepsTheProfileOfASingleResult()
        {
            // GetSearchHistory takes the group as a string.
            var group = f.Own.ToString();
            var one = new List<Profile> { new Profile { ProfileInternalId = 3901, FirstName = "Ann", LastName = "Nine" } };
            var two = new List<Profile> { one[0], new Profile { ProfileInternalId = 3902 } };
            // First record: user "dal9", origin Manual, a single profile result.
            Assert.True(dal.SetSearchHistory(new SearchCriteria { Type = GuestSearchType.Name, Identifier2 = "Nine", RequestOrigin = "Manual" },
                one, HistoryRecordType.Search, "dal9", f.Own, out var id) && id > 0);
            // Second record: no user, two results, origin DAL9; id is reused as the out target.
            Assert.True(dal.SetSearchHistory(new SearchCriteria { Type = GuestSearchType.Name, Identifier2 = "Nine", RequestOrigin = "DAL9" },
                two, HistoryRecordType.Search, null, f.Own, out id));
            // Missing fields print as empty text, which leaves runs of spaces in the expected
            // strings.
            Func<List<HistoryRecord>, string> show = l => string.Join("; ", l.Select(h => $"{h.SSOUserId} {h.ResultCount} {h.ProfileId} {h.FirstName} {h.RequestOrigin}"));
            // Newest first: the record with a null user reads back as "engage", and with two
            // results it keeps no profile id or first name, hence "2   DAL9"; the single-result
            // record keeps 3901 and Ann.
            Assert.Equal("engage 2   DAL9; dal9 1 3901 Ann Manual", show(dal.GetSearchHistory(group, null, null, null, null, null, 0, null)));
            // The last argument leaves out records whose origin is DAL9, so only the Manual one
            // remains.
            Assert.Equal("dal9 1 3901 Ann Manual", show(dal.GetSearchHistory(group, null, null, null, null, null, 0, "DAL9")));
            // With type Name, record type Search, a start five minutes back and 1 as the seventh
            // argument, only the DAL9 record is expected.
            Assert.Equal("engage 2   DAL9", show(dal.GetSearchHistory(group, null, "Name", "Search", DateTime.Now.AddMinutes(-5), null, 1, null)));
        }

        [Fact]
        public void SearchSummaryCountsProfileSearchesAndBucketsByHourOrDay()
        {
            // Midnight today; every record's time is an offset in minutes from it.
            var start = DateTime.Today;
            Func<string, string, int, int, HistoryRecord> rec = (user, type, count, minutes) =>
                new HistoryRecord { SSOUserId = user, SearchType = type, ResultCount = count, TimeReceived = start.AddMinutes(minutes) };
            // Trace: minutes 620, 640 and 700 are 10:20, 10:40 and 11:40. Three records are
            // Profile searches, and two of them have results.
            var records = new List<HistoryRecord> { rec("Ann", "Profile", 1, 620), rec("ann", "Profile", 0, 640), rec("Bo", "Profile", 2, 640), rec("Bo", "Email", 0, 700) };
            // 2 of 3 profile searches matched (truncated); a record counts in its nearest hour over a day's 49 hourly slots.
            var hourly = dal.GetSearchSummary(start, start.AddDays(1), records);
            Assert.Equal("66", hourly.PercentMatched);
            Assert.Equal(49, hourly.UsageTimeline.Count);
            // Only non-zero slots are kept, in timeline order.
            Assert.Equal("1 2 1", string.Join(" ", hourly.UsageTimeline.Where(u => u.Amount != "0").Select(u => u.Amount)));
            // "Ann" and "ann" merge into one lower-case agent with 2 uses, and Bo has 2, with the
            // Email search included; sorting keeps the comparison stable.
            Assert.Equal("ann:2 bo:2", string.Join(" ", hourly.AgentUsageTimeline.Select(a => a.UserId + ":" + a.Usage.Sum(u => int.Parse(u.Amount))).OrderBy(a => a)));
            // Past seven days: daily slots; without dates no timelines; no profile searches: 100.
            Assert.Equal(10, dal.GetSearchSummary(start, start.AddDays(8), records).UsageTimeline.Count);
            // Skip(3) leaves only the Email record, so there are no Profile searches to count.
            var undated = dal.GetSearchSummary(null, null, records.Skip(3).ToList());
            Assert.Equal("100", undated.PercentMatched);
            Assert.True(undated.UsageTimeline == null && undated.AgentUsageTimeline == null);
        }

        [Fact]
        public void SpecialRequestSelectionIsTheLatestChoiceForAPreferenceAndPerOptionOtherwise()
        {
            // Narrows one request's options to a single code, so that each update carries exactly
            // one choice per request.
            SpecialRequest Pick(string name, string code)
            {
                var sr = dal.GetSpecialRequests(f.Guest).Single(r => r.Name == name);
                sr.Options = sr.Options.Where(o => o.RequestCode == code).ToArray();
                return sr;
            }
            // Selected codes across all requests, sorted so the comparison does not depend on the
            // DAL's order.
            string Selected() => string.Join(" ", dal.GetSpecialRequests(f.Guest).SelectMany(r => r.Options).Where(o => o.Selected).Select(o => o.RequestCode).OrderBy(c => c));
            // Guest is a fresh random id, so nothing is selected at first.
            Assert.Equal("", Selected());
            Assert.True(dal.UpdateSpecialRequests("dal9", f.Own, "9901", f.Guest.ToString(), new List<SpecialRequest> { Pick("Pillow", "FOAM"), Pick("Amenities", "TOWELS") }));
            Assert.Equal("FOAM TOWELS", Selected());
            // Trace: for Pillow, FEATHER replaces FOAM; for Amenities, CRIB is added beside
            // TOWELS, giving CRIB FEATHER TOWELS.
            Assert.True(dal.UpdateSpecialRequests("dal9", f.Own, "9901", f.Guest.ToString(), new List<SpecialRequest> { Pick("Pillow", "FEATHER"), Pick("Amenities", "CRIB") }));
            Assert.Equal("CRIB FEATHER TOWELS", Selected());
            // A guest id the log cannot hold fails the write, and says so.
            Assert.False(dal.UpdateSpecialRequests("dal9", f.Own, "9901", "PMS" + f.Guest, new List<SpecialRequest> { Pick("Pillow", "FOAM") }));
        }

        [Fact]
        public void CacheComparisonIsInserted()
        {
            var profile = "DAL9" + f.Run;
            Assert.True(dal.InsertCacheComparison(new CacheComparison { Passed = true, ComparisonDate = DateTime.Now, ProfileId = profile,
                CacheData = "{}", GuestRequestData = "{}", CacheDate = DateTime.Now, CacheTime = 3, GuestRequestTime = 40 }));
            Assert.Equal(40, PromptSite.Sql("engage", "SELECT GuestRequestTime FROM CacheComparison WHERE ProfileId = @p AND Passed = 1", "@p", profile));
        }

        [Fact]
        public void AFailedConnectionIsLoggedWithoutTheConnectionString()
        {
            // A repository with a name unique to this run, backed by a MemoryAppender, captures
            // only this test's log events.
            var repository = log4net.LogManager.CreateRepository("dal9-" + f.Run);
            var events = new log4net.Appender.MemoryAppender();
            log4net.Config.BasicConfigurator.Configure(repository, events);
            var logger = log4net.LogManager.GetLogger(repository.Name, "dal9");
            // Port 9 with a two-second timeout makes the connection fail quickly; the password in
            // this string is the text searched for in the logged messages.
            const string closed = "Data Source=127.0.0.1,9;User ID=sa;Password=Dal9-secret;Connect Timeout=2;Encrypt=False;Initial Catalog=";
            try
            {
                // Both a bad engage connection and a bad template connection raise
                // ArgumentException, and each logs one event.
                Assert.Throws<ArgumentException>(() => new EngageDAL(closed + "engage", logger));
                Assert.Throws<ArgumentException>(() => new EngageDAL(EngageDalFixture.Db + "engage", logger, closed + "template"));
            }
            finally
            {
                // The logger is static: the fixture's DAL logs as before.
                new EngageDAL(EngageDalFixture.Db + "engage").Dispose();
            }
            // Exactly one event per failed constructor; the constructor in the finally block logs
            // nothing to this repository.
            Assert.Equal(2, events.GetEvents().Length);
            Assert.All(events.GetEvents(), e => Assert.DoesNotContain("Dal9-secret", e.RenderedMessage));
        }

        [Fact]
        public void BannerHomeAndTempTableConfigurations()
        {
            // Two banner rows are inserted in reverse priority order; the later one has no icon
            // and no temp table.
            foreach (var (label, icon, temp, priority) in new (string, string, string, int)[] { ("DAL9 later", null, null, 2), ("DAL9 first", "fa-star", "GuestStays", 1) })
                PromptSite.Sql("engage", "INSERT INTO BannerConfigs (Fk_group, Label, Icon, Sql, FK_TempTableName, Priority) VALUES (@g, @l, @i, 'select 1', @t, @p)",
                    "@g", f.Own, "@l", label, "@i", icon, "@t", temp, "@p", priority);
            var banners = dal.GetBannerConfigs(f.Own);
            // Returned sorted by Priority; the null icon prints as nothing, which leaves two
            // spaces, and the null temp table prints as "-".
            Assert.Equal("DAL9 first fa-star GuestStays 1|DAL9 later  - 2",
                string.Join("|", banners.Select(b => $"{b.Label} {b.Icon} {b.TempTableName ?? "-"} {b.Priority}")));
            // Html and ToolTip read back as empty strings, not null.
            Assert.Equal(("", ""), (banners[1].Html, banners[1].ToolTip));
            Assert.Contains("#@@tmptable", dal.GetTempTableConfigurations().Single(t => t.TableName == "GuestStays").Query);
            var homes = dal.GetHomeConfigs().ToDictionary(h => h.Name);
            // Depends on seeded home configurations named Arrivals and InHouse.
            Assert.Equal(("", "VIP", "InHouse"), (homes["Arrivals"].ConditionalLabel, homes["InHouse"].ConditionalLabel, homes["InHouse"].StayStatus));
            // Without a template connection there are no rule templates.
            Assert.Empty(new EngageDAL(EngageDalFixture.Db + "engage").GetRuleTemplates());
        }
    }

    /// <summary>NorreRioAppDbDAL inside PromptService's site domain, where ConfigurationManager has "appDb".</summary>
    public class AppDbDriver : MarshalByRefObject
    {
        /// <summary>
        /// Created inside the site domain along with the driver, so the DAL reads that domain's
        /// configuration.
        /// </summary>
        readonly NorreRioAppDbDAL dal = new NorreRioAppDbDAL();
        /// <summary>
        /// Exposed so that AppDbSite can unload the domain this driver lives in.
        /// </summary>
        public AppDomain Domain => AppDomain.CurrentDomain;
        public int UserId(string email) => dal.GetUserIdByEmail(email);
        public bool Access(string email, int companyId) => dal.CheckUserAccessByCompanyId(email, companyId);
        /// <summary>
        /// Formats both result codes as Id:ResultCode, success first.
        /// </summary>
        public string Codes() => string.Join(" ", new[] { dal.GetSuccessResultCode(), dal.GetUserDeactivatedResultCode() }.Select(c => c.Id + ":" + c.ResultCode));

        /// <summary>
        /// A fixed IP address lets the count query pick out these rows; the result code is chosen
        /// by success.
        /// </summary>
        public void Save(string email, int? userId, bool success) => dal.SaveLoginAttempt(new UserLoginAttempt
        {
            Email = email, UserId = userId, AttemptIPAddress = "10.9.9.9", AttemptTimeStamp = DateTime.Now,
            ResultCode = success ? dal.GetSuccessResultCode() : dal.GetUserDeactivatedResultCode()
        });
    }

    /// <summary>
    /// The appDb DAL's site domain, unloaded at the end, and its rows: companies 9900 (no parent) over 9901 and 9902,
    /// 9909 (no parent) over 9903; dal9-on@example.com (active) and dal9-off@example.com (inactive) have eNgage access to 9901.
    /// </summary>
    public class AppDbSite : IDisposable
    {
        /// <summary>
        /// AppDbDriver derives from MarshalByRefObject, so App is a proxy and every call runs in
        /// the site domain.
        /// </summary>
        public readonly AppDbDriver App = SiteDomain.Create<AppDbDriver>("PromptService");

        public AppDbSite()
        {
            // Name/value pair for the one statement that uses @yes.
            var yes = new object[] { "@yes", true };
            // Access rows are deleted before their users, then the companies; parents are inserted
            // in the same statement as their children, so reruns start from the same rows.
            foreach (var sql in new[] {
                "DELETE FROM Users_norreRio_Access_Control WHERE UserID IN (SELECT UserId FROM WellatoAdmin_Users WHERE Email LIKE 'dal9-%')",
                "DELETE FROM WellatoAdmin_Users WHERE Email LIKE 'dal9-%'",
                "DELETE FROM Company WHERE CompanyID BETWEEN 9900 AND 9909",
                "INSERT INTO Company (CompanyID, ParentCompany, CompanyName) VALUES (9900, NULL, 'DAL9'), (9901, 9900, 'DAL9 A'), (9902, 9900, 'DAL9 B'), (9909, NULL, 'DAL9 Other'), (9903, 9909, 'DAL9 C')",
                "INSERT INTO WellatoAdmin_Users (Email, FirstName, LastName, ActiveYN) VALUES ('dal9-on@example.com', 'On', 'Nine', 'Y'), ('dal9-off@example.com', 'Off', 'Nine', 'N')",
                "INSERT INTO Users_norreRio_Access_Control (UserID, Item, CompanyID, AccessYN) SELECT UserId, 'eNgage Access', '9901', @yes FROM WellatoAdmin_Users WHERE Email LIKE 'dal9-%'" })
                EngageSite.Sql(sql, sql.Contains("@yes") ? yes : new object[0]);
        }

        /// <summary>
        /// Unloading the domain also ends the driver and its DAL.
        /// </summary>
        public void Dispose() => AppDomain.Unload(App.Domain);
    }

    public class AppDbDalTests : IClassFixture<AppDbSite>
    {
        readonly AppDbDriver app;
        public AppDbDalTests(AppDbSite site) { app = site.App; }

        [Fact]
        public void UserIdByEmailIgnoresCaseAndIsZeroForAnUnknownAddress()
        {
            // The id read by raw SQL is the value the DAL must return.
            var id = Convert.ToInt32(EngageSite.Sql("SELECT UserId FROM WellatoAdmin_Users WHERE Email = 'dal9-on@example.com'"));
            // A differently cased address finds the same user, and an unknown address gives 0.
            Assert.Equal((id, id, 0), (app.UserId("dal9-on@example.com"), app.UserId("DAL9-On@Example.com"), app.UserId("dal9-nobody@example.com")));
        }

        [Theory]
        [InlineData("dal9-on@example.com", 9901, true)]
        [InlineData("DAL9-ON@example.com", 9902, true)]   // a company with the same parent
        [InlineData("dal9-on@example.com", 9903, false)]  // another parent
        [InlineData("dal9-on@example.com", 9900, false)]  // no parent
        [InlineData("dal9-on@example.com", 9999, false)]  // no such company
        [InlineData("dal9-off@example.com", 9901, false)] // inactive user
        [InlineData("agent2@wellato.example", 2, false)]  // no access row
        public void AccessByCompanyGoesThroughTheParentCompany(string email, int companyId, bool expected)
        {
            // Trace for 9902: the user's access row is for 9901, whose parent 9900 is also 9902's
            // parent, so access is granted.
            Assert.Equal(expected, app.Access(email, companyId));
        }

        [Fact]
        public void ResultCodesAndLoginAttempts()
        {
            Assert.Equal("1:SUCCESS 2:DEACTIVATE", app.Codes());
            // A fresh address makes the count below see only this test's attempts.
            var email = "dal9-" + Guid.NewGuid().ToString("N").Substring(0, 8) + "@example.com";
            app.Save(email, null, false);
            app.Save(email, 77, true);
            // Counts one failed attempt with no user and code 2, plus one successful attempt with
            // user 77 and code 1.
            Assert.Equal(2, Convert.ToInt32(EngageSite.Sql("SELECT COUNT(*) FROM WellatoAdmin_Users_LoginAttempts WHERE Email = @e AND AttemptIPAddress = '10.9.9.9' " +
                "AND ((UserId IS NULL AND ResultCode = 2) OR (UserId = 77 AND ResultCode = 1))", "@e", email)));
        }
    }
}
