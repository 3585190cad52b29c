using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration;
using System.Data.SqlClient;
using System.Linq;
using System.Reflection;
using System.Threading;
using Google.Cloud.Firestore;
using GuestProfileService.ServiceModel;
using MongoDB.Bson;
using MongoDB.Driver;
using ServiceStack;
using ServiceStack.Testing;
using Wellato.ProfileLib;
using Gps = GuestProfileService.ServiceInterface.GuestProfileService;

namespace Tests
{
    /// <summary>
    /// Runs GuestProfileService's operations inside the site's application domain (SiteDomain): each call on a
    /// new service instance whose ServiceStack request carries the given Authorization header. Requests are
    /// built from "Property=value" texts and results come back as short texts; also reads and writes the
    /// service's MongoDB collections, the Firestore stand-in and the SQL databases named in web.config.
    /// </summary>
    public class GuestProfileServiceDriver : MarshalByRefObject
    {
        public override object InitializeLifetimeService() => null;

        /// <summary>Calls the operation taking request type <paramref name="operation"/>; exceptions come back as "!Type: ...".</summary>
        public string Call(string auth, string operation, params string[] fields)
        {
            var type = typeof(Deployment).Assembly.GetType("GuestProfileService.ServiceModel." + operation, true);
            var dto = Activator.CreateInstance(type);
            foreach (var f in fields)
            {
                var p = type.GetProperty(f.Substring(0, f.IndexOf('=')));
                p.SetValue(dto, Value(f.Substring(f.IndexOf('=') + 1), p.PropertyType));
            }
            var method = typeof(Gps).GetMethods().Single(m => m.GetParameters().Length == 1 && m.GetParameters()[0].ParameterType == type);
            var request = new MockHttpRequest();
            if (auth != null) request.Headers["Authorization"] = auth;
            try
            {
                var result = method.Invoke(new Gps { Request = request }, new[] { dto });
                return method.ReturnType == typeof(void) ? "done" : Show(result);
            }
            catch (TargetInvocationException e)
            {
                var x = e.InnerException;
                return "!" + x.GetType().Name + ": " + (x is HttpError h ? ((int)h.StatusCode).ToString() : x is ArgumentException a && a.ParamName != null ? a.ParamName : x.Message);
            }
        }

        /// <summary>UpdateSpecialRequests choosing option <paramref name="code"/> of the special request named <paramref name="name"/>.</summary>
        public string UpdateSpecialRequest(string auth, int groupId, string customerId, string name, string code)
        {
            var engage = new Wellato.EngageDAL.EngageDAL(ConfigurationManager.ConnectionStrings["engage"].ConnectionString);
            var sr = engage.GetSpecialRequests(int.Parse(customerId)).Single(r => r.Name == name);
            sr.Options = sr.Options.Where(o => o.RequestCode == code).ToArray();
            var request = new MockHttpRequest();
            request.Headers["Authorization"] = auth;
            return Show(new Gps { Request = request }.Post(new UpdateSpecialRequests { GroupId = groupId, CustomerId = customerId, UpdatedSpecialRequests = new[] { sr } }));
        }

        /// <summary>WaitOnProfile for <paramref name="subscriptionId"/>; after <paramref name="delayMs"/> a trigger with the given profiles is put in TriggerCache.</summary>
        public string WaitWithTrigger(string auth, Guid subscriptionId, int delayMs, params int[] profileIds)
        {
            var writer = new Thread(() =>
            {
                Thread.Sleep(delayMs);
                Mongo().GetCollection<ProfileResults>("TriggerCache").InsertOne(new ProfileResults
                {
                    SubscriptionID = subscriptionId, Type = GuestSearchType.Phone, LookupTime = DateTime.Now,
                    GuestProfiles = profileIds.Select(id => new Profile { ProfileInternalId = id, ProfileGlobalId = id, FirstName = "Trigger", LastName = "Guest" }).ToList()
                });
            });
            writer.Start();
            var started = DateTime.Now;
            var result = Call(auth, nameof(WaitOnProfile), "SubscriptionId=" + subscriptionId);
            writer.Join();
            return result + (DateTime.Now - started > TimeSpan.FromSeconds(10) ? " (after the polling timeout)" : "");
        }

        /// <summary>A Subscribers document as the service writes one (subscribed from the hosted address 0.0.0.0).</summary>
        public void AddSubscriber(Guid subscriptionId, string id1, string id2, int groupId, DateTime lastContact, int timeoutMinutes)
        {
            Mongo().GetCollection<Subscriber>("Subscribers").InsertOne(new Subscriber
            {
                SubscriptionID = subscriptionId, SubscriberId1 = id1, SubscriberId2 = id2, GroupId = groupId,
                IPAddress = "0.0.0.0", LastContact = lastContact, TimeoutMinutes = timeoutMinutes, ProfileLimit = 20
            });
        }

        /// <summary>Number of documents of a collection of the service's MongoDB database matching a filter.</summary>
        public long Count(string collection, string filterJson = "{}")
        {
            return Mongo().GetCollection<BsonDocument>(collection).Count(BsonDocument.Parse(filterJson)); // the count command (no aggregate)
        }

