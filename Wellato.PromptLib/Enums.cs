/*
 * Declares prompt display, response, search and reaction kinds with explicit numbers, so
 * reordering members does not change their values.
 */
using System;

namespace Wellato.PromptLib
{
  public enum DisplayType
  {
    Message = 0,
    Inquiry = 1,
    InquiryNumeric = 2,
    InquiryTime = 3,
    InquiryWithOptions = 4,
    InquiryMultiSelect = 5,
    Button = 6
  }

  // What is the type of response expected
  public enum ResponseType
  {
    None = 0,
    String = 1,
    Int = 2,
    DateTime = 3,
    Money = 4,
    Double = 5
  }

  public enum SearchType
  {
    ProfileID = 0,
    ReservationID = 1
  }

  public enum Reaction
  {
    Skipped = 0,
    Favorable = 1,
    Neutral = 2,
    Dissatisfied = 3,
    Angry = 4,
    /// <summary>
    /// An alias with the value 1, so converting 1 back to a name may give either name.
    /// </summary>
    PositiveReaction = Favorable
  }
}
