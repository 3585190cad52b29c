/*
 * Plain data records for rule sets and for rule and prompt templates, plus two interfaces for
 * evaluating a profile. RuleSet is the input the parser turns into generated classes.
 */
using System;
using Wellato.ProfileLib;

namespace Wellato.PromptLib
{
  /// <summary>
  /// Rules holds every rule, active or not. The generator orders them by Priority, and the array's
  /// Length becomes the generated RuleCount.
  /// </summary>
  [Serializable]
  public class RuleSet
  {
    public int Id { get; set; }
    public int GroupId { get; set; }
    public string GroupName { get; set; }
    public string Name { get; set; }
    public string Category { get; set; }
    public Rule[] Rules { get; set; }
    public int Priority { get; set; }
    public bool Active { get; set; }
    public DateTime DateCreated { get; set; }
    public DateTime LastUpdated { get; set; }
  }

  public class RuleTemplate
  {
    public string Name { get; set; }
    public string RuleText { get; set; }
    public bool Active { get; set; }
    public DateTime DateCreated { get; set; }
    public DateTime LastUpdated { get; set; }

    public PromptTemplate PromptTemplate { get; set; }
  }

  public class PromptTemplate
  {
    public string Name { get; set; }
    public string PromptText { get; set; }
    public DateTime DateCreated { get; set; }
    public DateTime LastUpdated { get; set; }
  }

  // Interaction Classes


  public interface IRuleExpression
  {
    int Priority { get; set; }
    int GroupId { get; set; }
    string Evaluate(Profile profile);                 
  }

  public interface IRuleSet
  {
    int Id { get; }
    int RuleCount { get; }
    int Priority { get; }
    string Evaluate(Profile profile); 
  }
}
