/*
 * Loads the tariff configuration by reading two JSON relation files from the plugin data storage
 * directory and matching their GUIDs against the front's active products. It exposes the resulting
 * tariff and penalty product lists, the tariff-to-penalty map, the minutes per tariff, and the
 * single and hold tariff sets. All work happens in the constructor, in a fixed order: the relation
 * maps are filled first, then penalties and tariffs are resolved as products, then hold tariffs
 * are derived and the configuration is validated. Every failure ends in an exception, so a
 * constructed instance has at least one tariff.
 */
using Resto.Front.Api;
using Resto.Front.Api.Data.Assortment;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Resto.Front.Api.Data.Organization.Sections;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using LormeDor.iiko.Front.Tariffing.Models;
using Newtonsoft.Json;

namespace LormeDor.iiko.Front.Tariffing
{
    public class TariffLoader
    {
        /// <summary>
        /// Products whose ids are keys of the penalty relation; those without a time entry are
        /// removed again in InitiateTariffs.
        /// </summary>
        private readonly List<IProduct> _tariffs;
        /// <summary>
        /// Products resolved from the penalty GUIDs (the relation values); a penalty shared by
        /// several tariffs appears once.
        /// </summary>
        private readonly List<IProduct> _penaltys;
        /// <summary>
        /// Maps a tariff GUID to its penalty GUID; a tariff GUID repeated in the file makes
        /// Dictionary.Add throw ArgumentException, which none of the constructor's catch blocks
        /// handles.
        /// </summary>
        private readonly Dictionary<Guid, Guid> _tariffsPenaltyRelation;
        private readonly Dictionary<Guid, int> _tariffsTimeRelation;
        /// <summary>
        /// Filled from entries flagged IsSingle in the time relation file.
        /// </summary>
        private HashSet<Guid> _singleTarif;
        /// <summary>
        /// Derived in the constructor from the penalty relation, not read from a file.
        /// </summary>
        private HashSet<Guid> _holdTarif;

        /// <summary>
        /// Bare file names, resolved against the data storage directory by LoadRelations.
        /// </summary>
        private const string _tariffsTimeRelationFileName = "tariffTimeRelations.json";
        private const string _tariffsPenaltyRelationFileName = "tariffPenaltyRelations.json";

