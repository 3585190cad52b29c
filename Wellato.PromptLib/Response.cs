/*
 * Records one answer tied to a prompt: the prompt id and optionally the Prompt object, two profile
 * identifiers, a Reaction, the prompt text, the answered value, a group id and timestamps.
 * PromptId, PromptText and Prompt are stored separately, so nothing keeps PromptId equal to
 * Prompt.Id or PromptText equal to Prompt.Text unless callers set them that way.
 */
using System;

namespace Wellato.PromptLib
{
    public class Response
    {
        int _PromptId;

        public int PromptId
        {
            get { return _PromptId; }
            set { _PromptId = value; }
        }
        string _WellatoProfileId;

        public string WellatoProfileId
        {
            get { return _WellatoProfileId; }
            set { _WellatoProfileId = value; }
        }
        string _PMSProfileId;

        public string PMSProfileId
        {
            get { return _PMSProfileId; }
            set { _PMSProfileId = value; }
        }
        Reaction _UserReaction;

        public Reaction UserReaction
        {
            get { return _UserReaction; }
            set { _UserReaction = value; }
        }
        string _PromptText;

        public string PromptText
        {
            get { return _PromptText; }
            set { _PromptText = value; }
        }
        string _Value;

        public string Value
        {
            get { return _Value; }
            set { _Value = value; }
        }
        /// <summary>
        /// Nullable, so a response may have no creation time; LastUpdated below is not nullable and
        /// reads DateTime.MinValue when unset.
        /// </summary>
        DateTime? _DateCreated;

        public DateTime? DateCreated
        {
            get { return _DateCreated; }
            set { _DateCreated = value; }
        }
        DateTime _LastUpdated;

        public DateTime LastUpdated
        {
            get { return _LastUpdated; }
            set { _LastUpdated = value; }
        }


        int _GroupId;

        public int GroupId
        {
            get { return _GroupId; }
            set { _GroupId = value; }
        }

        /// <summary>
        /// Null until assigned, so code that reads this must check first or fall back on PromptId
        /// and PromptText.
        /// </summary>
        Prompt _Prompt;

        public Prompt Prompt
        {
            get { return _Prompt; }
            set { _Prompt = value; }
        }

    }
}
