/*
 * Declares the ServiceStack request and response types for a prompt service. Route attributes map
 * URL paths and HTTP verbs onto each request's properties, which are filled from path segments,
 * the query string or the body, and IReturn<T> fixes the type a typed client gets back. Most
 * requests also carry a "bykey/{FormKey}" route, so FormKey is nullable and stays null when the
 * plain route matched. Two enums report outcomes, and some of their members are aliases of others.
 */
using System;
using System.Collections.Generic;
using Wellato.PromptLib;
using ServiceStack;
using Wellato.ProfileLib;

namespace PromptService.ServiceModel
{
    /// <summary>
    /// Members are numbered implicitly from 0, so Success is 0 and InvalidData is 6, and reordering
    /// them changes any numeric value already sent.
    /// </summary>
    public enum OperationStatus
    {
        Success,
        Failure,
        NotAuthorized,
        UnknownRulset,
        UnknownRule,
        Error,
        InvalidData,

        // Names PromptService uses for the same values.
        OK = Success,
        Failed = Failure,
        Exception = Error,
        InvalidParameters = InvalidData
    }


    public enum PromptResponseStatus
    {
        Success,
        Failed,
        NotFound,
        /// <summary>
        /// OK shares 0 with Success, so a PromptResponse whose Status is never set reads as
        /// Success.
        /// </summary>
        OK = Success
    }

    [Route("/v1/status", "GET")]
    public class Status : IReturn<string>
    {
    }

    /// <summary>
    /// No verb is listed, so this path accepts any HTTP method.
    /// </summary>
    [Route("/v1/register/{AppName}")]
    public class RegisterFormKey : IReturn<Guid>
    {
        public string AppName { set; get; }
    }

    /// <summary>
    /// The two routes have three and four segments, so they cannot clash with GetGroup's
    /// five-segment path.
    /// </summary>
    [Route("/v1/groups", "GET")]
    [Route("/v1/groups/bykey/{FormKey}", "GET")]
    public class GetActiveGroups : IReturn<List<Group>>
    {
        public Guid? FormKey { set; get; }
    }

    /// <summary>
    /// Search and SearchId are required path segments, and Source is optional only because a second
    /// route omits it. SearchFilter has no segment, so it can only arrive in the query string or
    /// the body.
    /// </summary>
    [Route("/v1/prompts/{GroupId}/{Search}/{SearchId}", "GET")]
    [Route("/v1/prompts/{GroupId}/{Search}/{SearchId}/{Source}", "GET")]
    [Route("/v1/prompts/bykey/{FormKey}/{GroupId}/{Search}/{SearchId}", "GET")]
    [Route("/v1/prompts/bykey/{FormKey}/{GroupId}/{Search}/{SearchId}/{Source}", "GET")]
    public class GetPrompts : IReturn<List<Prompt>>
    {
        public int GroupId { set; get; }
        public string Search { set; get; }
        public string SearchId { set; get; }
        public string Source { set; get; }
        public Guid? FormKey { set; get; }
        public string SearchFilter { set; get; }
    }

    /// <summary>
    /// Uses the same path shapes as GetPrompts under /v2 but wraps the result in PromptResponse.
    /// StartDate, like SearchFilter, has no path segment.
    /// </summary>
    [Route("/v2/prompts/{GroupId}/{Search}/{SearchId}", "GET")]
    [Route("/v2/prompts/{GroupId}/{Search}/{SearchId}/{Source}", "GET")]
    [Route("/v2/prompts/bykey/{FormKey}/{GroupId}/{Search}/{SearchId}", "GET")]
    [Route("/v2/prompts/bykey/{FormKey}/{GroupId}/{Search}/{SearchId}/{Source}", "GET")]
    public class GetPrompts2 : IReturn<PromptResponse>
    {
        public int GroupId { set; get; }
        public string Search { set; get; }
        public string SearchId { set; get; }
        public string Source { set; get; }
        public Guid? FormKey { set; get; }
        public string SearchFilter { set; get; }
        public DateTime? StartDate { set; get; }

    }

    public class PromptResponse
    {
        public List<Prompt> Prompts { set; get; }
        public Profile Profile { set; get; }
        public PromptResponseStatus Status { set; get; }
        /// <summary>
        /// Because this is a plain int, it is 0 when the handler does not set it.
        /// </summary>
        public int HistoryId { set; get; }
    }

    [Route("/v1/reaction/{WellatoProfileId}/{PromptId}", "GET")]
    [Route("/v1/reaction/bykey/{FormKey}/{WellatoProfileId}/{PromptId}", "GET")]
    public class GetResponse : IReturn<Reaction>
    {
        public string WellatoProfileId { set; get; }
        public int PromptId { set; get; }
        public Guid? FormKey { set; get; }
    }

    /// <summary>
    /// Each route fills only one of PromptId and GroupId, so the other stays null and tells the
    /// handler which kind of lookup was asked for.
    /// </summary>
    [Route("/v1/reactionresults/group/{GroupId}", "GET")]
    [Route("/v1/reactionresults/prompt/{PromptId}", "GET")]
    [Route("/v1/reactionresults/group/bykey/{FormKey}/{GroupId}", "GET")]
    [Route("/v1/reactionresults/prompt/bykey/{FormKey}/{PromptId}", "GET")]
    public class GetReactionResults : IReturn<ReactionResults>
    {
        public int? PromptId { set; get; }
        public int? GroupId { set; get; }
        public Guid? FormKey { set; get; }
    }

