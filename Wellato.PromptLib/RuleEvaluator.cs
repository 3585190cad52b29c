/*
 * Picks prompts for a guest profile and fills in their placeholders. The constructor indexes
 * groups and prompts by id and scans a supplied assembly for types whose names start with
 * "RuleSet_", keyed by their static Id property. Evaluate takes a group and its parent chain,
 * orders their rule sets by priority, and calls each matching type's static Evaluate method with
 * the profile and group to get a prompt id. It then clones that prompt and substitutes %Tag%
 * tokens in its text and metadata from the profile and group. The lookups are built once in the
 * constructor and are only read after that.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;

namespace Wellato.PromptLib
{
    public class RuleEvaluator
    {
        private Assembly asm;
        private List<Group> groups;
        /// <summary>
        /// Built from the groups list; Add throws on a duplicate group id, so ids must be unique.
        /// </summary>
        private Dictionary<int, Group> groupLookup;
        /// <summary>
        /// Maps a rule set id to the type whose static Evaluate chooses a prompt id. It stays empty
        /// when no assembly is given, so the list Evaluate then returns nothing and the
        /// single-rule-set Evaluate throws.
        /// </summary>
        private Dictionary<int, Type> rulesetLookup;
        /// <summary>
        /// Holds the first Prompt seen for each id; a later rule pointing to the same id keeps that
        /// first object.
        /// </summary>
        private Dictionary<int, Prompt> promptLookup;
        /// <summary>
        /// May be null, in which case the list Evaluate rethrows rule failures instead of logging
        /// them.
        /// </summary>
        private ILog log;

        #region Regex Stuff
        /// <summary>
        /// Matching ignores case, but the switch in ResolvePrompt compares exactly, so a token such
        /// as %firstname% goes to the default branch.
        /// </summary>
        private static Regex reParam = new Regex(@"%[a-z0-9]+%", RegexOptions.Compiled | RegexOptions.IgnoreCase);
        #endregion

        public RuleEvaluator(List<PromptLib.Group> groups, Assembly asm, ILog log = null)
        {
            this.groups = groups;
            this.asm = asm;
            this.log = log;

            //create group lookup
            groupLookup = new Dictionary<int, Group>();
            promptLookup = new Dictionary<int, Prompt>();
            foreach (Group g in this.groups)
            {
                groupLookup.Add(g.Id, g);

                foreach (RuleSet rs in g.RuleSets)
                {
                    foreach (Rule r in rs.Rules)
                        if (!promptLookup.ContainsKey(r.Prompt.Id))
                            promptLookup.Add(r.Prompt.Id, r.Prompt);
                }
            }

            //load class lookup
            rulesetLookup = new Dictionary<int, Type>();            
            if (asm != null)
            {
                // Each matching type needs a public static int Id property; without one,
                // GetProperty or the cast fails and construction throws. Two types with the same
                // Id also throw.
                foreach (var type in asm.GetTypes())
                    if (type.Name.StartsWith("RuleSet_"))
                        rulesetLookup.Add((int)type.GetProperty("Id").GetValue(null), type);
            }
        }

        /// <summary>
        /// Returns at most promptCount prompts, in the order GetRulesets gives. A rule set that
        /// yields no prompt adds nothing and the loop moves on.
        /// </summary>
        public List<Prompt> Evaluate(int groupId, Wellato.ProfileLib.Profile profile, int promptCount)
        {
            List<Prompt> prompts = new List<Prompt>();
            List<Group> relevantGroups = GetGroups(groupId);
            List<RuleSet> relevantRulesets = GetRulesets(relevantGroups);

            foreach (RuleSet rs in relevantRulesets)
            {
                // Inactive rule sets, and those with no compiled type, are passed over.
                if (rulesetLookup.ContainsKey(rs.Id) && rs.Active)
                {
                    // Always the requested group, even when the rule set came from a parent, so
                    // placeholders resolve against the inquiring group.
                    Group g = relevantGroups.Where(x => x.Id == groupId).FirstOrDefault();
                    Type t = rulesetLookup[rs.Id];
                    int pid = -1;
                    try {
                        // The rule's Evaluate must return an int, and -1 means no prompt.
                        pid = (int)t.GetMethod("Evaluate").Invoke(null, new object[] { profile, g });
                    } catch (Exception ex) {
                        // When logging, the error is recorded and pid stays -1, so this rule set
                        // contributes nothing.
                        if (log != null)
                            log.Error(ex);
                        else
                            throw ex;
                    }

                    // Any other returned id must exist in promptLookup, or the indexer throws
                    // KeyNotFoundException.
                    if (pid != -1)
                    {
                        //move prompt to user space - ResolvePrompt modifies text
                        Prompt p = promptLookup[pid].Clone();
                        p.Text = ResolvePrompt(p.Text, profile, g);

                        // Metadata is resolved only when it has content.
                        if (!string.IsNullOrEmpty(p.Metadata))
                            p.Metadata = ResolvePrompt(p.Metadata, profile, g);

                        prompts.Add(p);
                    }
                }

                // Checked after each rule set, so evaluation stops as soon as enough prompts are
                // collected.
                if (prompts.Count == promptCount)
                    break;
            }

            return prompts;
        }

        /// <summary>
        /// Runs one rule set by id, with no check of Active or priority. A rule failure is
        /// swallowed and gives null. An unknown rulesetId throws ArgumentException. An unknown
        /// groupId passes a null group to the rule.
        /// </summary>
        public Prompt Evaluate(int groupId, int rulesetId, Wellato.ProfileLib.Profile profile)
        {
            Prompt prompt = null;
            List<Group> relevantGroups = GetGroups(groupId);
            if (rulesetLookup.ContainsKey(rulesetId))
            {
                Group g = relevantGroups.Where(x => x.Id == groupId).FirstOrDefault();
                Type t = rulesetLookup[rulesetId];
                int pid = -1;
                try
                {
                    pid = (int)t.GetMethod("Evaluate").Invoke(null, new object[] { profile,g });
                }
                catch (Exception) { }
                
                if (pid != -1)
                {
                    //move prompt to user space - ResolvePrompt modifies text
                    Prompt p = promptLookup[pid].Clone();
                    p.Text = ResolvePrompt(p.Text, profile, g);
                    if (!string.IsNullOrEmpty(p.Metadata))
                        p.Metadata = ResolvePrompt(p.Metadata, profile, g);

                    prompt = p;
                }
            }
            else
                throw new ArgumentException("RuleSet ID not found");

            return prompt;
        }

        /// <summary>
        /// Returns the group followed by its ancestors, nearest first. For example, group 5 with
        /// parent 2, whose ParentId is empty, gives [5, 2]. An unknown id gives an empty list.
        /// Every ParentId must be a known group id, or the lookup throws, and the chain must end at
        /// a group without one.
        /// </summary>
        public List<Group> GetGroups(int groupId)
        {
            List<Group> relevantGroups = new List<Group>();

            if (groupLookup.ContainsKey(groupId))
            {
                Group rootGroup = groupLookup[groupId];
                Group parent = !rootGroup.ParentId.HasValue ? null : groupLookup[rootGroup.ParentId.Value];

                relevantGroups.Add(rootGroup);

                //so we can include priority rules from any parents
                while (parent != null)
                {
                    relevantGroups.Add(parent);
                    parent = !parent.ParentId.HasValue ? null : groupLookup[parent.ParentId.Value];
                }
            }

            return relevantGroups;
        }

        /// <summary>
        /// Collects the distinct priorities and sorts them ascending, so lower numbers come first.
        /// For each priority it visits the groups in the given order, child first. From each group
        /// it takes the first rule set at that priority whose category has not already been chosen.
        /// Empty or null categories never block. Example: child {A p1 cat X, B p2 cat X}, parent {C
        /// p1 cat Y} gives [A, C], because B is blocked by A's category X.
        /// </summary>
        public List<RuleSet> GetRulesets(List<Group> groups)
        {
            List<RuleSet> rulesets = new List<RuleSet>();
            List<int> priorityList = new List<int>();

            foreach (Group group in groups)
            {
                foreach (RuleSet rs in group.RuleSets)
                {
                    if (!priorityList.Contains(rs.Priority))
                        priorityList.Add(rs.Priority);
                }
            }
            priorityList.Sort();
            
            foreach(int p in priorityList)
            {
                foreach (Group group in groups)
                {
                    foreach (RuleSet rs in group.RuleSets)
                    {
                        if (rs.Priority == p && !rulesets.Any(x => !string.IsNullOrEmpty(x.Category) && x.Category == rs.Category))
                        {
                            rulesets.Add(rs);
                            // Stops after one pick per group per priority; a rule set skipped for
                            // its category lets the next one in the same group be tried.
                            break;
                        }
                    }
                }
            }

            return rulesets;
        }

        /// <summary>
        /// Walks the tokens found in the original message. Each Replace changes every occurrence,
        /// so a repeated token is fully handled on its first match. A missing array entry gives
        /// "(NA)", and an unknown token becomes "(TAG, name, NOT DEFINED)".
        /// </summary>
        private string ResolvePrompt(string message, Wellato.ProfileLib.Profile profile, Group inquiringGroup)
        {
            // Keeps stays of type Stay with status code "O", optionally only those at one
            // property, in StayHistory order. The Last and Local cases take the first of these.
            Func<Wellato.ProfileLib.Profile, string, List<Wellato.ProfileLib.StayData>> getValidStays = (Wellato.ProfileLib.Profile pro, string id) =>
            {
                return pro.GuestSummary.StayHistory.ToList().Where(x => x.StayType == Wellato.ProfileLib.TypeOfStay.Stay && x.StatusCode == "O" && (string.IsNullOrEmpty(id) || x.WellatoPropertyId == id)).ToList();
            };

            foreach (Match m in reParam.Matches(message))
            {
                switch (m.Value)
                {
                    case "%FirstName%":
                        message = message.Replace(m.Value, profile.FirstName);
                        break;
                    case "%LastName%":
                        message = message.Replace(m.Value, profile.LastName);
                        break;
                    case "%MiddleName%":
                        message = message.Replace(m.Value, profile.MiddleName);
                        break;
                    case "%VIPCode%":
                        message = message.Replace(m.Value, profile.VIPCode);
                        break;
                    case "%Email%":
                        message = message.Replace(m.Value, profile.EmailAddresses.Length > 0 ? profile.EmailAddresses[0].EmailAddress : "(NA)");
                        break;
                    case "%PhoneNumber%":
                        message = message.Replace(m.Value, profile.PhoneNumbers.Length > 0 ? profile.PhoneNumbers[0].Phone : "(NA)");
                        break;
                    case "%MobilePhoneNumber%":
                        // Uses the first phone whose PhoneType is exactly "Mobile".
                        message = message.Replace(m.Value, profile.PhoneNumbers.Any(n => n.PhoneType == "Mobile") ? profile.PhoneNumbers.First(n => n.PhoneType == "Mobile").Phone : "(NA)");
                        break;
                    case "%Address1%":
                        message = message.Replace(m.Value, profile.Addresses.Length > 0 ? profile.Addresses[0].Address1 : "(NA)");
                        break;
                    case "%Address2%":
                        message = message.Replace(m.Value, profile.Addresses.Length > 0 ? profile.Addresses[0].Address2 : "(NA)");
                        break;
                    case "%City%":
                        message = message.Replace(m.Value, profile.Addresses.Length > 0 ? profile.Addresses[0].City : "(NA)");
                        break;
                    case "%State%":
                        message = message.Replace(m.Value, profile.Addresses.Length > 0 ? profile.Addresses[0].State : "(NA)");
                        break;
                    case "%Zip%":
                        message = message.Replace(m.Value, profile.Addresses.Length > 0 ? profile.Addresses[0].PostalCode : "(NA)");
                        break;
                    case "%Country%":
                        message = message.Replace(m.Value, profile.Addresses.Length > 0 ? profile.Addresses[0].Country : "(NA)");
                        break;
                    case "%PMSProfileId%":
                        // Reads the first ProfileIds entry with no length check.
                        message = message.Replace(m.Value, profile.ProfileIds[0].Id);
                        break;
                    case "%Salutation%":
                        message = message.Replace(m.Value, profile.Salutation);
                        break;
                    case "%Title%":
                        message = message.Replace(m.Value, profile.Title);
                        break;
                    case "%Nickname%":
                        message = message.Replace(m.Value, profile.Nickname);
                        break;
                    case "%Suffix%":
                        message = message.Replace(m.Value, profile.Suffix);
                        break;
                    case "%CompanyName%":
                        message = message.Replace(m.Value, profile.CompanyName);
                        break;
                    case "%CurrentArrival%":
                        // The Current cases read StayHistory[0] whatever its type or status,
                        // unlike the Last cases, which filter through getValidStays. The format
                        // gives a four-digit year, the full month name and a two-digit day.
                        message = message.Replace(m.Value, profile.GuestSummary.StayHistory.Length > 0 ? profile.GuestSummary.StayHistory[0].ArriveDate.ToString("yyyy MMMM dd") : "(NA)");
                        break;
                    case "%CurrentDeparture%":
                        message = message.Replace(m.Value, profile.GuestSummary.StayHistory.Length > 0 ? profile.GuestSummary.StayHistory[0].DepartDate.ToString("yyyy MMMM dd") : "(NA)");
                        break;
                    case "%LastArrival%":
                        // DefaultIfEmpty makes First return "(NA)" when no valid stay exists.
                        message = message.Replace(m.Value, getValidStays(profile, null).Take(1).Select(s => s.ArriveDate.ToString("yyyy MMMM dd")).DefaultIfEmpty("(NA)").First());
                        break;
                    case "%LastDeparture%":
                        message = message.Replace(m.Value, getValidStays(profile, null).Take(1).Select(s => s.DepartDate.ToString("yyyy MMMM dd")).DefaultIfEmpty("(NA)").First());
                        break;
                    case "%CurrentRoomType%":
                        message = message.Replace(m.Value, profile.GuestSummary.StayHistory.Length > 0 ? profile.GuestSummary.StayHistory[0].RoomType : "(NA)");
                        break;
                    case "%LastRoomType%":
                        message = message.Replace(m.Value, getValidStays(profile, null).Take(1).Select(s => s.RoomType).DefaultIfEmpty("(NA)").First());
                        break;
                    case "%CurrentCompanyName%":
                        message = message.Replace(m.Value, profile.GuestSummary.StayHistory.Length > 0 ? profile.GuestSummary.StayHistory[0].CompanyName : "(NA)");
                        break;
                    case "%CurrentGroupName%":
                        message = message.Replace(m.Value, profile.GuestSummary.StayHistory.Length > 0 ? profile.GuestSummary.StayHistory[0].GroupName : "(NA)");
                        break;
                    case "%HotelName%":
                        message = message.Replace(m.Value, inquiringGroup.HotelName);
                        break;
                    case "%GroupName%":
                        message = message.Replace(m.Value, inquiringGroup.Name);
                        break;
                    case "%LocationId%":
                        message = message.Replace(m.Value, inquiringGroup.LocationId);
                        break;
                    case "%LastStayedHotelName%":
                        // The fallback text here is "(N/A)", unlike the "(NA)" used elsewhere.
                        string name = "(N/A)";
                        var mostRecentHotelStay = getValidStays(profile, null).FirstOrDefault();
                        if (mostRecentHotelStay != null)
                        {
                            // Maps the stay's property id back to a configured group to get its
                            // hotel name, taking the first match in dictionary enumeration order.
                            var lastStayed_lookups = groupLookup.Where(pair => pair.Value.WellatoPropertyId == mostRecentHotelStay.WellatoPropertyId).ToList();
                            name = lastStayed_lookups.Any() ? lastStayed_lookups.First().Value.HotelName : name;
                        }
                        message = message.Replace(m.Value, name);
                        break;
                    case "%LastLocalStayDate%":
                        // Local means limited to stays at the inquiring group's property.
                        message = message.Replace(m.Value, getValidStays(profile, inquiringGroup.WellatoPropertyId).Take(1).Select(s => s.ArriveDate.ToString("yyyy MMMM dd")).DefaultIfEmpty("(NA)").First());
                        break;
                    case "%DaysSinceLastLocalStay%":
                        string daysSince = getValidStays(profile, inquiringGroup.WellatoPropertyId).Take(1).Select(s =>
                        {
                            // TotalDays is truncated toward zero by the cast.
                            int days = (int)(DateTime.Now - s.ArriveDate).TotalDays;
                            // Whole years are shown from 365 days on. For example, 400 days gives
                            // 400/365 = 1, so "1+ years", and 200 days gives "200 days". N0 adds
                            // culture-specific group separators.
                            return days >= 365 ? (days / 365).ToString("N0") + "+ years" : days.ToString("N0") + " days";
                        }).DefaultIfEmpty("(NA)").First();
                        message = message.Replace(m.Value, daysSince);
                        break;
                    case "%BrandName%":
                        message = message.Replace(m.Value, inquiringGroup.Brand);
                        break;
                    default:
                        // The token is echoed without its percent signs, so %Foo% becomes "(TAG,
                        // Foo, NOT DEFINED)".
                        message = message.Replace(m.Value, string.Format("(TAG, {0}, NOT DEFINED)", m.Value.Replace("%", "")));
                        break;
                }
            }
            return message;
        }
    }
}
