/*
 * Models a group that can sit under another group through a nullable ParentId and carries its rule
 * sets, descriptive and location strings, a date format, timestamps, child summaries and tallied
 * reactions. GroupView wraps a Group together with two counts for listing it as a child, and
 * ReactionResults holds a map from each Reaction to an int. All three types are passive holders:
 * no member computes, validates or links anything, so the parent link, the SubGroups list and the
 * counts stay consistent only when callers set them that way.
 */
using System;
using System.Collections.Generic;

namespace Wellato.PromptLib {
    public class Group {
        int _Id;

        public int Id 
        {
            get { return _Id; }
            set { _Id = value; }
        }

        /// <summary>
        /// Nullable, so a group may have no parent; nothing here checks that the id names an
        /// existing group or rules out a group being its own ancestor.
        /// </summary>
        int? _ParentId;

        public int? ParentId
        {
            get { return _ParentId; }
            set { _ParentId = value; }
        }
        
        string _Name;

        public string Name
        {
            get { return _Name; }
            set { _Name = value; }
        }
        
        /// <summary>
        /// Starts as null rather than an empty list, so callers must check before iterating or
        /// adding.
        /// </summary>
        List<RuleSet> _RuleSets;

        public List<RuleSet> RuleSets
        {
            get { return _RuleSets; }
            set { _RuleSets = value; }
        }
        string _Description;

        public string Description
        {
            get { return _Description; }
            set { _Description = value; }
        }
        bool _Active;

        public bool Active
        {
            get { return _Active; }
            set { _Active = value; }
        }
        string _CustomerName;

        public string CustomerName
        {
            get { return _CustomerName; }
            set { _CustomerName = value; }
        }
        string _LocationId;

        public string LocationId
        {
            get { return _LocationId; }
            set { _LocationId = value; }
        }
        string _WellatoPropertyId;

        public string WellatoPropertyId
        {
            get { return _WellatoPropertyId; }
            set { _WellatoPropertyId = value; }
        }
        string _HotelName;

        public string HotelName
        {
            get { return _HotelName; }
            set { _HotelName = value; }
        }

        string _Category;

        public string Category
        {
            get { return _Category; }
            set { _Category = value; }
        }

        string _DateFormat;

        public string DateFormat
        {
            get { return _DateFormat; }
            set { _DateFormat = value; }
        }

        string _Brand;

        public string Brand
        {
            get { return _Brand; }
            set { _Brand = value; }
        }

        string _CenAdminCompanyID;

        public string CenAdminCompanyID
        {
            get { return _CenAdminCompanyID; }
            set { _CenAdminCompanyID = value; }
        }

        /// <summary>
        /// DateTime is not nullable here, so a group whose timestamps are never set reads
        /// DateTime.MinValue for both.
        /// </summary>
        DateTime _DateCreated;

        public DateTime DateCreated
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

        /// <summary>
        /// Holds GroupView wrappers rather than Group objects, so each child arrives with its
        /// counts; the list is set independently of the children's ParentId values.
        /// </summary>
        List<GroupView> _SubGroups;

        public List<GroupView> SubGroups
        {
            get { return _SubGroups; }
            set { _SubGroups = value; }
        }

        ReactionResults _ReactionResults;

        public ReactionResults ReactionResults
        {
            get { return _ReactionResults; }
            set { _ReactionResults = value; }
        }       

    }

    public class GroupView
    {
        Group _group;

        public Group Group
        {
            get { return _group; }
            set { _group = value; }
        }
        /// <summary>
        /// Assigned by the caller rather than counted from Group.RuleSets, so it can differ from
        /// that list's length, and it reads 0 when never set.
        /// </summary>
        int _RuleSetCount;

        public int RuleSetCount
        {
            get { return _RuleSetCount; }
            set { _RuleSetCount = value; }
        }
        int _SubGroupCount;

        public int SubGroupCount
        {
            get { return _SubGroupCount; }
            set { _SubGroupCount = value; }
        }
    }

    public class ReactionResults {
        
        /// <summary>
        /// Null until assigned; lookups use the dictionary's default equality for Reaction keys,
        /// and reading a key that was never added through the indexer throws KeyNotFoundException.
        /// </summary>
        Dictionary<Reaction, int> _results;

        public Dictionary<Reaction, int> Results {
            get { return _results; }
            set { _results = value; }
        }
    }
}
