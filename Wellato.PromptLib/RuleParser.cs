/*
 * Turns rule sets into C# source, compiles it in memory and returns the compiled assembly. The
 * group overload of Build collects the groups' rule sets and passes them to the list overload.
 * That overload calls Parse to produce one source text, logs it, compiles it against a fixed set
 * of references and reports a BuildStatus. Parse emits one static class per rule set. ParseRuleSet
 * orders the active rules by priority and chains the snippets from ParseRule into an if/else-if
 * body. The shared code provider lives until Dispose.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using log4net;
using Microsoft.CSharp;

namespace Wellato.PromptLib
{
  public class RuleParser: IDisposable
  {
    /// <summary>
    /// One provider is reused by every Build call and released in Dispose.
    /// </summary>
    CSharpCodeProvider compiler;
    ILog compilerLog;
    /// <summary>
    /// Folder holding the application's own assemblies, which the generated code references by full
    /// path.
    /// </summary>
    string appPath;
    /// <summary>
    /// Folder combined into the OutputAssembly name of the compiled rule assembly.
    /// </summary>
    string outputPath;

    public RuleParser(string appPath, string outputPath)
    {
      compiler = new CSharpCodeProvider();
      compilerLog = LogManager.GetLogger(typeof(RuleParser));
      this.appPath = appPath;
      this.outputPath = outputPath;
    }

    /// <summary>
    /// Build an assembly that contains RuleSets From a List of Groups
    /// </summary>
    public BuildStatus Build(List<Group> groups, out Assembly assembly)
    {
      // Rule sets are appended in group order with no de-duplication, so a rule set shared by two
      // groups is emitted twice.
      List<RuleSet> rulesets = new List<RuleSet>();
      foreach (Group g in groups)
        rulesets.AddRange(g.RuleSets);
      return Build(rulesets, out assembly);
    }

    /// <summary>
    /// Build an assembly from source parsed from a List of RuleSets
    /// </summary>
    public BuildStatus Build(List<RuleSet> rulesets, out Assembly assembly)
    {
      var compilerParms = new CompilerParameters
      {
        OutputAssembly = Path.Combine(outputPath, "RuleSets"),
        GenerateExecutable = false,
        GenerateInMemory = true,
        TreatWarningsAsErrors = false,
        WarningLevel = 4,
        IncludeDebugInformation = false,
      };
      // Generated classes use profile and group types, so the compile needs the application
      // assemblies from appPath as well as the framework ones.
      compilerParms.ReferencedAssemblies.Add("System.dll");
      compilerParms.ReferencedAssemblies.Add("System.Runtime.Serialization.dll");
      compilerParms.ReferencedAssemblies.Add("System.Linq.dll");
      compilerParms.ReferencedAssemblies.Add("System.Core.dll");
      compilerParms.ReferencedAssemblies.Add(Path.Combine(appPath, "ServiceStack.Client.dll"));
      compilerParms.ReferencedAssemblies.Add(Path.Combine(appPath, "ServiceStack.Interfaces.dll"));
      compilerParms.ReferencedAssemblies.Add(Path.Combine(appPath, "GuestProfileLib.dll"));
      compilerParms.ReferencedAssemblies.Add(Path.Combine(appPath, "PromptLibrary.dll"));
      compilerParms.IncludeDebugInformation = true;

      string rules = Parse(rulesets);
      // The complete generated source is logged before compiling, so compiler messages can be
      // matched against the exact text that was compiled.
      compilerLog.InfoFormat("\r\n\r\n// *** Begin code block \r\n\r\n{0}\r\n\r\n// *** End code block \r\n", rules);

      var cr = compiler.CompileAssemblyFromSource(compilerParms, rules);

      // Any error fails the build, and Messages then holds the text of every entry in the
      // collection, warnings included. A success carries only the single message "Success".
      var buildStatus = cr.Errors.HasErrors ?
        new BuildStatus
        {
          Success = false,
          Messages = (from CompilerError e in cr.Errors select e.ErrorText).ToArray(),
        }
       : new BuildStatus { Success = true, Messages = new string[] { "Success" } };

      if (buildStatus.Success)
      {
        compilerLog.Info("Build Succeeded!");
        // Only a successful build yields an assembly; on failure the out parameter is null and
        // each message is logged.
        assembly = cr.CompiledAssembly;
      }
      else
      {
        assembly = null;
        compilerLog.Error("Build Failed.");
        foreach (var msg in buildStatus.Messages)
          compilerLog.Info(msg);
      }
      return buildStatus;
    }

    public class BuildStatus
    {
      public bool Success { get; set; }
      public string[] Messages { get; set; }
    }

    /// <summary>
    /// Concatenates every rule set class inside one namespace block; an empty list still yields a
    /// namespace with no classes.
    /// </summary>
    public string Parse(List<RuleSet> rulesets)
    {
      string source = @"using System;
using System.Collections.Generic;
using System.Text;
using System.Linq;
using System.Text.RegularExpressions;

namespace Wellato.Prompts
{
";
      foreach (RuleSet rs in rulesets)
      {
        source += ParseRuleSet(rs);
      }

      source += @"
}
";
      return source;
    }

    private string ParseRuleSet(RuleSet ruleSet)
    {
      string source = "";
      // Keyed by Priority so rules come out in ascending order; Add throws ArgumentException if
      // two rules in the set share a priority.
      var rules = new SortedList<int, Rule>();
      foreach (Rule rule in ruleSet.Rules)
      {
        rules.Add(rule.Priority, rule);
      }
      string body = "";
      // Inactive rules are skipped. The first emitted rule starts with a bare if and every later
      // one with else, so only the lowest-priority matching rule sets promptId. Example: active
      // priorities 3, 1 and 2 become if(p1) else if(p2) else if(p3).
      foreach (int priority in rules.Keys)
      {
        var rule = rules[priority];
        if (rule.Active)
          body += (body != "" ? "      else " : "      ") + ParseRule(rule);
      }
      // The class name is the rule set name with each non-word character replaced by an
      // underscore, followed by the Id; "VIP Guests" with Id 7 gives RuleSet_VIP_Guests_7.
      // RuleCount uses the full Rules length, inactive rules included. The generated Evaluate
      // precomputes locals such as email, currentStay and nextStay for rule conditions to use. It
      // returns -1 when no rule matches and wraps any exception with the class-name suffix.
      source = string.Format(@"  public class RuleSet_{0}
  {{
    public static int Id {{ get {{ return {1}; }} }}
    public static int RuleCount {{ get {{ return {2}; }} }}
    public static int Priority {{ get {{ return {3}; }} }}
    public static int Evaluate(Wellato.ProfileLib.Profile profile, Wellato.PromptLib.Group group)
    {{
try
{{
      int promptId = -1;
      var email = profile.EmailAddresses.Length > 0 && !string.IsNullOrEmpty(profile.EmailAddresses[0].EmailAddress) ? profile.EmailAddresses[0].EmailAddress : null;
      var currentStay = profile.GuestSummary.StayHistory.Length > 0 ? profile.GuestSummary.StayHistory.ToList().Where(x => x.StayType == Wellato.ProfileLib.TypeOfStay.Current && x.StatusCode != ""C"").FirstOrDefault() : null;
      var nextStay = profile.GuestSummary.StayHistory.Length > 0 ? profile.GuestSummary.StayHistory.ToList().Where(x => x.StatusCode != ""C"" && (x.StayType == Wellato.ProfileLib.TypeOfStay.Pending || x.StayType == Wellato.ProfileLib.TypeOfStay.Future)).FirstOrDefault() : null;
      var pastStays = profile.GuestSummary.StayHistory.ToList().Where(x => x.StayType == Wellato.ProfileLib.TypeOfStay.Past || x.StatusCode == ""O"");
      var currentLength = currentStay == null ? 0 : currentStay.DepartDate.Date.Subtract(currentStay.ArriveDate.Date).Days;
      var hasEmail = profile.EmailAddresses != null && profile.EmailAddresses.Any() && !string.IsNullOrWhiteSpace(profile.EmailAddresses[0].EmailAddress);
      var hasBirthday = profile.Birthday == null ? DateTime.MinValue : ((DateTime)profile.Birthday).AddYears(DateTime.Now.Year-((DateTime)profile.Birthday).Year);
      {4}
      return promptId;
}}
catch(Exception ex)
{{
throw new Exception(""Error parsing rule {0} "", ex);
}}
    }}
  }}

", Regex.Replace(ruleSet.Name, @"\W", "_") + "_" + ruleSet.Id, ruleSet.Id, ruleSet.Rules.Length, ruleSet.Priority, body);

      return source;
    }

    private string ParseRule(Rule rule)
    {
      string source = null;
      // A code rule embeds the document element's first child value verbatim as a C# condition
      // that assigns the rule's prompt Id; any other type value yields null.
      if (rule.ParseTreeDocument.DocumentElement.Attributes["type"].Value == "code")
        source = string.Format(@"if ({0})
        promptId = {1};
", rule.ParseTreeDocument.DocumentElement.FirstChild.Value, rule.Prompt.Id);
      else if (rule.ParseTreeDocument.DocumentElement.Attributes["type"].Value == "parseTree")
        throw new NotSupportedException("Parse tree rules are not supported.");
      return source;
    }

    #region IDisposable Members
    
    /// <summary>
    /// Clearing the field makes repeated Dispose calls do nothing.
    /// </summary>
    public void Dispose()
    {
      if (compiler != null)
      {
        compiler.Dispose();
        compiler = null;
      }
    }
    #endregion
  }

}
