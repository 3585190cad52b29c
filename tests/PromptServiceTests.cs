/*
 * Integration tests that run the prompt service in separate application domains, call its
 * operations with JSON-serialized requests and real bearer tokens, and check the results in SQL
 * Server databases and a MongoDB collection. PromptSite seeds two guests, starts an admin service
 * and offers helpers that create groups, rule sets and rules through the service itself.
 * PromptFixture builds one shared tree per test class and starts a second service lazily, so that
 * its first rule build sees the tree. Classes whose rules would break or reorder every build get
 * their own PromptSite and delete their rule set in finally. Dispose stops builder threads before
 * it unloads domains.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using MongoDB.Bson;
using MongoDB.Driver;
using Newtonsoft.Json;
using PromptService.ServiceModel;
using Wellato.ProfileLib;
using Wellato.PromptLib;
using Xunit;
using Group = Wellato.PromptLib.Group;
using Status = PromptService.ServiceModel.Status;
using OperationStatus = PromptService.ServiceModel.OperationStatus;

namespace Tests
{
    /// <summary>
    /// PromptService's operations called in its site's domain (PromptServiceDriver) with the Okta replacement's
    /// tokens, on a group tree, rule sets and rules made through the service and guests put into norreRio
    /// (CustomerIDs 3901, 3902); GetPrompts reaches GuestProfileService through GuestProfileHost on the
    /// service's GuestEndpoint.
    /// </summary>
    public class PromptSite : IDisposable
    {
        /// <summary>
        /// Guest and Property share 3901, so the seeded guest's stay lands at the property the
        /// Hotel group is bound to; the values are also the CustomerIDs SeedGuest writes.
        /// </summary>
        public const string Guest = "3901", ContactGuest = "3902", Property = "3901";
        // Names carry the run, so that each run finds its own groups and rule sets.
        public readonly string Run = Guid.NewGuid().ToString("N").Substring(0, 8);
        /// <summary>
        /// Fetched once at construction for the default Agent and reused by every
        /// Call&lt;T&gt;(request).
        /// </summary>
        public readonly string Bearer = OktaToken.Bearer();
        /// <summary>
        /// The service started in the constructor; the data helpers go through it.
        /// </summary>
        public readonly PromptServiceDriver Admin;
        /// <summary>
        /// Dispose uses these lists to stop every builder and unload every domain, including
        /// services and hosts that tests start.
        /// </summary>
        readonly List<AppDomain> domains = new List<AppDomain>();
        readonly List<PromptServiceDriver> services = new List<PromptServiceDriver>();
        /// <summary>
        /// Once guestsError is set, StartGuests never retries, so every later test on the same site
        /// fails the same assertion at once.
        /// </summary>
        GuestProfileHost guests;
        string guestsError;
        /// <summary>How the last started service's first build ended (PromptServiceDriver.WaitForBuild).</summary>
        public string LastBuild;

        public PromptSite()
        {
            // With daysAgo -40, Guest's stay runs from 40 days ago to 38 days ago; ContactGuest's
            // stay ends 8 days ago, and only Guest is GOLD.
            SeedGuest(Guest, "Ann", "Ninetest", "GOLD", -40);
            SeedGuest(ContactGuest, "Bo", "Ninetest", null, -10);
            // Seeding runs first, and because the rows are deleted and rewritten, each run starts
            // from the same guest state.
            Admin = StartService();
        }

        /// <summary>
        /// Every database lives on one server with one login; only the initial catalog changes.
        /// </summary>
        static string Connection(string database) =>
            "Data Source=127.0.0.1,1433;User ID=sa;Password=stand-in;Encrypt=False;Initial Catalog=" + database;

        /// <summary>Runs one statement (parameters as name, value pairs) and returns the first column of its first row.</summary>
        public static object Sql(string database, string sql, params object[] parameters)
        {
            using (var connection = new SqlConnection(Connection(database)))
            using (var command = new SqlCommand(sql, connection))
            {
                // Parameters arrive flat as name, value pairs, hence the step of two: ("@id",
                // 3901) adds @id = 3901. A null value is bound as DBNull, so SQL sees NULL.
                for (int i = 0; i < parameters.Length; i += 2)
                    command.Parameters.AddWithValue((string)parameters[i], parameters[i + 1] ?? DBNull.Value);
                connection.Open();
                var value = command.ExecuteScalar();
                // When there is no row, ExecuteScalar gives null, and a NULL column comes back as
                // null here too, so callers' Assert.Null covers both cases.
                return value is DBNull ? null : value;
            }
        }

        /// <summary>A guest without e-mail and one checked-out stay ending `daysAgo` + 2 days from now, at Property.</summary>
        static void SeedGuest(string id, string first, string last, string vip, int daysAgo)
        {
            // Both tables are cleared for this CustomerID before inserting, so a rerun does not
            // meet the previous run's rows.
            Sql("norreRio", "DELETE FROM d_customer_stay WHERE CustomerID = @id", "@id", int.Parse(id));
            Sql("norreRio", "DELETE FROM D_CUSTOMER WHERE CustomerID = @id", "@id", int.Parse(id));
            Sql("norreRio", "INSERT INTO D_CUSTOMER (CustomerID, SourceGuestID, FirstName, LastName, VIPCode, PhoneNumber, City, CountryCode) " +
                "VALUES (@id, @pms, @first, @last, @vip, '555 0100', 'Chicago', 'US')",
                "@id", int.Parse(id), "@pms", "PMS" + id, "@first", first, "@last", last, "@vip", vip);
            // The stay reuses the guest id as its key and source stay id and uses "R" + id as its
            // reservation number, which is what the reservation search in GetPrompts looks for.
            Sql("norreRio", "INSERT INTO d_customer_stay (PK_Reservations, CustomerID, SourceStayId, SourceGuestID, WellatoPropertyID, PropertyCode, " +
                "ReservationNumber, StayStatus, ArrivalDate, DepartureDate, RoomTypeCode, CurrencyCode) " +
                "VALUES (@id, @id, @id, @pms, @property, 'NINE', @res, 'O', @arrive, @depart, 'KING', 'USD')",
                "@id", int.Parse(id), "@pms", "PMS" + id, "@property", Property, "@res", "R" + id,
                "@arrive", DateTime.Today.AddDays(daysAgo), "@depart", DateTime.Today.AddDays(daysAgo + 2));
        }

        /// <summary>A new domain for PromptService with Application_Start's statics set, after the builder's first build unless told not to wait.</summary>
        public PromptServiceDriver StartService(bool waitForBuild = true)
        {
            // The domain is recorded before Start, so Dispose unloads it even if Start throws.
            var driver = SiteDomain.Create<PromptServiceDriver>("PromptService");
            domains.Add(driver.Domain);
            services.Add(driver);
            driver.Start();
            if (waitForBuild)
                LastBuild = driver.WaitForBuild(120);
            return driver;
        }

        /// <summary>GuestProfileService's host part on the service's GuestEndpoint (started once).</summary>
        public void StartGuests()
        {
            // A host that started is reused, and a failure is remembered rather than retried,
            // because the endpoint would still be unavailable.
            if (guests == null && guestsError == null)
            {
                guests = SiteDomain.Create<GuestProfileHost>("GuestProfileService");
                domains.Add(guests.Domain);
                try { guests.Start(Admin.GuestEndpoint); }
                catch (Exception e) { guestsError = "GuestEndpoint " + Admin.GuestEndpoint + " cannot be listened on (scripts/web.sh's nginx serves it?): " + e.Message; }
            }
            // Fails the calling test with the stored message whenever the host could not start.
            Assert.True(guestsError == null, guestsError);
        }

        public T Call<T>(PromptServiceDriver driver, object request, string authorization, string clientIp = null)
        {
            // The request's full type name tells the driver which operation to run. Request and
            // reply cross the domain boundary as JSON text, so T must be a type the reply
            // deserializes into.
            return JsonConvert.DeserializeObject<T>(driver.Call(request.GetType().FullName, JsonConvert.SerializeObject(request), authorization, clientIp));
        }

        /// <summary>
        /// Shortcut that sends the request to the admin service with the site's own token.
        /// </summary>
        public T Call<T>(object request) => Call<T>(Admin, request, Bearer);

        /// <summary>
        /// The condition is wrapped in CDATA inside a code-type parse tree, so quotes and operators
        /// such as == and ! stay unescaped. The prompt is a plain message that expects no response.
        /// </summary>
        public static Rule CodeRule(int ruleSetId, string name, string condition, string text) => new Rule
        {
            RuleSetId = ruleSetId, Name = name, Active = true,
            ParseTree = "<rule type=\"code\"><![CDATA[" + condition + "]]></rule>",
            Prompt = new Prompt { Text = text, Display = DisplayType.Message, ResponseType = ResponseType.None }
        };

        /// <summary>A group made with AddGroup under parentId (0: top level), found by its name.</summary>
        public Group AddGroup(string name, int parentId, string category = "Property", string hotel = "", string property = null)
        {
            // AddGroup's reply is ignored because at the top level it is null; the new group is
            // read back from its parent instead.
            Call<Group>(new AddGroup { Name = name, ParentId = parentId, Category = category, HotelName = hotel, WellatoPropertyId = property,
                CustomerName = "Wellato", Location = "L" + Run, Description = name, Brand = "Ninebrand" });
            // GetGroup takes "-1" for the top level, so parentId 0 maps to it. Single throws if
            // two groups under the parent share the name, which the run in callers' names
            // prevents.
            var parent = Call<Group>(new GetGroup { WellatoProfileId = parentId == 0 ? "-1" : parentId.ToString() });
            return parent.SubGroups.Select(v => v.Group).Single(g => g.Name == name);
        }

        /// <summary>A rule set made with AddRuleset, found by its name in the group AddRuleset returns.</summary>
        public RuleSet AddRuleSet(int groupId, string name, string category, int priority)
        {
            // The run is appended here, so callers pass bare names, and the lookup below adds the
            // suffix again.
            var group = Call<Group>(new AddRuleset { RuleSet = new RuleSet { GroupId = groupId, Name = name + " " + Run, Category = category, Priority = priority, Active = true } });
            // The lookup goes through the returned group's evaluated rule sets, so a set hidden by
            // a higher-level set of the same category would not be found. That is why
            // PromptFixture adds the hotel's sets first.
            return group.RuleSets.Single(s => s.Name == name + " " + Run);
        }

        public Rule AddRule(int groupId, RuleSet set, string name, string condition, string text)
        {
            var group = Call<Group>(new AddRule { GroupId = groupId, Rule = CodeRule(set.Id, name, condition, text) });
            // Found by rule set id and then by name, so two rules with the same name in one set
            // would make Single throw.
            return group.RuleSets.Single(s => s.Id == set.Id).Rules.Single(r => r.Name == name);
        }

        public void Dispose()
        {
            // The builder threads wait up to a minute between passes unless stopped, and an unload waits for them.
            foreach (var service in services) service.Stop();
            // The guest host stops after the services, and unloading comes last, so no domain is
            // unloaded while its threads still run.
            guests?.Stop();
            foreach (var domain in domains)
            {
                // A failed unload is swallowed so the remaining domains are still unloaded.
                try { AppDomain.Unload(domain); }
                catch (Exception) { }
            }
        }
    }

    /// <summary>
    /// The data the prompt tests share: Chain (top level) with rule sets Email (priority 1) and Vip (3), its
    /// child Hotel (Property category, property 3901) with Welcome (2), Email (4) and Last (5).
    /// </summary>
    public class PromptFixture : PromptSite
    {
        /// <summary>
        /// Built once per test class through IClassFixture, so every test shares these groups and
        /// rules.
        /// </summary>
        public readonly Group Chain, Hotel;
        public readonly Rule ChainEmail, HotelEmail, Last;
        /// <summary>
        /// Created on the first read of Prompts rather than in the constructor, so tests that never
        /// call GetPrompts start no second service.
        /// </summary>
        PromptServiceDriver prompts;
        public string PromptsBuild;

        public PromptFixture()
        {
            // Chain gets category Brand, so GetActiveGroups, which lists Property groups only,
            // leaves it out. Hotel keeps the default Property category and is bound to Property.
            Chain = AddGroup("PS9 Chain " + Run, 0, category: "Brand");
            Hotel = AddGroup("PS9 Hotel " + Run, Chain.Id, hotel: "Hotel Nine", property: Property);
            // The hotel's first: once the chain has an Email rule set, the hotel's is no longer among the hotel's
            // evaluated rule sets that AddRuleset and AddRule return.
            var welcome = AddRuleSet(Hotel.Id, "PS9 HWelcome", "", 2);
            var hotelEmail = AddRuleSet(Hotel.Id, "PS9 HEmail", "Email", 4);
            var last = AddRuleSet(Hotel.Id, "PS9 HLast", "", 5);
            // The %...% placeholders are filled at GetPrompts time; for guest 3901 this reads
            // "Welcome back Ann Ninetest to Hotel Nine".
            AddRule(Hotel.Id, welcome, "back", "pastStays.Any()", "Welcome back %FirstName% %LastName% to %HotelName%");
            // Both welcome rules match the seeded guest, but the expected prompts hold only the
            // first, so one prompt per rule set is shown.
            AddRule(Hotel.Id, welcome, "new", "true", "Welcome %FirstName%");
            HotelEmail = AddRule(Hotel.Id, hotelEmail, "ask", "!hasEmail", "Hotel: ask for an e-mail");
            Last = AddRule(Hotel.Id, last, "last", "true", "Last stay: %LastArrival%");
            var chainEmail = AddRuleSet(Chain.Id, "PS9 CEmail", "Email", 1);
            var vip = AddRuleSet(Chain.Id, "PS9 CVip", "VIP", 3);
            // Kept so that the response tests and GetPrompts can refer to the prompt that comes
            // first for Guest.
            ChainEmail = AddRule(Chain.Id, chainEmail, "ask", "!hasEmail", "Chain: ask %FirstName% for an e-mail");
            // Only Guest carries GOLD, so this fires for 3901 and not for 3902.
            AddRule(Chain.Id, vip, "gold", "profile.VIPCode == \"GOLD\"", "%VIPCode% guest at %HotelName%: tell the manager");
        }

        /// <summary>A service started after the data above, so that its builder's first build has it.</summary>
        public PromptServiceDriver Prompts
        {
            get
            {
                // Runs on every read, so a failed guest host fails each test that needs Prompts,
                // while the service itself starts only once.
                StartGuests();
                if (prompts == null)
                {
                    prompts = StartService();
                    // Copied at once because any later StartService on the same site overwrites
                    // LastBuild.
                    PromptsBuild = LastBuild;
                }
                return prompts;
            }
        }
    }

    /// <summary>
    /// The class fixture is shared by all these tests, so tests that add groups use fresh names
    /// carrying site.Run.
    /// </summary>
    public class PromptServiceTests : IClassFixture<PromptFixture>
    {
        readonly PromptFixture site;
        /// <summary>
        /// xUnit passes in the shared PromptFixture.
        /// </summary>
        public PromptServiceTests(PromptFixture site) { this.site = site; }

        /// <summary>
        /// Compares prompts by text alone, which is the form most assertions below use.
        /// </summary>
        internal static string[] Texts(IEnumerable<Prompt> prompts) => prompts.Select(p => p.Text).ToArray();

        [Fact]
        public void StatusReportsTheDatabase()
        {
            // Status needs no token (see the token test); here it shows that the service reached
            // its database.
            Assert.Equal("Ready", site.Call<string>(new Status()));
        }

        [Fact]
        public void GetActiveGroupsListsThePropertyGroups()
        {
            // Only Property-category groups come back: Hotel is listed with its hotel name and the
            // Brand-category Chain is absent.
            var groups = site.Call<List<Group>>(new GetActiveGroups());
            Assert.Contains(groups, g => g.Id == site.Hotel.Id && g.HotelName == "Hotel Nine");
            Assert.DoesNotContain(groups, g => g.Id == site.Chain.Id);
            Assert.All(groups, g => Assert.Equal("Property", g.Category));
        }

        [Fact]
        public void GetGroupGivesTheGroupWithItsEvaluatedRuleSetsOrTheTopLevel()
        {
            var hotel = site.Call<Group>(new GetGroup { WellatoProfileId = site.Hotel.Id.ToString() });
            Assert.Equal(site.Chain.Id, hotel.ParentId);
            // The chain's Email (priority 1) keeps the hotel's Email (4) out; the chain's Vip fills its category.
            Assert.Equal(new[] { "PS9 CEmail", "PS9 HWelcome", "PS9 CVip", "PS9 HLast" }.Select(n => n + " " + site.Run),
                hotel.RuleSets.Select(s => s.Name));
            // Index 1 is the hotel's welcome set, whose rules keep the order they were added in:
            // back, then new.
            Assert.Equal(new[] { "back", "new" }, hotel.RuleSets[1].Rules.Select(r => r.Name));

            // "-1" asks for the top level, which comes back as a pseudo-group with Id -1 whose
            // SubGroups carry counts.
            var top = site.Call<Group>(new GetGroup { WellatoProfileId = "-1" });
            Assert.Equal(-1, top.Id);
            var chain = top.SubGroups.Single(v => v.Group.Id == site.Chain.Id);
            // Only the chain's own two sets are counted. SubGroupCount is checked as at least one
            // because other tests add their own children under Chain.
            Assert.Equal(2, chain.RuleSetCount);
            Assert.True(chain.SubGroupCount >= 1);
        }

        [Fact]
        public void AddGroupReturnsTheParentWithTheNewGroup()
        {
            // A fresh parent holds nothing but the new group, so Single below holds.
            var parent = site.AddGroup("PS9 AddParent " + site.Run, site.Chain.Id);
            var returned = site.Call<Group>(new AddGroup { Name = "PS9 Added " + site.Run, ParentId = parent.Id, Category = "Property",
                HotelName = "Added", CustomerName = "Wellato", Location = "A1", WellatoPropertyId = "3909", DateFormat = "dd/MM/yyyy" });
            Assert.Equal(parent.Id, returned.Id);
            var added = returned.SubGroups.Single().Group;
            // The new group comes back active, with the hotel name, property and date format that
            // were passed in.
            Assert.Equal(("PS9 Added " + site.Run, "Added", "3909", "dd/MM/yyyy", true), (added.Name, added.HotelName, added.WellatoPropertyId, added.DateFormat, added.Active));
            // At the top level there is no parent group to return.
            Assert.Null(site.Call<Group>(new AddGroup { Name = "PS9 Top " + site.Run, ParentId = 0, Category = "Brand", CustomerName = "Wellato" }));
            // The top-level group is looked for through GetGroup because AddGroup returned
            // nothing.
            Assert.Contains(site.Call<Group>(new GetGroup { WellatoProfileId = "-1" }).SubGroups, v => v.Group.Name == "PS9 Top " + site.Run);
        }

        [Fact]
        public void UpdateGroupReturnsTheParentForAChildAndTheGroupItselfAtTheTop()
        {
            var top = site.AddGroup("PS9 UpdTop " + site.Run, 0, category: "Brand");
            var child = site.AddGroup("PS9 UpdChild " + site.Run, top.Id);

            child.HotelName = "Renamed Hotel";
            child.Category = "Brand";
            // With IsChild true, the reply is the parent, top, holding the changed child; the
            // change of Category to Brand is kept even though the group was made as Property.
            var parent = site.Call<Group>(new UpdateGroup { Group = child, IsChild = true });
            Assert.Equal(top.Id, parent.Id);
            var updated = parent.SubGroups.Single().Group;
            Assert.Equal(("Renamed Hotel", "Brand"), (updated.HotelName, updated.Category));

            top.Description = "Updated top";
            // With IsChild false, the group itself comes back, and as a top-level group it has no
            // ParentId.
            var self = site.Call<Group>(new UpdateGroup { Group = top, IsChild = false });
            Assert.Equal((top.Id, "Updated top", (int?)null), (self.Id, self.Description, self.ParentId));
        }

        [Fact]
        public void RuleSetsAreAddedMovedAndDeleted()
        {
            var group = site.AddGroup("PS9 Sets " + site.Run, site.Chain.Id);
            var a = site.AddRuleSet(group.Id, "PS9 SetA", "A", 1);
            site.AddRuleSet(group.Id, "PS9 SetB", "B", 2);
            var c = site.AddRuleSet(group.Id, "PS9 SetC", "C", 3);
            // Only this group's sets are listed, since the evaluated rule sets can include the
            // chain's. Each shows the second word of its name and its priority, e.g. "SetA:1" from
            // "PS9 SetA <run>".
            Func<Group, string> order = g => string.Join(" ", g.RuleSets.Where(s => s.GroupId == group.Id).Select(s => s.Name.Split(' ')[1] + ":" + s.Priority));
            Assert.Equal("SetA:1 SetB:2 SetC:3", order(site.Call<Group>(new GetGroup { WellatoProfileId = group.Id.ToString() })));

            // c moves to the front; the ones it passes move back by one.
            Assert.Equal("SetC:1 SetA:2 SetB:3", order(site.Call<Group>(new UpdateRuleset { RuleSet = c, NewPriority = 1 })));

            // Deleting a (now 2) moves the later ones up.
            a.Priority = 2;
            // a's local copy still held priority 1 from creation, so it is set to its moved
            // position before the whole rule set is sent to DeleteRuleset.
            Assert.Equal("SetC:1 SetB:2", order(site.Call<Group>(new DeleteRuleset { RuleSet = a })));
        }

        [Fact]
        public void RulesAreAddedMovedAndDeleted()
        {
            var group = site.AddGroup("PS9 Rules " + site.Run, site.Chain.Id);
            var set = site.AddRuleSet(group.Id, "PS9 RuleSet", "R", 1);
            site.AddRule(group.Id, set, "one", "hasEmail", "One");
            var two = site.AddRule(group.Id, set, "two", "!hasEmail", "Two");
            site.AddRule(group.Id, set, "three", "true", "Three");
            // Each rule shows as name:priority:text from the set with this id, e.g. "one:1:One".
            Func<Group, string> rules = g => string.Join(" ", g.RuleSets.Single(s => s.Id == set.Id).Rules.Select(r => r.Name + ":" + r.Priority + ":" + r.Prompt.Text));
            Assert.Equal("one:1:One two:2:Two three:3:Three", rules(site.Call<Group>(new GetGroup { WellatoProfileId = group.Id.ToString() })));

            // UpdateRule moves the rule; the ones it passes move up by one. DeleteRule leaves the others' priorities.
            two.Prompt.Text = "Two moved";
            // Moving two from 2 to 4 shifts three from 3 to 2, so priority 3 is left empty; the
            // new text is saved in the same call.
            Assert.Equal("one:1:One three:2:Three two:4:Two moved", rules(site.Call<Group>(new UpdateRule { Rule = two, NewPriority = 4, GroupId = group.Id })));

            Assert.Equal("one:1:One three:2:Three", rules(site.Call<Group>(new DeleteRule { Rule = two, GroupId = group.Id })));
        }

        [Fact]
        public void GetTemplatesReadsTheTemplateDatabase()
        {
            var templates = site.Call<List<RuleTemplate>>(new GetTemplates());
            // Single fails the test if the template database lacks this template or holds it
            // twice.
            var email = templates.Single(t => t.Name == "No e-mail on file");
            Assert.Equal("<rule type=\"code\"><![CDATA[!hasEmail]]></rule>", email.RuleText);
            Assert.Equal(("Ask for e-mail", "We have no e-mail address for this guest. Please ask for one."), (email.PromptTemplate.Name, email.PromptTemplate.PromptText));
        }

        [Fact]
        public void GuestResponseRecordsTheAnswerAndSyncsTheCollectedContact()
        {
            // The hotel's e-mail prompt collects an e-mail address.
            PromptSite.Sql("engage", "UPDATE Prompts SET Collects = @collects WHERE PK_Prompt = @id", "@collects", "Email", "@id", site.HotelEmail.Prompt.Id);
            // The run in the address makes it differ from earlier runs', so the checks below
            // cannot pass on stale data.
            var email = "bo." + site.Run + "@example.com";
            // PMSProfileId is the source guest id SeedGuest wrote, and the answer is given at the
            // hotel group.
            var status = site.Call<OperationStatus>(new GuestResponse { ResponseProperties = new Response {
                PromptId = site.HotelEmail.Prompt.Id, PromptText = "Hotel: ask for an e-mail", WellatoProfileId = PromptSite.ContactGuest,
                PMSProfileId = "PMS" + PromptSite.ContactGuest, UserReaction = Reaction.Favorable, Value = email, GroupId = site.Hotel.Id } });
            Assert.Equal(OperationStatus.OK, status);

            // The cast to int fails the test when no row matches. The response must be stored with
            // a sync date and with the default token's agent as SSO user.
            var response = (int)PromptSite.Sql("engage", "SELECT PK_Response FROM Responses WHERE FK_Prompt = @p AND WellatoProfileId = @g AND SyncDate IS NOT NULL AND SSOUserId = @u",
                "@p", site.HotelEmail.Prompt.Id, "@g", PromptSite.ContactGuest, "@u", OktaToken.Agent);
            // The collected address lands on the customer row, which SeedGuest left without an
            // e-mail.
            Assert.Equal(email, PromptSite.Sql("norreRio", "SELECT Email FROM D_CUSTOMER WHERE CustomerID = @id", "@id", int.Parse(PromptSite.ContactGuest)));
            // A Prompt_Contact_Updates row ties the response to the guest and to the hotel's
            // property 3901.
            Assert.Equal(email, PromptSite.Sql("norreRio", "SELECT ResponseValue FROM Prompt_Contact_Updates WHERE PK_Response = @r AND CustomerID = @id AND WellatoPropertyID = 3901",
                "@r", response, "@id", int.Parse(PromptSite.ContactGuest)));
            // The DalveFen database gets the contact keyed by the PMS id, with the property and
            // the Collects value set above.
            Assert.Equal(PromptSite.Property, PromptSite.Sql("DalveFen", "SELECT WellatoPropertyID FROM PromptContactInfo WHERE PK_Response = @r AND ExternalProfileID = @pms AND ResponseValue = @v AND PromptCollects = 'Email'",
                "@r", response, "@pms", "PMS" + PromptSite.ContactGuest, "@v", email));
        }

        [Fact]
        public void GetResponseGivesTheGuestsLatestReaction()
        {
            // No prompt text and no value: only the reaction is recorded.
            site.Call<OperationStatus>(new GuestResponse { ResponseProperties = new Response { PromptId = site.ChainEmail.Prompt.Id,
                WellatoProfileId = PromptSite.Guest, UserReaction = Reaction.Dissatisfied, GroupId = site.Hotel.Id } });
            Assert.Equal(Reaction.Dissatisfied, site.Call<Reaction>(new GetResponse { WellatoProfileId = PromptSite.Guest, PromptId = site.ChainEmail.Prompt.Id }));
            // A profile with no responses, 3998 here, which is never seeded, gives Skipped.
            Assert.Equal(Reaction.Skipped, site.Call<Reaction>(new GetResponse { WellatoProfileId = "3998", PromptId = site.ChainEmail.Prompt.Id }));
        }

        [Fact]
        public void GetReactionResultsCountsByGroupAndByPrompt()
        {
            // 3903 is not seeded, so responses are stored for any profile id. All three answer
            // Last at the Chain group, and the expected counts assume no other test records a
            // response to Last.
            foreach (var (guest, reaction) in new[] { (PromptSite.Guest, Reaction.Favorable), (PromptSite.ContactGuest, Reaction.Angry), ("3903", Reaction.Angry) })
                Assert.Equal(OperationStatus.OK, site.Call<OperationStatus>(new GuestResponse { ResponseProperties = new Response {
                    PromptId = site.Last.Prompt.Id, WellatoProfileId = guest, UserReaction = reaction, GroupId = site.Chain.Id } }));
            // (Favorable and PositiveReaction are one value.)
            Func<ReactionResults, string> counts = r => string.Join(" ", r.Results.OrderBy(p => p.Key).Select(p => (int)p.Key + ":" + p.Value));
            var expected = (int)Reaction.Favorable + ":1 " + (int)Reaction.Angry + ":2";
            Assert.Equal(expected, counts(site.Call<ReactionResults>(new GetReactionResults { GroupId = site.Chain.Id })));
            Assert.Equal(expected, counts(site.Call<ReactionResults>(new GetReactionResults { PromptId = site.Last.Prompt.Id })));
        }

        [Fact]
        public void RegisterFormKeyStoresANewKeyAndRemovesExpiredOnes()
        {
            // Keys are kept as standard UUIDs (the service sets BsonDefaults.GuidRepresentation).
            var keys = new MongoClient("mongodb://127.0.0.1:27017").GetDatabase("GuestProfile", new MongoDatabaseSettings { GuidRepresentation = GuidRepresentation.Standard })
                .GetCollection<BsonDocument>("FormKeys");
            var expired = Guid.NewGuid();
            // An already-expired key written straight into the collection, so that the last
            // assertion can show that RegisterFormKey removes it.
            keys.InsertOne(new BsonDocument { { "Key", new BsonBinaryData(expired, GuidRepresentation.Standard) }, { "Expiration", DateTime.UtcNow.AddMinutes(-1) }, { "SourceIP", "127.0.0.1" } });

            var key = site.Call<Guid>(new RegisterFormKey { AppName = "Engage" });
            Assert.NotEqual(Guid.Empty, key);
            // The new key is looked up in the same standard binary form the service writes.
            var stored = keys.Find(new BsonDocument("Key", new BsonBinaryData(key, GuidRepresentation.Standard))).Single();
            Assert.Equal("127.0.0.1", stored["SourceIP"].AsString);
            // KeyExpiration is 5 minutes in web.config.
            Assert.InRange(stored["Expiration"].ToUniversalTime(), DateTime.UtcNow.AddMinutes(4), DateTime.UtcNow.AddMinutes(5));
            // The expired key inserted above is gone after the call.
            Assert.Empty(keys.Find(new BsonDocument("Key", new BsonBinaryData(expired, GuidRepresentation.Standard))).ToList());
        }

        [Fact]
        public void UpdateClientTimingsTakesTheIpFromXClientIp()
        {
            // A URL unique to the run lets the SQL below find this test's row alone.
            var url = "/ps9/" + site.Run;
            // The clientIp argument travels as the X-CLIENT-IP header, and the stored IPAddress is
            // taken from it.
            Assert.True(site.Call<bool>(site.Admin, new UpdateClientTimings { ClientTimings = new ClientTimings { Status = "OK", URL = url,
                UserId = OktaToken.Agent, TimeSpent = 1.5, Browser = "Firefox", HistoryId = 7, ScreenWidth = 1280 } }, site.Bearer, "10.9.8.7"));
            Assert.Equal("10.9.8.7", PromptSite.Sql("engage", "SELECT IPAddress FROM ClientTimings WHERE URL = @url", "@url", url));
            // Header holds the request's headers as name=value text.
            var header = (string)PromptSite.Sql("engage", "SELECT Header FROM ClientTimings WHERE URL = @url", "@url", url);
            Assert.Contains("X-CLIENT-IP=10.9.8.7", header);
            // The caller's token is not kept.
            Assert.Contains("Authorization=[redacted]", header);
            // Twenty characters of the token itself, past the scheme, must appear nowhere in the
            // stored headers.
            Assert.DoesNotContain(site.Bearer.Substring("Bearer ".Length, 20), header);
        }

        [Fact]
        public void GetPromptsGivesUpToPromptCountPromptsInPriorityOrder()
        {
            // Goes to the lazily started Prompts service rather than Admin, so the first build
            // includes the fixture's rules; R3901 is the reservation SeedGuest gave Guest.
            var prompts = site.Call<List<Prompt>>(site.Prompts, new GetPrompts { GroupId = site.Hotel.Id, Search = "reservation", SearchId = "R" + PromptSite.Guest }, site.Bearer);
            // When the reply is null, the failure message carries the errors the driver collected.
            Assert.True(prompts != null, site.Prompts.Errors());
            // The builder's first pass found LatestUpdate later than its last build (none) and compiled every group's rules.
            Assert.Equal("Build Succeeded!", site.PromptsBuild);
            // promptCount is 3: the hotel's Last (priority 5) is not reached; the chain's rule sets speak with the hotel's name.
            Assert.Equal(new[] { "Chain: ask Ann for an e-mail", "Welcome back Ann Ninetest to Hotel Nine", "GOLD guest at Hotel Nine: tell the manager" }, Texts(prompts));
            // The first prompt carries the chain e-mail rule's prompt id.
            Assert.Equal(site.ChainEmail.Prompt.Id, prompts[0].Id);

            var unknown = site.Call<List<Prompt>>(site.Prompts, new GetPrompts { GroupId = site.Hotel.Id, Search = "reservation", SearchId = "R3999" }, site.Bearer);
            // An unknown reservation gives a single message prompt instead of an empty list.
            Assert.Equal(new[] { "Reservation ID R3999 not found" }, Texts(unknown));
        }

        [Fact]
        public void GetPrompts2AlsoGivesTheProfileAndTheSearchHistoryId()
        {
            // The search kind is given as "Profile" here and "profile" below, and both are
            // handled.
            var reply = site.Call<PromptResponse>(site.Prompts, new GetPrompts2 { GroupId = site.Hotel.Id, Search = "Profile", SearchId = PromptSite.Guest }, site.Bearer);
            Assert.Equal(PromptResponseStatus.OK, reply.Status);
            // ProfileInternalId is the CustomerID seeded for Guest.
            Assert.Equal(("Ann", 3901), (reply.Profile.FirstName, reply.Profile.ProfileInternalId));
            Assert.True(reply.HistoryId > 0);
            // The same three prompts GetPrompts gives, cut at the same count.
            Assert.Equal(3, reply.Prompts.Count);

            // An unknown profile gives NotFound together with a message prompt naming the id.
            var unknown = site.Call<PromptResponse>(site.Prompts, new GetPrompts2 { GroupId = site.Hotel.Id, Search = "profile", SearchId = "3999" }, site.Bearer);
            Assert.Equal(PromptResponseStatus.NotFound, unknown.Status);
            Assert.Equal(new[] { "Profile ID 3999 not found" }, Texts(unknown.Prompts));
        }

        [Theory]
        [InlineData("none")]
        [InlineData("bad signature")]
        [InlineData("agent without access")]
        public void WithoutAValidTokenEachOperationGivesItsDefault(string kind)
        {
            // A valid token, fetched only so that the bad-signature case can be built from it.
            var token = OktaToken.Bearer();
            // The bad signature replaces the last four characters, using BBBB when the token
            // already ends in AAAA so that the result always differs. The last case is a valid
            // token for an agent without access.
            var authorization = kind == "none" ? null
                : kind == "bad signature" ? token.Substring(0, token.Length - 4) + (token.EndsWith("AAAA") ? "BBBB" : "AAAA")
                : OktaToken.Bearer(OktaToken.AgentWithoutAccess);
            // The local Call hides the site helper, so each request below goes to Admin with this
            // case's authorization.
            T Call<T>(object request) => site.Call<T>(site.Admin, request, authorization);
            // The rule and rule set carry real ids, so any write that got past the token check
            // would change the fixture's Last rule; the final assertion reads that rule back.
            var rule = new Rule { Id = site.Last.Id, RuleSetId = site.Last.RuleSetId, Name = "x", ParseTree = "<rule type=\"code\"><![CDATA[false]]></rule>", Prompt = site.Last.Prompt, Priority = 1 };
            var set = new RuleSet { Id = site.Last.RuleSetId, GroupId = site.Hotel.Id, Name = "x", Priority = 1 };

            // Status answers the same without a valid token.
            Assert.Equal("Ready", Call<string>(new Status()));
            Assert.Empty(Call<List<Group>>(new GetActiveGroups()));
            Assert.Null(Call<Group>(new GetGroup { WellatoProfileId = site.Hotel.Id.ToString() }));
            Assert.Null(Call<Group>(new AddGroup { Name = "PS9 Denied " + site.Run, ParentId = site.Chain.Id }));
            Assert.Null(Call<Group>(new UpdateGroup { Group = new Group { Id = site.Hotel.Id, Name = "x" }, IsChild = false }));
            Assert.Null(Call<Group>(new AddRuleset { RuleSet = set }));
            Assert.Null(Call<Group>(new UpdateRuleset { RuleSet = set, NewPriority = 9 }));
            Assert.Null(Call<Group>(new DeleteRuleset { RuleSet = set }));
            Assert.Null(Call<Group>(new AddRule { Rule = rule, GroupId = site.Hotel.Id }));
            Assert.Null(Call<Group>(new UpdateRule { Rule = rule, NewPriority = 9, GroupId = site.Hotel.Id }));
            Assert.Null(Call<Group>(new DeleteRule { Rule = rule, GroupId = site.Hotel.Id }));
            Assert.Null(Call<List<RuleTemplate>>(new GetTemplates()));
            Assert.Equal(OperationStatus.Failed, Call<OperationStatus>(new GuestResponse { ResponseProperties = new Response { PromptId = site.Last.Prompt.Id, WellatoProfileId = "3904", GroupId = site.Hotel.Id } }));
            // A refused GetResponse gives PositiveReaction rather than Skipped.
            Assert.Equal(Reaction.PositiveReaction, Call<Reaction>(new GetResponse { WellatoProfileId = PromptSite.Guest, PromptId = site.Last.Prompt.Id }));
            Assert.Null(Call<ReactionResults>(new GetReactionResults { GroupId = site.Hotel.Id }));
            Assert.Equal(Guid.Empty, Call<Guid>(new RegisterFormKey { AppName = "Engage" }));
            // UpdateClientTimings asks for no token.
            Assert.True(Call<bool>(new UpdateClientTimings { ClientTimings = new ClientTimings { URL = "/ps9/" + kind + "/" + site.Run } }));
            // Refused, GetPrompts gives an empty list and GetPrompts2 gives NotFound with no
            // prompts, unlike an unknown guest, who gets a message.
            Assert.Empty(Call<List<Prompt>>(new GetPrompts { GroupId = site.Hotel.Id, Search = "profile", SearchId = PromptSite.Guest }));
            var reply = Call<PromptResponse>(new GetPrompts2 { GroupId = site.Hotel.Id, Search = "profile", SearchId = PromptSite.Guest });
            Assert.Equal((PromptResponseStatus.NotFound, (List<Prompt>)null), (reply.Status, reply.Prompts));

            // Nothing was written.
            Assert.Null(PromptSite.Sql("engage", "SELECT PK_Group FROM Groups WHERE Name = @n", "@n", "PS9 Denied " + site.Run));
            // 3904 is never seeded, so any Responses row for it could only come from the refused
            // call above.
            Assert.Null(PromptSite.Sql("engage", "SELECT PK_Response FROM Responses WHERE WellatoProfileId = '3904' AND FK_Prompt = @p", "@p", site.Last.Prompt.Id));
            Assert.Equal("last", PromptSite.Sql("engage", "SELECT Name FROM Rules WHERE PK_Rule = @id", "@id", site.Last.Id));
        }
    }

    /// <summary>
    /// A rule that does not compile, in a class of its own: every build compiles every group's rules, so while
    /// it exists no service started then has rules.
    /// </summary>
    public class PromptServiceRuleBuildTests : IDisposable
    {
        /// <summary>
        /// A site of its own: its constructor seeds the guests again and starts its own admin
        /// service, apart from PromptFixture's.
        /// </summary>
        readonly PromptSite site = new PromptSite();
        public void Dispose() => site.Dispose();

        [Fact]
        public void ARuleThatDoesNotCompileFailsTheBuildAndGetPromptsSaysSo()
        {
            // A top-level group in the default Property category.
            var group = site.AddGroup("PS9 Broken " + site.Run, 0, hotel: "Broken");
            var set = site.AddRuleSet(group.Id, "PS9 Broken", "", 1);
            // The condition names a member the profile lacks, so the rule fails to compile, and
            // that fails the whole build.
            site.AddRule(group.Id, set, "broken", "profile.NoSuchMember", "Never shown");
            try
            {
                // The service starts only after the broken rule exists, so its first build meets
                // it.
                site.StartGuests();
                var service = site.StartService();
                Assert.StartsWith("Build Failed.", site.LastBuild);
                // The build message names the member that failed.
                Assert.Contains("NoSuchMember", site.LastBuild);
                var reply = site.Call<PromptResponse>(service, new GetPrompts2 { GroupId = group.Id, Search = "profile", SearchId = PromptSite.Guest }, site.Bearer);
                Assert.Equal(PromptResponseStatus.NotFound, reply.Status);
                // With no compiled rules, GetPrompts2 reports NotFound with a single notice
                // prompt.
                Assert.Equal("There is a problem with the current ruleset", reply.Prompts.Single().Text);
            }
            finally
            {
                // Deleting the set in finally keeps later builds, in this class and others, from
                // meeting the broken rule.
                site.Call<Group>(new DeleteRuleset { RuleSet = set });
            }
        }
    }

    /// <summary>
    /// Rule changes that once failed every later build, in a class of its own for the same reason: a group whose rule
    /// set holds vip (priority 1, GOLD guests) and all (2) is changed, and a service started then builds and gives the
    /// prompts for the GOLD guest.
    /// </summary>
    public class PromptServiceRuleOrderTests : IDisposable
    {
        readonly PromptSite site = new PromptSite();
        public void Dispose() => site.Dispose();

        /// <summary>
        /// Each call makes a fresh top-level group with one set holding vip and then all, applies
        /// the change, starts a new service and returns the prompt texts GetPrompts2 gives the GOLD
        /// guest 3901.
        /// </summary>
        string[] PromptsAfter(Action<Group, Rule, Rule> change)
        {
            var group = site.AddGroup("PS9 Order " + site.Run, 0, hotel: "Order");
            var set = site.AddRuleSet(group.Id, "PS9 Order", "", 1);
            var vip = site.AddRule(group.Id, set, "vip", "profile.VIPCode == \"GOLD\"", "Vip");
            var all = site.AddRule(group.Id, set, "all", "true", "All");
            try
            {
                // The change is made before the service starts, so the first build already sees
                // it.
                change(group, vip, all);
                site.StartGuests();
                var service = site.StartService();
                Assert.Equal("Build Succeeded!", site.LastBuild);
                // One prompt per set is shown, so whichever matching rule comes first decides the
                // text; with no change, vip would come first for this guest.
                return PromptServiceTests.Texts(site.Call<PromptResponse>(service, new GetPrompts2 { GroupId = group.Id, Search = "profile", SearchId = PromptSite.Guest }, site.Bearer).Prompts);
            }
            finally
            {
                // Removed even when the build or the call fails, so later builds do not compile
                // this set.
                site.Call<Group>(new DeleteRuleset { RuleSet = set });
            }
        }

        [Fact]
        public void AnInactiveFirstRuleLeavesTheNextOneFirst()
        {
            Assert.Equal(new[] { "All" }, PromptsAfter((group, vip, all) =>
            {
                // An inactive vip no longer matches, so the GOLD guest gets All.
                vip.Active = false;
                // Only the Active flag changes.
                site.Call<Group>(new UpdateRule { Rule = vip, GroupId = group.Id });
            }));
        }

        [Fact]
        public void ARuleMovedToTheFrontShiftsTheOthersBack()
        {
            string order = null;
            // Moving all to priority 1 shifts vip from 1 to 2. The returned order is captured for
            // the check below, and the GOLD guest now sees All.
            Assert.Equal(new[] { "All" }, PromptsAfter((group, vip, all) => order = string.Join(" ",
                site.Call<Group>(new UpdateRule { Rule = all, NewPriority = 1, GroupId = group.Id }).RuleSets.Single().Rules.Select(r => r.Name + ":" + r.Priority))));
            Assert.Equal("all:1 vip:2", order);
        }
    }

    /// <summary>
    /// The builder thread's passes, in a class of its own: each test starts a service of its own and wakes or
    /// stops its builder.
    /// </summary>
    public class PromptServiceBuilderTests : IDisposable
    {
        readonly PromptSite site = new PromptSite();
        public void Dispose() => site.Dispose();

        [Fact]
        public void AChangeSavedWhileTheRulesCompileIsBuiltOnTheNextPass()
        {
            var group = site.AddGroup("PS9 During " + site.Run, 0, hotel: "During");
            var set = site.AddRuleSet(group.Id, "PS9 During", "", 1);
            // A single always-true rule whose prompt text is changed while the rules compile.
            var rule = site.AddRule(group.Id, set, "all", "true", "Before");
            try
            {
                site.StartGuests();
                // Not waiting lets the test act between the start of compiling and the end of the
                // build.
                var service = site.StartService(waitForBuild: false);
                // The text changes only once this wait succeeds, so the change lands while the
                // compile runs.
                Assert.True(service.WaitForCompile(120));
                // Written straight to the database without going through the service, so only a
                // later builder pass can pick it up.
                PromptSite.Sql("engage", "UPDATE Prompts SET Text = 'After' WHERE PK_Prompt = @p", "@p", rule.Prompt.Id);
                // The first build still succeeds, made from the data read before the change.
                Assert.Equal("Build Succeeded!", service.WaitForBuild(120));

                // Wake starts the next pass at once instead of after the builder's wait; that pass
                // must find the change and build again.
                service.Wake();
                Assert.Equal("Build Succeeded!", service.WaitForBuild(20));
                // Only After shows, so the second pass rebuilt from the changed text.
                Assert.Equal(new[] { "After" }, PromptServiceTests.Texts(site.Call<PromptResponse>(service,
                    new GetPrompts2 { GroupId = group.Id, Search = "profile", SearchId = PromptSite.Guest }, site.Bearer).Prompts));
            }
            finally
            {
                site.Call<Group>(new DeleteRuleset { RuleSet = set });
            }
        }

        [Fact]
        public void StoppingWhileABuildWaitsForItsLockLetsTheBuildEndFirst()
        {
            // Waiting here means the build forced below is the service's second.
            var service = site.StartService();
            // A GetPrompts in progress holds the lock the next build waits for.
            service.HoldBuildLock(1500);
            // Touches a Groups row without changing any value, so that the woken pass finds an
            // update and starts a build.
            PromptSite.Sql("engage", "UPDATE Groups SET Description = Description WHERE PK_Group = 0");
            service.Wake();
            // Polls at most 100 times, 10 ms apart, about one second, until the build is waiting
            // on the lock.
            for (int i = 0; i < 100 && !service.BuildWaiting; i++)
                System.Threading.Thread.Sleep(10);
            Assert.True(service.BuildWaiting);

            // Stop comes while the build waits for the lock; the build must still finish and
            // report success rather than be cut off.
            service.Stop();
            Assert.Equal("Build Succeeded!", service.WaitForBuild(1));
        }
    }
}