    [Route("/v1/response", "POST")]
    [Route("/v1/response/bykey/{FormKey}", "POST")]
    public class GuestResponse : IReturn<OperationStatus>
    {
        /// <summary>
        /// Has no path segment, so a POST must carry it in the body.
        /// </summary>
        public Response ResponseProperties { set; get; }
        public Guid? FormKey { set; get; }
    }

    [Route("/v1/create/ruleset", "POST")]
    [Route("/v1/create/ruleset/bykey/{FormKey}", "POST")]
    public class AddRuleset : IReturn<Group>
    {
        public Guid? FormKey { set; get; }
        public RuleSet RuleSet { set; get; }
    }

    [Route("/v1/update/ruleset", "POST")]
    [Route("/v1/update/ruleset/bykey/{FormKey}", "POST")]
    public class UpdateRuleset : IReturn<Group>
    {
        public Guid? FormKey { set; get; }
        public RuleSet RuleSet { set; get; }
        /// <summary>
        /// Stays null when the caller sends no new priority, which keeps an omitted value apart
        /// from an explicit 0.
        /// </summary>
        public int? NewPriority { set; get; }
    }
    /// <summary>
    /// Has no bykey route, so this request carries no FormKey.
    /// </summary>
    [Route("/v2/update/ClientTimings", "POST")]
    
    public class UpdateClientTimings : IReturn<bool>
    {
        public ClientTimings ClientTimings { set; get; }
    }

    [Route("/v1/delete/ruleset", "POST")]
    [Route("/v1/delete/ruleset/bykey/{FormKey}", "POST")]
    public class DeleteRuleset : IReturn<Group>
    {
        public Guid? FormKey { set; get; }
        public RuleSet RuleSet { set; get; }
    }

    /// <summary>
    /// Neither this type nor GetRulesets declares a Route attribute, so neither has a custom path
    /// here.
    /// </summary>
    public class GetRuleset : IReturn<RuleSet>
    {
    }

    public class GetRulesets : IReturn<List<RuleSet>>
    {
    }

    [Route("/v1/create/rule", "POST")]
    [Route("/v1/create/rule/bykey/{FormKey}", "POST")]
    public class AddRule : IReturn<Group>
    {
        public Guid? FormKey { set; get; }
        public Rule Rule { set; get; }
        /// <summary>
        /// A plain int, so it becomes 0 rather than null when a POST body leaves it out.
        /// </summary>
        public int GroupId { set; get; }
    }

    [Route("/v1/update/rule", "POST")]
    [Route("/v1/update/rule/bykey/{FormKey}", "POST")]
    public class UpdateRule : IReturn<Group>
    {
        public Guid? FormKey { set; get; }
        public Rule Rule { set; get; }
        public int? NewPriority { set; get; }
        public int GroupId { set; get; }
    }

    [Route("/v1/delete/rule", "POST")]
    [Route("/v1/delete/rule/bykey/{FormKey}", "POST")]
    public class DeleteRule : IReturn<Group>
    {
        public Guid? FormKey { set; get; }
        public Rule Rule { set; get; }
        public int GroupId { set; get; }
    }

    [Route("/v1/templates", "GET")]
    [Route("/v1/templates/bykey/{FormKey}", "GET")]
    public class GetTemplates : IReturn<List<RuleTemplate>>
    {
        public Guid? FormKey { set; get; }
    }

    [Route("/v1/groups/{WellatoProfileId}", "GET")]
    [Route("/v1/groups/bykey/{FormKey}/{WellatoProfileId}", "GET")]
    public class GetGroup : IReturn<Group>
    {
        public string WellatoProfileId { set; get; }
        public Guid? FormKey { set; get; }
    }

    [Route("/v1/create/group", "POST")]
    [Route("/v1/create/group/bykey/{FormKey}", "POST")]
    public class AddGroup : IReturn<Group>
    {
        public Guid? FormKey { set; get; }
        public string Name { set; get; }

        /// <summary>
        /// Becomes 0 when the request omits it.
        /// </summary>
        public int ParentId { set; get; }
        public string CustomerName { set; get; }
        public string WellatoPropertyId { set; get; }
        public string HotelName { set; get; }
        public string Location { set; get; }

        public string Description { set; get; }
        public string Category { set; get; }
        
        public string DateFormat { set; get; }
        public string Brand { set; get; }
    }

    [Route("/v1/update/group", "POST")]
    [Route("/v1/update/group/bykey/{FormKey}", "POST")]
    public class UpdateGroup : IReturn<Group>
    {
        public Guid? FormKey { set; get; }
        public Group Group { set; get; }
        /// <summary>
        /// Defaults to false when the caller does not send it.
        /// </summary>
        public bool IsChild { get; set; }
    }

    /// <summary>
    /// No route returns this type through IReturn in this file, so nothing here shows which handler
    /// fills Status and Message.
    /// </summary>
    public class AdminResponse
    {
        public OperationStatus Status { set; get; }
        public string Message { set; get; }
    }
}
