/*
 * Holds a serializable rule that belongs to a rule set and carries a Prompt, a name, a parse tree
 * kept as an XML string, a priority, an active flag and timestamps. Each property marked
 * DataMember is included in data-contract serialization. ParseTreeDocument is excluded and instead
 * builds a new XmlDocument from ParseTree each time it is read.
 */
using System;
using System.Runtime.Serialization;
using System.Xml;

namespace Wellato.PromptLib
{
    [DataContract]
    public class Rule
    {
        int _Id;
        [DataMember]
        public int Id
        {
            get { return _Id; }
            set { _Id = value; }
        }

        int _RuleSetId;
        [DataMember]
        public int RuleSetId
        {
            get { return _RuleSetId; }
            set { _RuleSetId = value; }
        }
        Prompt _Prompt;
        [DataMember]
        public Prompt Prompt
        {
            get { return _Prompt; }
            set { _Prompt = value; }
        }
        string _Name;
        [DataMember]
        public string Name
        {
            get { return _Name; }
            set { _Name = value; }
        }
        /// <summary>
        /// Each read parses the string again and returns a new document, so edits to the returned
        /// XmlDocument are not kept in ParseTree, and a malformed ParseTree makes LoadXml throw an
        /// XmlException.
        /// </summary>
        [IgnoreDataMember]
        public XmlDocument ParseTreeDocument
        {
            get
            {
                XmlDocument doc = new XmlDocument();
                // With no resolver, external entities and DTDs referenced in the string are not
                // fetched while loading.
                doc.XmlResolver = null;
                doc.LoadXml(ParseTree);
                return doc;
            }
        }
        string _ParseTree;
        [DataMember]
        public string ParseTree
        {
            get { return _ParseTree; }
            set { _ParseTree = value; }
        }
        /// <summary>
        /// Stored as given with no range check; nothing in this class orders rules by it.
        /// </summary>
        int _Priority;
        [DataMember]
        public int Priority
        {
            get { return _Priority; }
            set { _Priority = value; }
        }
        bool _Active;
        [DataMember]
        public bool Active
        {
            get { return _Active; }
            set { _Active = value; }
        }
        DateTime _DateCreated;
        [DataMember]
        public DateTime DateCreated
        {
            get { return _DateCreated; }
            set { _DateCreated = value; }
        }
        DateTime _LastUpdated;
        [DataMember]
        public DateTime LastUpdated
        {
            get { return _LastUpdated; }
            set { _LastUpdated = value; }
        }
     }
}
