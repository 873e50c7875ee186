/*
 * Keeps response strings in memory under structured keys, and drops them when told to or when the
 * database says they are out of date. Callers read with Contains and write with Add. Invalidate
 * flags the entries for a store, book or user, and Prune loops in the background re-checking each
 * entry through IsCurrent. All of these share _items under _lock, and an item's Expired flag hides
 * it from Contains until a removal pass takes it out.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Collections.Specialized;

using System.Threading;

using VellevanX.Core.DBContext;
using VellevanX.Core.Logger;
using ServerYB.Model;

namespace ServerYB {
    public class Cache {
        /// <summary>
        /// Built from Global.ConnectionString when the Cache is constructed, so that value must be
        /// set first; IsCurrent runs its queries through it.
        /// </summary>
        private VellevanXDataContext _db = new VellevanXDataContext(Global.ConnectionString);
        private object _lock = new object();
        private List<CacheItem> _items = new List<CacheItem>();

        internal void Add(CacheKey key, string value) {
            var o = new CacheItem
                {
                    Key = key,
                    LastAccess = DateTime.Now,
                    Data = value
                };
            lock (_lock)
                _items.Add(o);
        }
        internal bool Contains(CacheKey key, out string value) {
            value = null;
            // The lock spans the whole loop. The first unexpired item whose key equals the given
            // one wins; Equals binds to the CacheKey overload here, so IDs and AsOf play no part
            // in the match.
            lock (_lock)
            foreach (var item in _items) {
                if (!item.Expired && item.Key.Equals(key)) {
                    value = item.Data;
                    return true;
                }
            }
            return false;
        }

        public Cache Invalidate(Guid storeID, long bookID = 0) {
            CacheItem c = null;
            lock (_lock)
            for (var i = 0; i < _items.Count; i++) {
                c = _items[i];

                // With the default bookID of 0 the book test is always false, so only the store
                // counts, and an empty Guid matches nothing. The |= keeps flags set earlier.
                c.Expired |= c.Key.Matches(storeID) || c.Key.Matches(bookID);
            }
            // Removal is a separate locked step, so it also takes out items flagged earlier, for
            // example by Prune.
            lock (_lock)
                _items.RemoveAll(i => i.Expired);
            return this;
        }
        public Cache Invalidate(string userID) {
            CacheItem c = null;
            lock (_lock)
            for (var i = 0; i < _items.Count; i++) {
                c = _items[i];

                // A null or empty userID flags nothing.
                c.Expired |= c.Key.Matches(userID);
            }
            lock (_lock)
                _items.RemoveAll(i => i.Expired);
            return this;
        }
        /// <summary>
        /// Never returns. Each pass waits 20 seconds, snapshots the list under the lock, then
        /// checks the items outside the lock with a 1-second pause after each. A pass over 30 items
        /// therefore takes at least 50 seconds, and no database query holds _lock.
        /// </summary>
        public void Prune() {
            bool? current;
            CacheItem c = null;
            CacheItem[] items;
            while (true) {
                current = default(bool?);
                Thread.Sleep(TimeSpan.FromSeconds(20));
                lock (_lock)
                    items = _items.ToArray();
                for (var i = 0; i < items.Length; i++) {
                    c = items[i];
                    try {
                        current = IsCurrent(c.Key);
                        // A null answer counts as expired, just like false. If the check throws,
                        // the error is logged and the item keeps its current flag.
                        c.Expired |= !current.HasValue || !current.Value;
                    }
                    catch (Exception e) {
                        Logger.SystemEventLog.WriteException("Yearbook Server, Version 0.1.0", e);
                    }
                    Thread.Sleep(TimeSpan.FromSeconds(1));
                }
                lock (_lock)
                    _items.RemoveAll(i => i.Expired);
            }
        }
        /// <summary>
        /// Returns false without any query when AsOf or the ID its basis needs is unset, for
        /// example a Book key with BookID 0. Returns null when the basis or segment matches no
        /// case.
        /// </summary>
        bool? IsCurrent(CacheKey key) {
            if (key.AsOf.Equals(DateTime.MinValue)) return false;
            switch (key.Basis) {
                case CacheBasis.Store: {
                        if (key.StoreID.Equals(Guid.Empty)) return false;
                        switch (key.Segment) {
                            case CacheSegment.Common: return _db.IsBookDataCurrentForStore(key.StoreID, key.AsOf);
                            case CacheSegment.Personal: return _db.IsBookPersonalizationCurrentForStore(key.StoreID, key.AsOf);
                            case CacheSegment.Management: return _db.IsBookManagementCurrentForStore(key.StoreID, key.AsOf);
                        }
                    }
                    break;
                case CacheBasis.Book: {
                        if (!(key.BookID > 0)) return false;
                        switch (key.Segment) {
                            case CacheSegment.Common: return _db.IsBookDataCurrentForID(key.BookID, key.AsOf);
                            case CacheSegment.Personal: return _db.IsBookPersonalizationCurrentForID(key.BookID, key.AsOf);
                            case CacheSegment.Management: return _db.IsBookManagementCurrentForID(key.BookID, key.AsOf);
                        }
                    }
                    break;
                case CacheBasis.User: {
                        if (string.IsNullOrEmpty(key.UserID)) return false;
                        switch (key.Segment) {
                            case CacheSegment.Common: return _db.IsBookDataCurrentForUser(key.UserID, key.AsOf);
                            case CacheSegment.Personal: return _db.IsBookPersonalizationCurrentForUser(key.UserID, key.AsOf);
                            case CacheSegment.Management: return _db.IsBookManagementCurrentForUser(key.UserID, key.AsOf);
                        }
                    }
                    break;
            }
            return null;
        }
    }
    public class CacheItem {
        public CacheKey Key { get; set; }
        public DateTime LastAccess { get; set; }
        public TimeSpan Duration { get; set; }
        public string Data { get; set; }
        public bool Expired { get; set; }
    }
    public class CacheKey {
        public NameValueCollection Parameters { get; set; }
        public Guid StoreID { get; set; }
        public string UserID { get; set; }
        public long BookID { get; set; }
        public DateTime AsOf { get; set; }
        public CacheSegment Segment { get; set; }
        public CacheBasis Basis { get; set; }
        /// <summary>
        /// &amp;&amp; binds tighter than ||, so a key is empty when AsOf is unset, or when the
        /// store, user and book IDs are all unset.
        /// </summary>
        public bool IsEmpty {
            get {
                return AsOf.Equals(DateTime.MinValue) || StoreID.Equals(Guid.Empty) && string.IsNullOrEmpty(UserID) && BookID == 0;
            }
        }

        public CacheKey(CacheBasis basis, NameValueCollection c) {
            Basis = basis;
            Parameters = c;
        }
        /// <summary>
        /// Sets AsOf and only the ID that its Basis uses; a null storeID becomes Guid.Empty. The
        /// StoreDetail overload has no Book case.
        /// </summary>
        public void From(SegmentedResult r) {
            AsOf = r.asOf;
            switch (Basis) {
                case CacheBasis.Book: {
                        BookID = r.projectPK;
                    }
                    break;
                case CacheBasis.Store: {
                        StoreID = r.storeID.HasValue ? r.storeID.Value : Guid.Empty;
                    }
                    break;
                case CacheBasis.User: {
                        UserID = r.storeOwnerID;
                    }
                    break;
            }
        }
        public void From(StoreDetail r) {
            AsOf = r.asOf;
            switch (Basis) {
                case CacheBasis.Store: {
                        StoreID = r.id;
                    }
                    break;
                case CacheBasis.User: {
                        UserID = r.ownerID;
                    }
                    break;
            }
        }
        /// <summary>
        /// Every name in Parameters must appear in passed with an equal value. Extra names in
        /// passed are ignored, and a null on either side gives false. For example, Parameters {a=1}
        /// matches {a=1,b=2} but not {a=2}.
        /// </summary>
        public bool Matches(NameValueCollection passed) {
            if (passed != null && Parameters != null) {
                foreach (string key in Parameters.AllKeys) {
                    if (!passed.AllKeys.Contains(key)
                            || Parameters[key] != passed[key])
                        return false;
                }
                return true;
            }
            return false;
        }
        public bool Matches(Guid storeID) {
            return !storeID.Equals(Guid.Empty) && storeID.Equals(StoreID);
        }
        public bool Matches(long bookID) {
            return bookID > 0 && bookID == BookID;
        }
        public bool Matches(string userID) {
            return !string.IsNullOrEmpty(userID) && userID == UserID;
        }
        public CacheKey For(CacheSegment s) {
            return new CacheKey(Basis, Parameters.Copy()) {
                AsOf = AsOf,
                BookID = BookID,
                StoreID = StoreID,
                UserID = UserID,
                Segment = s
            };
        }
        /// <summary>
        /// Adds c's entries into this key's own Parameters before building the new key, so this key
        /// changes too. Add appends to an existing name, so a=1 plus a=2 reads "1,2".
        /// </summary>
        public CacheKey For(CacheSegment s, NameValueCollection c) {
            foreach (string key in c.AllKeys) {
                Parameters.Add(key, c[key]);
            }
            return For(s);
        }
        public bool Equals(CacheKey other) {
            return Segment == other.Segment && Parameters.SameAs(other.Parameters);
        }
    }
}
