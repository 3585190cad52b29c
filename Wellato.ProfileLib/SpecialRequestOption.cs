/*
 * Records one option of a special request: a nullable id, type, code and comment strings, active
 * and selected flags, a last-update time and a source value, each marked [DataMember].
 */
using System;
using System.Runtime.Serialization;

namespace Wellato.ProfileLib
{
    public class SpecialRequestOption
    {
        /// <summary>
        /// Nullable, so an unset id is null rather than 0, keeping it distinct from a real id of 0.
        /// </summary>
        private int? _Id;
        private string _RequestType;
        private string _RequestCode;
        private string _RequestComments;
        /// <summary>
        /// Active and Selected are separate flags; nothing here stops one from being true while the
        /// other is false.
        /// </summary>
        private bool _Active;
        /// <summary>
        /// When unset, this reads DateTime.MinValue; its Kind is whatever the caller supplies.
        /// </summary>
        private DateTime _LastUpdated;
        private SpecialRequestSource _Source;
        private bool _Selected;

        [DataMember]
        public int? Id
        {
            get { return _Id; }
            set { _Id = value; }
        }

        [DataMember]
        public string RequestType
        {
            get { return _RequestType; }
            set { _RequestType = value; }
        }

        [DataMember]
        public string RequestCode
        {
            get { return _RequestCode; }
            set { _RequestCode = value; }
        }

        [DataMember]
        public string RequestComments
        {
            get { return _RequestComments; }
            set { _RequestComments = value; }
        }

        [DataMember]
        public bool Active
        {
            get { return _Active; }
            set { _Active = value; }
        }

        [DataMember]
        public DateTime LastUpdated
        {
            get { return _LastUpdated; }
            set { _LastUpdated = value; }
        }

        [DataMember]
        public SpecialRequestSource Source
        {
            get { return _Source; }
            set { _Source = value; }
        }

        [DataMember]
        public bool Selected
        {
            get { return _Selected; }
            set { _Selected = value; }
        }
    }
}
