// Stand-in for the remote service (README.md): shares, the address book and file comments, kept
// on the account's Store with the items they belong to.
using System;
using System.Collections.Generic;
using System.Linq;
using Gardalia.Communications;
using Gardalia.Interfaces;
using Gardalia.Objects;

namespace Gardalia.Service
{
    internal partial class Connection
    {
        /// <summary>
        /// The answer to a sharing or comment request, or null for any other request.
        /// </summary>
        private Message Sharing(Message request, Store store)
        {
            switch (request.Code)
            {
                case MessageCode.CreateShare:
                    return CreateShares(store, request.Data.Select(d => new ShareInfo(d)).ToArray());
                case MessageCode.DeleteShare:
                    return DeleteShare(store, new SharedFile(request.Data[0]));
                case MessageCode.GetShareDetails:
                    return new Message(MessageCode.ShareDetails, request.Data.Select(d => store.Find(new SharedFile(d).FileID)).Where(i => i != null && i.Shared).Select(i => i.Share).ToArray());
                case MessageCode.GetShares:
                    long since = Store.Value(new TimeStamp(request.Data[0]).Index), until = request.Data.Length > 1 ? Store.Value(new TimeStamp(request.Data[1]).Index) : store.Counter;
                    return new Message(MessageCode.Shares, store.Items.Values.Where(i => i.Share != null && i.ShareChanged > since && i.ShareChanged <= until).Select(SharedFileOf).ToArray());
                case MessageCode.CreateBusinessShare:
                    return CreateTeamShare(store, new ShareInfo(request.Data[0]), request.Data.Skip(1).Select(d => new AddressBookEntry(d)).ToList());
                case MessageCode.GetShareInfo2:
                    StoredItem teamshared = store.Find(new SharedFile(request.Data[0]).FileID);
                    if (teamshared == null)
                        return new Message(MessageCode.Error);
                    return TeamShare(teamshared.Shared ? teamshared.Share : new ShareDetails(teamshared.File.Id), teamshared.Shared ? teamshared.Members : new List<AddressBookEntry>(), MessageCode.ShareDetails);
                case MessageCode.GetAddressBook:
                    // An address gets the name a team share's member has under it.
                    return new Message(MessageCode.AddressBook, store.AddressBook.Select(a => store.Items.Values.SelectMany(i => i.Members).FirstOrDefault(m => string.Equals(m.EmailAddress, a, StringComparison.OrdinalIgnoreCase)) ?? new AddressBookEntry(string.Empty, string.Empty, a)).ToArray());
                case MessageCode.CreateFileComment:
                    return AddComment(store, new FileComment(request.Data[0]));
                case MessageCode.GetFileComments:
                    StoredItem commented = store.Find(new FileId(request.Data[0]).Id);
                    return commented == null ? new Message(MessageCode.FileNotFound) : new Message(MessageCode.FileComments, commented.Comments.ToArray());
                case MessageCode.RemoveFileComment:
                    StoredItem item = store.Find(new FileId(request.Data[0]).Id);
                    int id = new IntWrapper(request.Data[1]).Value;
                    return item != null && item.Comments.RemoveAll(c => c.Id == id) > 0 ? new Message(MessageCode.Success) : new Message(MessageCode.Error);
            }
            return null;
        }

        private static SharedFile SharedFileOf(StoredItem item)
        {
            return new SharedFile { FileID = item.File.Id, ShareID = item.Share.ShareID, ShareType = item.Share.ShareType, DeletedDate = item.ShareDeleted };
        }

        /// <summary>
        /// Shares each item, or updates its share; an item that is not there or deleted counts as
        /// failed. Addresses are kept in the address book when the sharer asks for it.
        /// </summary>
        private Message CreateShares(Store store, ShareInfo[] shares)
        {
            var shared = new List<SharedFile>();
            foreach (ShareInfo info in shares)
            {
                StoredItem item = store.Find(info.FileId);
                if (item == null || item.Deleted)
                    continue;
                long shareid = item.Shared ? item.Share.ShareID
                    : store.Items.Values.Where(i => i.Share != null).Select(i => i.Share.ShareID).DefaultIfEmpty(0).Max() + 1;
                item.Share = new ShareDetails(item.File.Id) { ShareID = shareid, ShareType = info.ShareType, Permission = info.Permissions, Addresses = info.Addresses ?? new string[0], ShareName = info.ShareName ?? string.Empty };
                item.ShareDeleted = DateTime.MinValue;
                item.ShareChanged = store.Next();
                item.File.ShareId = shareid;
                item.File.ShareType = info.ShareType;
                if (info.StoreAddresses && info.Addresses != null)
                    store.AddressBook.AddRange(info.Addresses.Where(a => !store.AddressBook.Contains(a, StringComparer.OrdinalIgnoreCase)));
                shared.Add(SharedFileOf(item));
            }
            var data = new List<ITransmittable> { new CreateShareResponse(new byte[8]) { ShareCount = shared.Count, FailedFiles = shares.Length - shared.Count } };
            data.AddRange(shared);
            return new Message(MessageCode.ShareCreated, data.ToArray());
        }

        /// <summary>
        /// A team share with its members; an item already shared answers ShareExists.
        /// </summary>
        private Message CreateTeamShare(Store store, ShareInfo info, List<AddressBookEntry> members)
        {
            StoredItem item = store.Find(info.FileId);
            if (item == null || item.Deleted)
                return new Message(MessageCode.Error);
            if (item.Shared)
                return new Message(MessageCode.ShareExists, item.Share);
            CreateShares(store, new[] { info });
            item.Share.Addresses = members.Select(m => m.EmailAddress).ToArray();
            item.Members = members;
            return TeamShare(item.Share, members, MessageCode.ShareCreated);
        }

        /// <summary>
        /// The share, then one account a member.
        /// </summary>
        private static Message TeamShare(ShareDetails share, List<AddressBookEntry> members, MessageCode code)
        {
            var data = new List<ITransmittable> { share };
            data.AddRange(members.Select((m, i) => new Account { Id = i + 1, Username = m.EmailAddress, FirstName = m.FirstName, LastName = m.LastName, Type = AccountType.Standard, Status = AccountStatus.Active }));
            return new Message(code, data.ToArray());
        }

        private static Message DeleteShare(Store store, SharedFile share)
        {
            StoredItem item = store.Find(share.FileID);
            if (item == null || item.Share == null || item.Share.ShareID != share.ShareID)
                return new Message(MessageCode.Error);
            item.ShareDeleted = DateTime.UtcNow;
            item.ShareChanged = store.Next();
            item.File.ShareId = 0;
            item.File.ShareType = ShareType.None;
            return new Message(MessageCode.ShareDeleted, SharedFileOf(item));
        }

        /// <summary>
        /// The comment is kept with its item under the next id, named after the account.
        /// </summary>
        private Message AddComment(Store store, FileComment comment)
        {
            StoredItem item = store.Find(comment.FileId);
            if (item == null)
                return new Message(MessageCode.FileNotFound);
            comment.Id = store.Items.Values.SelectMany(i => i.Comments).Select(c => c.Id).DefaultIfEmpty(0).Max() + 1;
            comment.CommentorId = _account.Id;
            comment.CommentorName = _account.Username;
            comment.CommentDate = DateTime.UtcNow;
            item.Comments.Add(comment);
            return new Message(MessageCode.Success, comment);
        }
    }
}
