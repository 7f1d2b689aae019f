/*
 * Wraps a sync item and forwards its events, properties and transmission calls to an inner item
 * that can be swapped for another while it runs. When the inner item raises its morph event,
 * MorphItem moves the wrapper's hooks to the new item, calls ShiftEvents on the old item, swaps
 * the reference and stores the new message. TransmissionComplete then also completes the
 * replacement with that stored message. The hooks are attached only while at least one
 * OnGetAdditionalData handler is registered.
 */
using System;
using Gardalia.Communications;
using Gardalia.Interfaces;
using Gardalia.SocketClient;

namespace Gardalia.Synchronisation
{
    public class SyncItem : SyncObject
    {
        /// <summary>
        /// The item that every forwarded member reaches; MorphItem replaces it, so reads through
        /// the wrapper follow the latest item, not the one given to the constructor.
        /// </summary>
        private SyncObject _baseitem;

        //Flags if we have morphed so we might need to call the Completed function twice.
        private bool _morphed = false;

        //If we have morphed then we need to keep a record of the message causing it
        private Message _newmsg = null;

        //Counts handlers added through OnGetAdditionalData so the hooks are attached only once.
        private int _hookcount = 0;

        /// <summary>
        /// Base state is built from the wrapped item's session and identifier; the morph and
        /// details hooks are not attached here but on the first OnGetAdditionalData add.
        /// </summary>
        public SyncItem(SyncObject baseitem) : base(baseitem._usersession, baseitem.UniqueIdentifier, true)
        {
            _baseitem = baseitem;
        }



        public override event Gardalia.SocketClient.GetAdditionalDataDelegate OnGetAdditionalData
        {
            // Adding a handler here is also what attaches the wrapper's morph and details hooks.
            // The first add attaches one pair, and the last remove detaches it.
            add
            {
                _baseitem.OnGetAdditionalData += value;
                if (_hookcount++ == 0)
                {
                    _baseitem.OnMorphItem += new MorphItemDelegate(MorphItem);
                    _baseitem.OnDetailsRetrieved += new DetailRetrievedDelegate(DetailsReceived);
                }
            }
            remove
            {
                _baseitem.OnGetAdditionalData -= value;
                // The greater-than-zero check keeps an unmatched remove from driving the count
                // negative or detaching hooks that were never attached.
                if (_hookcount > 0 && --_hookcount == 0)
                {
                    // A freshly built delegate removes the earlier one because delegate equality
                    // compares the target and the method.
                    _baseitem.OnMorphItem -= new MorphItemDelegate(MorphItem);
                    _baseitem.OnDetailsRetrieved -= new DetailRetrievedDelegate(DetailsReceived);
                }
            }
        }

        /// <summary>
        /// Handlers go onto whichever item is wrapped at the moment of the add or remove.
        /// </summary>
        public override event Gardalia.SocketClient.DetailRetrievedDelegate OnDetailsRetrieved
        {
            add { _baseitem.OnDetailsRetrieved += value; }
            remove { _baseitem.OnDetailsRetrieved -= value; }
        }

        public override event Gardalia.SocketClient.SendAdditionalDataDelegate OnSendAdditionalData
        {
            add { _baseitem.OnSendAdditionalData += value; }
            remove { _baseitem.OnSendAdditionalData -= value; }
        }

        public override event Gardalia.SocketClient.GetPassPhraseDelegate OnGetPassPhrase
        {
            add { _baseitem.OnGetPassPhrase += value; }
            remove { _baseitem.OnGetPassPhrase -= value; }
        }

        public override event Gardalia.SocketClient.GetInitVectorDelegate OnGetInitVector
        {
            add { _baseitem.OnGetInitVector += value; }
            remove { _baseitem.OnGetInitVector -= value; }
        }

        public override event Gardalia.SocketClient.CloseDataPortDelegate OnCloseDataPort
        {
            add { _baseitem.OnCloseDataPort += value; }
            remove { _baseitem.OnCloseDataPort -= value; }
        }

