// Stand-in for Get.Common.Cache.SerializableCache, an outside library that no registry serves:
// a dictionary kept in a JSON file.
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace Get.Common.Cache
{
    public class SerializableCache<TKey, TValue>
    {
        private readonly string _filePath;

        public SerializableCache(string filePath)
        {
            _filePath = filePath;
            KeyValuePair = File.Exists(filePath)
                ? JsonConvert.DeserializeObject<Dictionary<TKey, TValue>>(File.ReadAllText(filePath))
                : new Dictionary<TKey, TValue>();
        }

        public Dictionary<TKey, TValue> KeyValuePair { get; }

        public bool Contains(TKey key) => KeyValuePair.ContainsKey(key);

        public void AddOrUpdate(TKey key, TValue value)
        {
            KeyValuePair[key] = value;
            Save();
        }

        public void Delete(TKey key)
        {
            KeyValuePair.Remove(key);
            Save();
        }

        public void Clear()
        {
            KeyValuePair.Clear();
            Save();
        }

        private void Save()
        {
            File.WriteAllText(_filePath, JsonConvert.SerializeObject(KeyValuePair, Formatting.Indented));
        }
    }
}