        public TariffLoader()
        {
            _tariffs = new List<IProduct>();
            _penaltys = new List<IProduct>();
            _tariffsPenaltyRelation = new Dictionary<Guid, Guid>();
            _tariffsTimeRelation = new Dictionary<Guid, int>();

            _singleTarif = new HashSet<Guid>();
            _holdTarif = new HashSet<Guid>();

            // The relations must be loaded before the products, because the GUID sets come from
            // the penalty map. Penalties must also be resolved before tariffs, because
            // InitiateTariffs looks each tariff's penalty up in _penaltys.
            try
            {
                PrintAllActiveProductsInLog();
                InitiatePenaltyTariffRelation();
                InitiateTariffTimeRelation();

                // Both sets drop duplicates; for example, two tariffs sharing one penalty give a
                // single penalty GUID.
                var tarifGuids = new HashSet<Guid>(_tariffsPenaltyRelation.Select(x => x.Key));
                var penaltyGuids = new HashSet<Guid>(_tariffsPenaltyRelation.Select(x => x.Value));

                //убираем пенальти которая не занесена в конфигурационный файл
                InitiatePenaltys(penaltyGuids);

                InitiateTariffs(tarifGuids);

                //Автоматически заполняем множество базовых тарифов для авторевизии
                foreach (var item in _tariffsPenaltyRelation)
                {
                    // A key counts as a hold tariff when no entry uses it as its penalty. Example:
                    // with A→B and B→C, A is added, B is skipped because it is A's penalty, and C
                    // is never checked because it is not a key.
                    if (!_tariffsPenaltyRelation.ContainsValue(item.Key))
                    {
                        _holdTarif.Add(item.Key);
                    }
                }
            }
            catch (FileNotFoundException ex)
            {
                // When either relation file is missing, each file that does not yet exist is
                // written as a one-element list built from Guid.Empty values. An existing file is
                // left untouched, and the exception is rethrown so construction still fails.
                PluginContext.Log.Error("Plugin didn't find one or more relation files. Check the storage of plugin.");
                PluginContext.Operations.AddErrorMessage("Плагин тарификации не настроен и будет выключен!", "Tariffing");
                var tariffPenaltyRelation = new TariffPenaltyRelation()
                {
                    PenaltyGuid = Guid.Empty,
                    TariffGuid = Guid.Empty
                };
                // Newtonsoft honours the DataContract/DataMember attributes and keeps the property
                // names, so the DataContractJsonSerializer in LoadRelations can read this file
                // back.
                string jsonP = JsonConvert.SerializeObject(new List<TariffPenaltyRelation> { tariffPenaltyRelation }, Formatting.Indented);
                var pathP = Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), _tariffsPenaltyRelationFileName);
                PluginContext.Log.Warn(pathP);
                if (!File.Exists(pathP))
                {
                    File.WriteAllText(pathP, jsonP);
                }
                var tariffTimeRelation = new TariffTimeRelation()
                {
                    TariffMinutes = 0,
                    TariffGuid = Guid.Empty,
                    IsSingle = false
                };
                string jsonT = JsonConvert.SerializeObject(new List<TariffTimeRelation> { tariffTimeRelation }, Formatting.Indented);
                var pathT = Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), _tariffsTimeRelationFileName);
                PluginContext.Log.Warn(pathT);
                if (!File.Exists(pathT))
                {
                    File.WriteAllText(pathT, jsonT);
                }
                throw ex;
            }
            catch (SerializationException ex)
            {
                // Raised by DataContractJsonSerializer when a file does not parse as a JSON list
                // of the relation type.
                PluginContext.Log.Error($"Loading relation files failed! May be relation files are incorrect.:\n{ex}");
                throw ex;
            }
            catch (NullReferenceException ex)
            {
                // Raised by InitiateProductCollection when a relation GUID has no matching active
                // product.
                PluginContext.Log.Error($"{ex}");
                throw ex;
            }

            // Runs after the try block because loading can succeed without exceptions yet still
            // leave no usable tariff, for example when no tariff has a time entry.
            if (!IsRightConfig())
            {
                PluginContext.Operations.AddErrorMessage("Плагин тарификации не настроен и будет выключен! Отредактируйте конфигурационные файлы и перезапустите фронт", "Tariffing");
                // SystemException is caught by the TariffingPlugin constructor, which shows a
                // message and rethrows it.
                throw new SystemException("Config error!");
            }
        }

        public List<IProduct> Tariffs => _tariffs;
        public List<IProduct> Penaltys => _penaltys;
        public Dictionary<Guid, Guid> TariffPenaltyRelation => _tariffsPenaltyRelation;
        public HashSet<Guid> SingleTarif => _singleTarif;
        public HashSet<Guid> HoldTarif => _holdTarif;

        public Dictionary<Guid, int> TariffTimeRelation => _tariffsTimeRelation;

        /// <summary>
        /// Returns false when the tariff list is empty or when a remaining tariff has no penalty
        /// entry. The empty case needs its own branch, because the loop alone would return true for
        /// an empty list.
        /// </summary>
        private bool IsRightConfig()
        {
            if (_tariffs.Count > 0)
            {
                foreach (var tariff in _tariffs)
                {
                    if (!_tariffsPenaltyRelation.ContainsKey(tariff.Id))
                    {
                        return false;
                    }
                }
            }
            else
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Writes a single Info entry listing each active product's id and name, one per line.
        /// </summary>
        public void PrintAllActiveProductsInLog()
        {
            var products = PluginContext.Operations.GetActiveProducts();
            var log = "All active products: ";
            foreach (var product in products)
            {
                log += $"\n{product.Id} - {product.Name}";
            }
            PluginContext.Log.Info(log);
        }

        private void InitiatePenaltyTariffRelation()
        {
            // LoadRelations throws FileNotFoundException for an absent file, and the constructor
            // handles it by creating the missing files.
            var relations = LoadRelations<TariffPenaltyRelation>(_tariffsPenaltyRelationFileName);
            foreach (var relation in relations)
            {
                _tariffsPenaltyRelation.Add(relation.TariffGuid, relation.PenaltyGuid);
            }
        }

        private void InitiatePenaltys(HashSet<Guid> guids)
        {
            PluginContext.Log.Info("Initialization penalties...");
            InitiateProductCollection(guids, _penaltys);
            var log = "Founded penalties:";
            var count = 0;
            foreach (var penalty in _penaltys)
            {
                count++;
                log += $"\n{count}. Penalty name:'{penalty.Name}'\tPenalty id:'{penalty.Id}'";
            }
            PluginContext.Log.Info(log);
        }

        /// <summary>
        /// Resolves the tariff products, then checks each one against both maps and logs one
        /// numbered line per tariff. Tariffs without a time entry are collected first and removed
        /// after the loop, because removing them from _tariffs inside the foreach would throw
        /// InvalidOperationException.
        /// </summary>
        private void InitiateTariffs(HashSet<Guid> guids)
        {
            PluginContext.Log.Info("Initialization tariffs...");
            InitiateProductCollection(guids, _tariffs);

            var log = "Founded tariffs:";
            var tarifsToRemove = new List<Guid>();
            var count = 0;
            foreach (var tarif in _tariffs)
            {
                count++;
                var message = $"\n{count}. Tariff name:'{tarif.Name}' id:'{tarif.Id}'";
                //проверяем корректность тарифа
                if (_tariffsPenaltyRelation.TryGetValue(tarif.Id, out Guid penaltyGuid))
                {
                    // InitiatePenaltys has already resolved every relation value or thrown, so
                    // First finds a match here.
                    var penalty = _penaltys.First(x => x.Id == penaltyGuid);
                    message += $"\tPenalty name:'{penalty.Name}'";
                }
                else
                {
                    message += "\tPenalty NOT FOUND - check tariffPenaltyRelations.json.\tTariff removed from list.";
                    tarifsToRemove.Add(tarif.Id);
                    // Skips the time check, and this tariff's message is not appended to the log.
                    continue;
                }

                if (_tariffsTimeRelation.TryGetValue(tarif.Id, out int tariffTime))
                {
                    message += $"\tTariff time:'{tariffTime}'";
                }
                else
                {
                    message += $"\tTariff time NOT FOUND - check tariffTimeRelations.json.\tTariff removed from list.";
                    tarifsToRemove.Add(tarif.Id);
                }
                log += message;
            }
            PluginContext.Log.Info(log);
            foreach (var tarifToRemove in tarifsToRemove)
            {
                _tariffs.Remove(_tariffs.First(x => x.Id == tarifToRemove));
            }
        }

        /// <summary>
        /// Searches the active products for each GUID and appends the product unless the collection
        /// already holds it; the product list is fetched again for every GUID. A GUID with no
        /// active product raises NullReferenceException naming that GUID, and the catch rethrows
        /// any NullReferenceException with the same message, so the first missing GUID stops the
        /// load.
        /// </summary>
        private void InitiateProductCollection(HashSet<Guid> guids, IList<IProduct> collection)
        {
            foreach (var guid in guids)
            {
                try
                {
                    var product = PluginContext.Operations.GetActiveProducts().FirstOrDefault(x => x.Id == guid);
                    if (product == null)
                    {
                        throw new NullReferenceException($"Didn't find this guid in prouct: {guid}");
                    }
                    if (!collection.Contains(product))
                    {
                        collection.Add(product);
                    }
                }
                catch (NullReferenceException)
                {
                    throw new NullReferenceException($"Didn't find this guid in prouct: {guid}");
                }
            }
        }

        /// <summary>
        /// Adds each entry's minutes and marks the IsSingle entries. A repeated tariff GUID makes
        /// Dictionary.Add throw ArgumentException.
        /// </summary>
        private void InitiateTariffTimeRelation()
        {
            var relations = LoadRelations<TariffTimeRelation>(_tariffsTimeRelationFileName);

            foreach (var relation in relations)
            {
                _tariffsTimeRelation.Add(relation.TariffGuid, relation.TariffMinutes);
                if (relation.IsSingle)
                {
                    _singleTarif.Add(relation.TariffGuid);
                }
            }
        }

        /// <summary>
        /// Opens the file read-only and deserializes it as a JSON array of T; the using block
        /// closes the stream even when reading fails. FileMode.Open throws FileNotFoundException
        /// when the file is missing.
        /// </summary>
        public static List<T> LoadRelations<T>(string fileName)
        {
            var serializer = new DataContractJsonSerializer(typeof(List<T>));
            var jsonPath = Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), fileName);
            PluginContext.Log.Info("Load file... " + jsonPath);
            using (var stream = new FileStream(jsonPath, FileMode.Open, FileAccess.Read))
            {
                return serializer.ReadObject(stream) as List<T>;
            }
        }
    }
}