        public override event Gardalia.SocketClient.ResetSocketTimeoutDelegate OnResetTimeout
        {
            add { _baseitem.OnResetTimeout += value; }
            remove { _baseitem.OnResetTimeout -= value; }
        }

        public override event Gardalia.SocketClient.UpdateConnectionDetails OnUpdateConnection
        {
            add { _baseitem.OnUpdateConnection += value; }
            remove { _baseitem.OnUpdateConnection -= value; }
        }

        public override bool IsBackup
        {
            get { return _baseitem.IsBackup; }
            set{ _baseitem.IsBackup = value; }
        }

        public override int SendCount
        {
            get { return _baseitem.SendCount; }
            internal set { _baseitem.SendCount = value; }
        }

        public override bool PriorityQueued
        {
            get { return _baseitem.PriorityQueued; }
            set { _baseitem.PriorityQueued = value; }
        }

        public override bool CanRequeue
        {
            get { return _baseitem.CanRequeue; }
        }

        public override SyncDirection Direction
        {
            get { return _baseitem.Direction; }
        }

        public override string DisplayName
        {
            get { return _baseitem.DisplayName; }
        }

        public override string LogName
        {
            get { return _baseitem.LogName; }
        }

        public override Message Message
        {
            get { return _baseitem.Message; }
        }

        /// <summary>
        /// Read from the current item, so after a morph this follows the new item rather than the
        /// value passed to the base constructor.
        /// </summary>
        public override string UniqueIdentifier
        {
            get { return _baseitem.UniqueIdentifier; }
        }

        private void DetailsReceived(ICommunicationObject sender)
        {
            DetailsRetrieved();
        }

        private void RequeueItem(bool priority)
        {
            if (priority)
                ReQueuePriority();
            else
                ReQueue();
        }

        /// <summary>
        /// Moves the hooks to the new item so that a further morph raised by it reaches this
        /// wrapper again.
        /// </summary>
        private void MorphItem(SyncObject newitem, Message initialmsg)
        {
            _baseitem.OnMorphItem -= new MorphItemDelegate(MorphItem);
            _baseitem.OnDetailsRetrieved -= new DetailRetrievedDelegate(DetailsReceived);

            newitem.OnMorphItem += new MorphItemDelegate(MorphItem);
            newitem.OnDetailsRetrieved += new DetailRetrievedDelegate(DetailsReceived);

            // ShiftEvents must run on the old item before the field is overwritten, because the
            // wrapper holds no other reference to it.
            _baseitem.ShiftEvents(newitem);
            _baseitem = newitem;
            _newmsg = initialmsg;

            _morphed = true;
        }

        /// <summary>
        /// If A morphs to B with m2 during A's completion, the loop completes B with m2, and again
        /// for C if B morphs. A morph raised at another time leaves the flag set, so the next call
        /// here also replays the stored message. The result is the last item's.
        /// </summary>
        public override bool TransmissionComplete(Message msg)
        {
            bool response = _baseitem.TransmissionComplete(msg);
            while (_morphed)
            {
                _morphed = false;
                response = _baseitem.TransmissionComplete(_newmsg);
            }
            return response;
        }

        public override void TransmissionFail(FailureReason reason, string message)
        {
            _baseitem.TransmissionFail(reason, message);
        }

        public override void TransmissionFail(FailureReason reason, string message, bool ThrowException)
        {
            _baseitem.TransmissionFail(reason, message, ThrowException);
        }

        /// <summary>
        /// A wrapper is unwrapped first, so two wrappers around the same item are equal, and a
        /// wrapper equals its bare item.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj is SyncItem) return _baseitem.Equals(((SyncItem)obj)._baseitem);
            return _baseitem.Equals(obj);
        }

        public override int GetHashCode()
        {
            return _baseitem.GetHashCode();
        }

        public override string ToString()
        {
            return _baseitem.ToString();
        }

        /// <summary>
        /// Both copies of the session are updated, since the wrapper's own was taken from the inner
        /// item at construction.
        /// </summary>
        public override void SetUserSession(IUserSession newsession)
        {
            base.SetUserSession(newsession);
            _baseitem.SetUserSession(newsession);
        }
    }
}
