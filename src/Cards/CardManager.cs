/*
 * Turns card readings from an MF reader into new orders on tables, using a table-to-card mapping
 * stored as JSON in the plugin data directory. On construction it either writes a blank mapping
 * built from the restaurant's sections and asks staff to fill it, or loads the existing file. A
 * loaded file is merged with the current halls and tables and then saved back. A button on the
 * closed-order screen repeats that load and merge. Each reading is cut down to the text between
 * brackets and looked up in the mapping. When the table has no open order, a background task
 * creates an order with one guest and the hall's default tariff product.
 */
using LormeDor.iiko.Front.HT;
using LormeDor.iiko.Front.Tariffing.Models;
using Resto.Front.Api;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization.Sections;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Disposables;
using System.Threading.Tasks;
using Newtonsoft.Json;
using LormeDor.iiko.Front.Tariffing.Properties;

namespace LormeDor.iiko.Front.Tariffing.Cards
{
    public class CardManager : IDisposable
    {
        /// <summary>
        /// Holds the TableCardModel as indented JSON; staff are told to fill in the card data in
        /// this file.
        /// </summary>
        private readonly string _filePath =
            Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), "CardNumers.json");

        /// <summary>
        /// Owns the closed-order-screen button registration and is disposed in Dispose.
        /// </summary>
        private readonly CompositeDisposable _subs;

        private TableCardModel _cardModel;

        public TableCardModel CardModel => _cardModel;

        public bool IsFinishHandleCard { get; private set; }

        public bool IsSettingCardModeOn { get; private set; } = false;

        private KeyFoundHandler _handler;

        private readonly MFReader _entranceReader;

        public CardManager()
        {
            _subs = new CompositeDisposable();
            _handler += CardHandler;
            if (!File.Exists(_filePath))
            {
                // In the blank config every section becomes a hall and every table keeps its
                // number and id with an empty card track; the last Hall argument is Guid.Empty.
                var cardConfigEmpty = new TableCardModel(PluginContext.Operations.GetRestaurantSections().Select(s =>
                    new Hall(s.Id, s.Name, s.Tables.Select(t => new Table(t.Number, "", t.Id)).ToList(), Guid.Empty)).ToList());
                PluginContext.Operations.AddNotificationMessage("Заполните конфиг столов - " + _filePath, "Tariffing");
                PluginContext.Log.Info("Fill tables in config - " + _filePath);
                SaveToFile(cardConfigEmpty);
            }
            else
            {
                InitCardConfig();
            }

            _subs.Add(
                PluginContext.Operations.AddButtonToClosedOrderScreen("Синхронизировать конфиг карт",
                    _ => {
                        SyncCard();
                    }));

            // The reader receives the handler delegate and the port from the plugin settings.
            _entranceReader = new MFReader(Settings.Default.MfReaderPort, _handler);
        }
        public void CardHandler()
        {
            CardHandler("T1234");
        }
        private void CardHandler(string card)
        {
            // Readings may end with CR/LF. A reading containing "no card" in any letter case is
            // ignored.
            card = card.Trim('\r', '\n');
            if (card.ToLower().Contains("no card"))
            {
                PluginContext.Log.Info("Card is empty");
                return;
            }

            try
            {
                // Keeps only the text between the first '[' and the first ']'. For "xx[ABC123]"
                // the start is 3 and the length is 9 - 2 - 1 = 6, giving "ABC123". When ']' is
                // missing or comes before '[', the length is negative, Substring throws, and the
                // reading is dropped silently.
                card = card.Substring(card.IndexOf("[") + 1, card.IndexOf("]") - card.IndexOf("[") - 1);
            }
            catch (Exception)
            {
                return;
            }

            PluginContext.Log.Info($"Pure card - |{card}|");
            // Lookup and order creation run off the calling thread; nothing awaits the task, so
            // exceptions there are only logged.
            Task.Run(() =>
            {
                try
                {
                    PluginContext.Log.Info("Try creating order");
                    IsFinishHandleCard = false;
                    var tableIdNullable = CardModel.GetTableIdByCard(card);
                    if (tableIdNullable != null)
                    {
                        // A known card on a busy table only raises a warning naming that table. An
                        // unknown card raises an error message.
                        if (IsTableFree(tableIdNullable.Value))
                        {
                            CreateOrder(tableIdNullable.Value, card);
                        }
                        else
                        {
                            PluginContext.Operations.AddWarningMessage(
                                $"На данную карту уже заведен столик #{PluginContext.Operations.GetTableById(tableIdNullable.Value).Number}",
                                "Тарификация");
                            PluginContext.Log.Info("This card is in use");
                        }
                    }
                    else
                    {
                        PluginContext.Operations.AddErrorMessage("Неверная карта!", "Тарификация");
                        PluginContext.Log.Info("Incorrect card");
                    }
                }
                catch (Exception e)
                {
                    PluginContext.Log.Error($"Task.Run(() error:\n{e}");
                }
            });
        }

        private bool IsTableFree(Guid tableId)
        {
            // A table is busy when any order in status New or Bill lists it among its tables;
            // orders in other statuses do not block it.
            return !PluginContext.Operations.GetOrders(false, false)
            .Where(order => order.Status == OrderStatus.Bill
                            || order.Status == OrderStatus.New)
            .Any(or => or.Tables.Any(table => table.Id == tableId));
        }

        private void CreateOrder(Guid tableId, string card)
        {
            try
            {
                PluginContext.Log.Info(new string('*', 40));
                var productId = CardModel.GetTariffByCard(card);
                var editSession = PluginContext.Operations.CreateEditSession();
                var table = PluginContext.Operations.GetTableById(tableId);
                // All steps are staged in one edit session and take effect only at SubmitChanges.
                var stub = editSession.CreateOrder(new List<ITable>() { table }, null);
                var guestName = "Гость card";
                var guestItemStub = editSession.AddOrderGuest(guestName, stub);
                editSession.ChangeOrderOriginName("Card order", stub);
                IProduct product = null;
                // Guid.Empty means the hall has no default tariff, so the order is created without
                // a product item.
                if (productId != Guid.Empty)
                {
                    product = PluginContext.Operations.GetProductById(productId);
                    editSession.AddOrderProductItem(1, product, stub, guestItemStub, null);
                }
                var order = PluginContext.Operations.SubmitChanges(PluginContext.Operations.GetCredentials(), editSession).Get(stub);
                // The submitted order is read back through the stub. The guest id is found by the
                // fixed guest name and is only used in the log.
                var guestId = order.Guests.First(x => x.Name == guestName).Id;
                var tariffName = string.Empty;
                var tariffDesc = string.Empty;
                if (productId != Guid.Empty)
                {
                    // This lookup only feeds the log text. First throws if no item has the
                    // product, and the catch below logs that.
                    var item = order.Items.OfType<IOrderProductItem>().First(x => x.Product.Id == productId);
                    tariffName = " с тарифом '" + product.Name + "'";
                    tariffDesc = $"with tariff '{product.Name}'({productId}) item '{item.Id}'";

                }
                else
                {
                    tariffDesc = "without tariff";
                }

                PluginContext.Operations.AddNotificationMessage(
                    $"Создан заказ #{order.Number} на столике #{table.Number}{tariffName}",
                    "TarifficPlugin");
                PluginContext.Log.Info(
                    $"Created order #{order.Number}({order.Id}) on table #{table.Number} {tariffDesc} for guest'{guestId}'");
                PluginContext.Log.Info(new string('*', 40));
            }
            catch (Exception e)
            {
                PluginContext.Log.Error($"CreateOrder error:\n{e}");
            }
        }

        private void SyncCard()
        {
            InitCardConfig();
        }

        /// <summary>
        /// Reads the file, merges it with the live restaurant layout and writes it back, so newly
        /// added halls and tables appear in the file for staff to fill. If reading or parsing
        /// fails, _cardModel keeps its previous value and staff get a notification.
        /// </summary>
        private void InitCardConfig()
        {
            try
            {
                var data = File.ReadAllText(_filePath);
                _cardModel = JsonConvert.DeserializeObject<TableCardModel>(data);

                UpdateTableCardModel();

                SaveToFile(_cardModel);
            }
            catch (Exception e)
            {
                PluginContext.Operations.AddNotificationMessage("Ошибка чтения - " + _filePath, "Tariffing");
                PluginContext.Log.Error($"InitCardConfig error:\n{e}");
            }
        }

        private void UpdateTableCardModel()
        {
            // Builds the live layout in the same shape as the blank config; it is used only as the
            // source to merge from.
            var iikoTableCardModel = new TableCardModel(PluginContext.Operations.GetRestaurantSections().Select(s =>
                    new Hall(s.Id, s.Name,
                        s.Tables.Select(t => new Table(t.Number, "", t.Id)).ToList(), Guid.Empty)).ToList());

            foreach (var iikoHall in iikoTableCardModel.Halls)
            {
                // A config hall matches by id first, then by name if it has no id yet. Unmatched
                // live halls are appended, and config halls with no live counterpart stay in the
                // model.
                var hall = _cardModel.Halls.FirstOrDefault(x => x.HallGuid == iikoHall.HallGuid);
                if (hall == null)
                {
                    hall = _cardModel.Halls.FirstOrDefault(x => x.Name == iikoHall.Name && x.HallGuid == Guid.Empty);
                    if (hall == null)
                    {
                        _cardModel.Halls.Add(iikoHall);
                        continue;
                    }
                }
                if (hall == null)
                {
                    _cardModel.Halls.Add(iikoHall);
                }
                else
                {
                    UpdateHall(hall, iikoHall);
                }
            }
        }

        private void UpdateHall(Hall hall, Hall iikoHall)
        {
            hall.Name = iikoHall.Name;
            hall.HallGuid = iikoHall.HallGuid;
            if (iikoHall.Tables == null)
            {
                return;
            }
            // Tables match the same way: by id, otherwise by number among tables whose id is still
            // empty. For example, config table 5 with no id and card "ABC" meets live table 5 with
            // id G; it takes id G and keeps "ABC". Unmatched live tables are appended with an
            // empty card track.
            foreach (var iikoTable in iikoHall.Tables)
            {
                var table = hall.Tables.FirstOrDefault(x => x.TableGuid == iikoTable.TableGuid);
                if (table == null)
                {
                    table = hall.Tables.FirstOrDefault(x => x.Number == iikoTable.Number && x.TableGuid == Guid.Empty);
                    if (table == null)
                    {
                        hall.Tables.Add(iikoTable);
                        continue;
                    }
                }
                else if (table.TableGuid != iikoTable.TableGuid)
                {
                    hall.Tables.Add(iikoTable);
                    continue;
                }
                // Only the number and id are overwritten, so card tracks entered in the file
                // survive.
                table.Number = iikoTable.Number;
                table.TableGuid = iikoTable.TableGuid;
            }
        }

        private void SaveToFile(TableCardModel tableCardModel)
        {
            // Overwrites the whole file, so any manual formatting is replaced by indented JSON.
            var data = JsonConvert.SerializeObject(tableCardModel, Formatting.Indented);

            File.WriteAllText(_filePath, data);
        }

        public void Dispose()
        {
            // Detaches CardHandler from the handler field and disposes the button registration.
            _handler -= CardHandler;
            _subs.Dispose();
        }

    }
}
