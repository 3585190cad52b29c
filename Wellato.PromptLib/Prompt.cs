/*
 * Describes a prompt: its text, the id of the rule that owns it, display and response kinds, a
 * response title, what it collects, a list of options, a compiled validation regex alongside a
 * pattern string, a Reason basis, author, timestamps and free-form metadata. Every property is a
 * plain stored field, and Clone builds a new Prompt by assigning the current property values to a
 * fresh instance.
 */
using System;
using System.Collections.Generic;
using Wellato.PromptLib;
using System.Text.RegularExpressions;

namespace Wellato.PromptLib
{
    public class Prompt
    {
        int _Id;

        public int Id
        {
            get { return _Id; }
            set { _Id = value; }
        }
        string _Text;

        public string Text
        {
            get { return _Text; }
            set { _Text = value; }
        }
        int _RuleId;

        public int RuleId
        {
            get { return _RuleId; }
            set { _RuleId = value; }
        }
        DisplayType _Display;

        public DisplayType Display
        {
            get { return _Display; }
            set { _Display = value; }
        }
        ResponseType _ResponseType;

        public ResponseType ResponseType
        {
            get { return _ResponseType; }
            set { _ResponseType = value; }
        }
        string _ResponseTitle;

        public string ResponseTitle
        {
            get { return _ResponseTitle; }
            set { _ResponseTitle = value; }
        }
        string _Collects;

        public string Collects
        {
            get { return _Collects; }
            set { _Collects = value; }
        }
        /// <summary>
        /// Null until assigned, so callers must not assume an empty list for prompts without
        /// options.
        /// </summary>
        List<String> _Options;

        public List<String> Options
        {
            get { return _Options; }
            set { _Options = value; }
        }
        /// <summary>
        /// Validator and ValidatorPattern are separate fields; setting the pattern string does not
        /// build or replace the Regex, and setting the Regex does not update the string.
        /// </summary>
        Regex _Validator;

        public Regex Validator
        {
            get { return _Validator; }
            set { _Validator = value; }
        }
        string _ValidatorPattern;

        public string ValidatorPattern
        {
            get { return _ValidatorPattern; }
            set { _ValidatorPattern = value; }
        }
        Reason _Basis;

        public Reason Basis
        {
            get { return _Basis; }
            set { _Basis = value; }
        }
        string _Author;

        public string Author
        {
            get { return _Author; }
            set { _Author = value; }
        }
        /// <summary>
        /// Nullable, so null means no creation time, whereas LastUpdated is not nullable and reads
        /// DateTime.MinValue when unset.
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

        string _metadata;

        public string Metadata
        {
            get { return _metadata; }
            set { _metadata = value; }
        }
        
        /// <summary>
        /// Returns a shallow copy: ints, enums, dates and strings behave as independent values, but
        /// Options, Validator and Basis end up referring to the same objects as the original, so
        /// adding an item to the clone's Options list also changes the original's list.
        /// </summary>
        public Prompt Clone() {
            return new Prompt
            {
                Author = this.Author,
                Basis = this.Basis,
                Collects = this.Collects,
                DateCreated = this.DateCreated,
                Display = this.Display,
                Id = this.Id,
                LastUpdated = this.LastUpdated,
                Options = this.Options,
                ResponseTitle = this.ResponseTitle,
                ResponseType = this.ResponseType,
                RuleId = this.RuleId,
                Text = this.Text,
                Metadata = this.Metadata,
                Validator = this.Validator,                
            };
        }
    }
}
