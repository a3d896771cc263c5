/*
 * Holds VNDataStore wrappers for the stores of a library CMqDataStoreCollection and finds them by
 * type code. The stores are wrapped once in the constructor, so the list does not follow later
 * changes to the library collection.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using MqDBTools404;
using MqUtilsNET;

namespace CyneZo
{
    public class VNDataStoreCollection : IEnumerable
    {
        private List<VNDataStore> _dataStores;

        /// <summary>
        /// Pairs the keys array with the items array by position; the key values only set how many
        /// items are wrapped. An error is logged as a warning and leaves the stores wrapped so far.
        /// </summary>
        public VNDataStoreCollection(CMqDataStoreCollection mqDataStores)
        {
            try
            {
                _dataStores = new List<VNDataStore>();

                int tmpIndex = 0;
                Array itemsSAFEARRAY = mqDataStores.ItemsArray();
                Array keysSAFEARRAY = mqDataStores.Keys();
                foreach (int tmpID in keysSAFEARRAY)
                {
                    CMqDataStore ds = (CMqDataStore)itemsSAFEARRAY.GetValue(tmpIndex);
                    VNDataStore vndatastore = new VNDataStore(ds);
                    _dataStores.Add(vndatastore);
                    tmpIndex++;
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogWarning(ex);
            }
        }

        public VNDataStore Get(VNDataStore.DataStoreType dataStoreID)
        {
            return Get((int)dataStoreID);
        }

        public VNDataStore Get(int dataStoreID)
        {
            // Returns the first store whose ID matches, so a duplicate type is never reached. When
            // none matches, it returns null after logging a warning with the stack and the first
            // store's full name.
            VNDataStore ds = _dataStores.FirstOrDefault(x => x.ID == dataStoreID);
            if (ds == null)
            {
                System.Diagnostics.StackTrace t = new System.Diagnostics.StackTrace();
                MqEventLog.LogWarning("VNDataStoreCollection.Get, No datastore found for id:" + dataStoreID + ", Datastores count:" + _dataStores.Count + ", Stack:" + t);

                if (_dataStores.Count > 0)
                {
                    var firstDS = _dataStores.First();
                    if (firstDS != null)
                    {
                        MqEventLog.LogWarning("VNDataStoreCollection.Get, The first datastore in the collection is:" + firstDS.DatabaseFullName);
                    }
                }
            }
            return ds;
        }

        /// <summary>
        /// Non-generic, so foreach over the collection yields object and callers cast each item to
        /// VNDataStore.
        /// </summary>
        public IEnumerator GetEnumerator()
        {
            return _dataStores.GetEnumerator();
        }

        public int Count
        {
            get { return _dataStores.Count; }
        }

        public VNDataStore FirstOrDefault(Func<VNDataStore,bool> predicate)
        {
            return _dataStores.FirstOrDefault(predicate);
        }
    }
}
