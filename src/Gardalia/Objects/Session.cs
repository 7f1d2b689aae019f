/*
 * Holds a session's identifier, raw data bytes, creation time and owning account id as plain
 * get/set properties. Unlike its neighbours it does not implement ITransmittable and has no
 * packing code of its own.
 */
using System;

namespace Gardalia.Objects
{
    public class Session
    {
        string _sessionid;
        public string SessionId
        {
            get { return _sessionid; }
            set { _sessionid = value; }
        }

        byte [] _sessiondata;
        public byte[] SessionData
        {
            get { return _sessiondata; }
            set { _sessiondata = value; }
        }

        DateTime _created;
        public DateTime CreatedDate
        {
            get { return _created; }
            set { _created = value; }
        }

        long _accountid;
        public long AccountId
        {
            get { return _accountid; }
            set { _accountid = value; }
        }

        public Session()
        {
        }
    }
}