        /// <summary>Deletes the documents of a collection of the service's MongoDB database matching a filter.</summary>
        public long Delete(string collection, string filterJson)
        {
            return Mongo().GetCollection<BsonDocument>(collection).DeleteMany(BsonDocument.Parse(filterJson)).DeletedCount;
        }

        static IMongoDatabase Mongo()
        {
            return new MongoClient(ConfigurationManager.ConnectionStrings["mongo"].ConnectionString).GetDatabase(ConfigurationManager.AppSettings["mongodb"]);
        }

        /// <summary>The Firestore stand-in's documents (of the project CydaNex uses) under a path, as "path {field=value, ...}" lines.</summary>
        public string Firestore(string prefix)
        {
            var db = FirestoreDb.Create(ConfigurationManager.AppSettings["FirestoreDbName"]);
            var docs = (IDictionary<string, Dictionary<string, object>>)typeof(FirestoreDb).GetField("Documents", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(db);
            return string.Join("\n", docs.Where(d => d.Key.StartsWith(prefix)).OrderBy(d => d.Key)
                .Select(d => d.Key + " {" + string.Join(", ", d.Value.Where(v => v.Key != "Created").Select(v => v.Key + "=" + v.Value)) + "}"));
        }

        /// <summary>Makes the service run without CydaNex (its TriggerHandler null), as when none is configured.</summary>
        public void WithoutTriggerHandler()
        {
            System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(Gps).TypeHandle);
            typeof(Gps).GetField("TriggerHandler", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
        }

        /// <summary>Runs SQL with parameters @p0.. on a connection string of web.config; returns the rows as "a|b" lines.</summary>
        public string Sql(string connection, string sql, params object[] values)
        {
            using (var c = new SqlConnection(ConfigurationManager.ConnectionStrings[connection].ConnectionString))
            using (var cmd = new SqlCommand(sql, c))
            {
                for (int i = 0; i < values.Length; i++) cmd.Parameters.AddWithValue("@p" + i, values[i] ?? DBNull.Value);
                c.Open();
                var rows = new List<string>();
                using (var r = cmd.ExecuteReader())
                    while (r.Read()) rows.Add(string.Join("|", Enumerable.Range(0, r.FieldCount).Select(i => Convert.ToString(r[i]))));
                return string.Join("\n", rows);
            }
        }

        static object Value(string text, Type type)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            if (type.IsEnum) return Enum.Parse(type, text);
            if (type == typeof(Guid)) return Guid.Parse(text);
            if (type == typeof(List<int>)) return text.Split(',').Select(int.Parse).ToList();
            return Convert.ChangeType(text, type, System.Globalization.CultureInfo.InvariantCulture);
        }

        static string Show(object o)
        {
            switch (o)
            {
                case null: return "null";
                case string s: return s;
                case Profile p:
                    return p.ProfileInternalId + (p.ProfileGlobalId != p.ProfileInternalId ? ">" + p.ProfileGlobalId : "") + " " + p.FirstName + " " + p.LastName
                        + (p.GuestSummary?.StayHistory?.Length > 0 ? " stays=" + string.Join(",", p.GuestSummary.StayHistory.Select(x => x.ReservationId)) : "");
                case GuestRequestResults g: return g.Success + " " + Show(g.Results);
                case ProfileResults r: return r.Status + " " + Show(r.GuestProfiles);
                case OperationResult r: return r.Status + " " + r.Message;
                case DeploymentInfo d: return d.AssemblyName + " " + string.Join(" ", d.Connections.Select(c => c.Name + "=" + c.Host));
                case Statistics s: return $"subscriptions={s.Subscriptions} triggers={s.WaitingTriggers} onhold={s.SubscribersOnHold} cached={s.ResultsInCache}";
                case DashboardSummary d: return string.Join(" ", d.DashboardBlocks.Select(b => $"{b.Name}={b.Amount}/{b.ConditionalAmount}")) + " " + d.DateFormat;
                case Reservation r: return $"{r.ReservationId} {r.ProfileInternalId}>{r.ProfileGlobalId} {r.FirstName} {r.LastName} {r.StayNights}n";
                case HistoryRecord h: return $"{h.RecordType} {h.SearchType} {h.SearchId1}/{h.SearchId2}/{h.SearchId3} {h.ResultCount} {h.ProfileId} {h.RequestOrigin}";
                case HistoryReqResults h: return $"{h.Records?.Count} records, {h.Summary?.PercentMatched}% matched, {h.Summary?.UsageTimeline?.Sum(u => int.Parse(u.Amount))} in timeline";
                case TravelClickGuestInfo t: return $"{t.uniqueId.id} {t.profile.customer.givenName} {t.profile.customer.surName} {t.profile.customer.email}";
                case Subscriber s: return s.SubscriberId1 + "/" + s.SubscriberId2;
                case IEnumerable e: return "[" + string.Join("; ", e.Cast<object>().Select(Show)) + "]";
                default: return o.ToString();
            }
        }
    }
}
