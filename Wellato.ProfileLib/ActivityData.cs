/*
 * Holds one activity record as plain settable values tied to a property and a reservation by
 * string ids; nothing here validates or links them, so callers fill and read it freely.
 */
using System;

namespace Wellato.ProfileLib
{
    public class ActivityData
    {
        private string _WellatoPropertyId;
        private string _ReservationId;
        private string _ActivityName;
        private string _Description;
        /// <summary>
        /// When never set, this reads DateTime.MinValue rather than null, since DateTime is a value
        /// type.
        /// </summary>
        private DateTime _ActivityDate;
        public string WellatoPropertyId
        {
            get { return _WellatoPropertyId; }
            set { _WellatoPropertyId = value; }
        }

        public string ReservationId
        {
            get { return _ReservationId; }
            set { _ReservationId = value; }
        }
        public string ActivityName
        {
            get { return _ActivityName; }
            set { _ActivityName = value; }
        }

        public string Description
        {
            get { return _Description; }
            set { _Description = value; }
        }

        public DateTime ActivityDate
        {
            get { return _ActivityDate; }
            set { _ActivityDate = value; }
        }

    }
}
