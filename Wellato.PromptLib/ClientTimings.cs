/*
 * Holds one flat set of client-side values: a status, session and user identifiers, URL, path,
 * header, payload, IP address, browser, OS and user-agent strings, screen and window sizes, a
 * received time, a time spent, a history id, a version number and an error code with its message.
 * Every member is a private field behind a get/set property that stores whatever it is given, so
 * null strings, negative sizes or an out-of-order time pass through unchanged. The class itself
 * computes nothing, so its values are whatever callers assign.
 */
using System;

namespace Wellato.PromptLib
{
    public class ClientTimings
    {
        string _status;

        public string Status
        {
            get { return _status; }
            set { _status = value; }
        }
        string _SSOSessionID;

        public string SSOSessionID
        {
            get { return _SSOSessionID; }
            set { _SSOSessionID = value; }
        }
        string _URL;

        public string URL
        {
            get { return _URL; }
            set { _URL = value; }
        }
        string _Payload;

        public string Payload
        {
            get { return _Payload; }
            set { _Payload = value; }
        }
        string _UserId;

        public string UserId
        {
            get { return _UserId; }
            set { _UserId = value; }
        }
        /// <summary>
        /// The property name keeps this spelling, so code that reads or writes it must use
        /// TimeRecieved exactly; an unset value reads as DateTime.MinValue.
        /// </summary>
        DateTime _TimeRecieved;

        public DateTime TimeRecieved
        {
            get { return _TimeRecieved; }
            set { _TimeRecieved = value; }
        }
        /// <summary>
        /// Held as a double with no unit fixed here, so writers and readers of this value must
        /// agree on what the number measures.
        /// </summary>
        double _TimeSpent;

        public double TimeSpent
        {
            get { return _TimeSpent; }
            set { _TimeSpent = value; }
        }
        string _Browser;

        public string Browser
        {
            get { return _Browser; }
            set { _Browser = value; }
        }
        string _OS;

        public string OS
        {
            get { return _OS; }
            set { _OS = value; }
        }
        string _UserAgent;

        public string UserAgent
        {
            get { return _UserAgent; }
            set { _UserAgent = value; }
        }
        string _BrowserVersion;

        public string BrowserVersion
        {
            get { return _BrowserVersion; }
            set { _BrowserVersion = value; }
        }

        /// <summary>
        /// An unset id reads as 0, which cannot be told apart from a real id of 0.
        /// </summary>
        int _HistoryId;

        public int HistoryId
        {
            get { return _HistoryId; }
            set { _HistoryId = value; }
        }
        /// <summary>
        /// Screen and window sizes are plain ints with no range check; any size never assigned
        /// reads as 0.
        /// </summary>
        int _ScreenHeight;

        public int ScreenHeight
        {
            get { return _ScreenHeight; }
            set { _ScreenHeight = value; }
        }
        int _ScreenWidth;

        public int ScreenWidth
        {
            get { return _ScreenWidth; }
            set { _ScreenWidth = value; }
        }
        int _WindowHeight;

        public int WindowHeight
        {
            get { return _WindowHeight; }
            set { _WindowHeight = value; }
        }
        int _WindowWidth;

        public int WindowWidth
        {
            get { return _WindowWidth; }
            set { _WindowWidth = value; }
        }

        /// <summary>
        /// Starts explicitly at 0, the same as the int default, so an instance whose error code is
        /// never set reports 0.
        /// </summary>
        int _ErrorCode = 0;

        public int ErrorCode
        {
            get { return _ErrorCode; }
            set { _ErrorCode = value; }
        }

        string _IPAddress;

        public string IPAddress
        {
            get { return _IPAddress; }
            set { _IPAddress = value; }
        }

        string _Header;

        public string Header
        {
            get { return _Header; }
            set { _Header = value; }
        }

        string _Path;

        public string Path
        {
            get { return _Path; }
            set { _Path = value; }
        }

        /// <summary>
        /// Compared as a number rather than text, so 2.10 and 2.1 are the same value here.
        /// </summary>
        double _EngageVersion;

        public double EngageVersion
        {
            get { return _EngageVersion; }
            set { _EngageVersion = value; }
        }
        string _ErrorMessage;

        public string ErrorMessage
        {
            get { return _ErrorMessage; }
            set { _ErrorMessage = value; }
        }
    }
}
