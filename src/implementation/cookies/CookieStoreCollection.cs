using System;
using System.Collections.Generic; using System.Linq; using System.Text; using System.Collections;
using System.Diagnostics.CodeAnalysis;
using com.sap.nw.nwbc.util.trace;
using com.sap.nw.nwbc.browser_com.api.cookies;

namespace com.sap.nw.nwbc.browser_com.implementation.cookies
{
    /// <summary>
    /// collection of cookie stores
    /// </summary>
    [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "Returned value is from createInstance from native com")]
    public class CookieStoreCollection : List<ICookieStore>, ICookieStoreCollection
    {
        /// <summary>
        /// add new store
        /// </summary>
        /// <param name="store">new store</param>
        public void AddCookieStore(ICookieStore store)
        {
            // The ID is read before anything else, so a null store throws here.
            using (new Footprint("AddCookieStore", "Name=", store.ID)) {
                // Stores are keyed by ID: an existing store with the same ID is replaced in place
                // and keeps its position, so adding through this method never produces two stores
                // with one ID.
                int idx = FindCookieStore(store.ID);
                if (idx >= 0 && idx < this.Count) {
                    this[idx] = store;
                    Log.Verbose("Replaced CookieStore");
                } else {
                    this.Add(store);
                    Log.Verbose("Added CookieStore :");
                }
            }
        }

        /// <summary>
        /// return the cookie store with the given id
        /// </summary>
        /// <param name="id">store id to find</param>
        /// <returns>cookie store for given id</returns>
        public ICookieStore GetCookieStore(string id)
        {
            int idx = FindCookieStore(id);
            // Returns null, not an exception, when no store has this ID.
            return (idx >= 0 && idx < this.Count) ? this[idx] : null;
        }

        /// <summary>
        /// return the cookie store with the given id
        /// </summary>
        /// <param name="id">store id to find</param>
        /// <returns>cookie store for given id</returns>
        public ICookieStoreInternal GetCookieStoreInternal(string id)
        {
            int idx = FindCookieStore(id);
            // The cast throws InvalidCastException if the found store does not implement
            // ICookieStoreInternal.
            return (idx >= 0 && idx < this.Count) ? (ICookieStoreInternal)this[idx] : null;
        }

        /// <summary>
        /// change the id of one store
        /// </summary>
        /// <param name="oldId">old store id to change</param>
        /// <param name="newId">new id of store</param>
        public Boolean ChangeId(string oldId, string newId)
        {
            int idx = FindCookieStore(oldId);
            if(idx >= 0 && idx < this.Count) {
                // Each cookie carries its store's ID, so the cookies are renamed along with the
                // store to keep them matching. The foreach cast throws if a cookie is not a
                // CookieData.
                this[idx].ID = newId;
                List<ICookieData> list = ((ICookieStoreInternal)this[idx]).GetAllCookies();
                foreach(CookieData cd in list) {
                    cd.ID = newId;
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// get all store items
        /// </summary>
        public List<ICookieStore> Items
        {
            // Returns this collection itself, not a copy, so changes made through Items change the
            // collection.
            get { return this; }
        }

        /// <summary>
        /// return number of stores
        /// </summary>
        int ICookieStoreCollection.Count
        {
            get { return this.Count; }
        }
        /// <summary>
        /// remove the cookie store with the given id
        /// </summary>
        /// <param name="id">store id to remove</param>
        /// <returns></returns>
        new public Boolean Remove(string id)
        {
            int idx = FindCookieStore(id);
            if(idx >= 0 && idx < this.Count) {
                ICookieStore store = this[idx];
                // The argument is an ICookieStore, so this calls the inherited List overload, not
                // this string overload.
                return Remove(store);
            }
            return false;
        }
        /// <summary>
        /// remove all cookie stores
        /// </summary>
        public Boolean RemoveAll()
        {
            int oldCount = Count;
            Clear();
            // True only if at least one store was present before clearing.
            return oldCount != Count;
        }
        /// <summary>
        /// print content of cookies store
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            string s = string.Empty;
            foreach(ICookieStore store in this) {
                // Output is the store ID and a blank line, then one line per cookie.
                s = s + store.ID + "\n\n";
                foreach(CookieData cd in ((ICookieStoreInternal)store).GetAllCookies()) {
                    s = s + cd + "\n";
                }
            }
            return s;
        }

        /// <summary>
        /// Linear, case-sensitive ordinal search. Returns the index of the first matching store, or
        /// -1 if none matches.
        /// </summary>
        private int FindCookieStore(string id)
        {
            int i = 0;
            foreach(ICookieStore cs in this) {
                if(cs.ID == id)
                    return i;
                i++;
            }
            return -1;
        }
    }
}
