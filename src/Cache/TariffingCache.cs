/*
 * Keeps, per order id, a list of tariff entries (guest, tariff, minute count and a date string) in
 * a SerializableCache built on a JSON file in the plugin's data storage directory. The constructor
 * loads that file when it exists. If loading throws, it deletes the file and starts an empty cache
 * on the same path. Callers add or replace entries with AddOrUpdate, advance every entry of an
 * order by one minute with AddMinute, and remove orders with Delete. The whole cache is cleared
 * when the cafe session closes, through a notification subscription that Dispose ends.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Get.Common.Cache;
using Newtonsoft.Json;
using Resto.Front.Api;
using Resto.Front.Api.UI;

namespace LormeDor.iiko.Front.Tariffing.Cache
{
    /// <summary>
    /// A value type, so an entry held in a list can't be changed in place; AddMinute and Update
    /// replace entries instead of editing them.
    /// </summary>
    public struct TariffItem
    {
        public Guid GuestID { get; set; }
        public Guid TariffGuid { get; set; }
        public int MinutesCount { get; set; }
        /// <summary>
        /// Kept as text; the cache code never reads it, and AddMinute only copies it forward
        /// unchanged.
        /// </summary>
        public string DateTime { get; set; }

    }
    public class TariffingCache: IDisposable
    {
        private const string _fileName = "tariffingcache.json";
        private readonly string _cacheFilePath = Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), _fileName);

        /// <summary>
        /// Maps an order id to that order's tariff entries.
        /// </summary>
        private readonly SerializableCache<Guid, List<TariffItem>> _dictionary;

        private readonly IDisposable _subscription;

        public TariffingCache()
        {
            PluginContext.Log.Info("TariffingCache constructed");
            if (File.Exists(_cacheFilePath))
            {
                try
                {
                    PluginContext.Log.Info("Loading rate cache from " + _cacheFilePath + "...");
                    _dictionary = new SerializableCache<Guid, List<TariffItem>>(_cacheFilePath);
                    foreach (var item in _dictionary.KeyValuePair) 
                    {
                        PluginContext.Log.Info($"{item.Key} - Count: {item.Value.Count} ");
                    }
                }
                catch (Exception exc)
                {
                    PluginContext.Log.Error(exc.ToString());
                    // A file that fails to load is deleted before a fresh cache is created on the
                    // same path, so its unreadable content is discarded.
                    File.Delete(_cacheFilePath);
                    _dictionary = new SerializableCache<Guid, List<TariffItem>>(_cacheFilePath);
                }
            }
            else
            {
                _dictionary = new SerializableCache<Guid, List<TariffItem>>(_cacheFilePath);
            }

            // The tuple holds a receipt printer and a view manager; neither is used, and the event
            // only triggers Clear.
            _subscription = PluginContext.Notifications.CafeSessionClosing.Subscribe(
                x => ClearOnCafeClosing(x.Item1, x.Item2));

            PluginContext.Log.Info("TariffingCache constructed");
        }

        public void Dispose()
        {
            _subscription.Dispose();
        }

        public bool Contains(Guid orderId) => _dictionary.Contains(orderId);
        /// <summary>
        /// True only when the order is cached and already has an entry with the same guest and
        /// tariff; minutes and date play no part in the match.
        /// </summary>
        public bool ContainsItem(Guid orderId, TariffItem item) => Contains(orderId) && _dictionary.KeyValuePair[orderId].Any(i => i.GuestID == item.GuestID && i.TariffGuid == item.TariffGuid);

        public void Delete(Guid orderId)
        {
            if (Contains(orderId))
            {
                // The number is read through TryGetOrderById and ?., so it logs blank when the
                // order can't be found.
                PluginContext.Log.Info($"Removed order #{PluginContext.Operations.TryGetOrderById(orderId)?.Number} from cache");
                _dictionary.Delete(orderId);
            }
        }

        public void AddMinute(Guid orderId)
        {
            if (Contains(orderId))
            {
                // Every entry of the order gets MinutesCount + 1, so entries at 4 and 10 become 5
                // and 11; the list is rebuilt because the entries are structs.
                var newList = _dictionary.KeyValuePair[orderId].Select(i => new TariffItem()
                {
                    GuestID = i.GuestID,
                    TariffGuid = i.TariffGuid,
                    MinutesCount = i.MinutesCount + 1,
                    DateTime = i.DateTime
                }).ToList();
                _dictionary.KeyValuePair[orderId] = newList;
            }
        }

        /// <summary>
        /// A new order starts with a one-entry list; an existing order goes through Update, which
        /// keeps at most one entry per guest and tariff pair.
        /// </summary>
        public void AddOrUpdate(Guid orderId, TariffItem item)
        {
            if (Contains(orderId))
            {
                Update(orderId, item);
            }
            else
            {
                Add(orderId, item);
            }
        }



        private void Add(Guid orderId, TariffItem item)
        {
            _dictionary.AddOrUpdate(orderId, new List<TariffItem> { item });
            PluginContext.Log.Info($"Added order #{PluginContext.Operations.TryGetOrderById(orderId)?.Number} to cache");
        }

        private void Update(Guid orderId, TariffItem item)
        {
            // An existing entry for the same guest and tariff is removed first, so re-adding with
            // 7 minutes replaces the old 6-minute entry instead of duplicating it; the new entry
            // goes to the end of the list.
            if (_dictionary.KeyValuePair[orderId].Any(i => i.GuestID == item.GuestID && i.TariffGuid == item.TariffGuid))
            {
                var oldOrder = _dictionary.KeyValuePair[orderId]
                .First(i => i.GuestID == item.GuestID && i.TariffGuid == item.TariffGuid);
                _dictionary.KeyValuePair[orderId].Remove(oldOrder);
            }
            

            _dictionary.KeyValuePair[orderId].Add(item);
            // The edited list is passed back to AddOrUpdate after the changes are made to it.
            _dictionary.AddOrUpdate(orderId, _dictionary.KeyValuePair[orderId]);
            
        }


        public List<Guid> GetAllOrders() => _dictionary.KeyValuePair.Select(i =>  i.Key).ToList();
        /// <summary>
        /// Returns null, not an empty list, for an order that isn't cached.
        /// </summary>
        public List<TariffItem> GetAllItems(Guid orderId)
        {
            if (Contains(orderId))
            {
                return _dictionary.KeyValuePair[orderId];
            }
            return null;
        }

        private void ClearOnCafeClosing(IReceiptPrinter printer, IViewManager viewManager)
        {
            Clear();
        }

        private void Clear()
        {
            _dictionary.Clear();
        }
    }
}
