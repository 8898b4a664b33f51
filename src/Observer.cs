/*
 * Watches front-office order events to start time-based tariffs and bill the time that runs past
 * them. OnOrderChanged records each saved tariff item per guest in the shared static cache with
 * its start time, and it turns the table light on through the optional pipe. Closed, deleted or
 * billed orders are dropped from the cache. ProcessAllOrders walks every cached order and, through
 * ProcessingOrder, turns minutes beyond the paid time into penalty items. It skips the order that
 * OnScreenChanged reports as open on screen. Going to payment turns the light off and runs the
 * same calculation once, using the operation service that comes with the navigation.
 */
using LormeDor.iiko.Front.Tariffing.Cache;
using Newtonsoft.Json;
using Resto.Front.Api;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Screens;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.Extensions;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.IO.Pipes;
using LormeDor.iiko.Front.Tariffing.PipeDto;
using System.Text;

namespace LormeDor.iiko.Front.Tariffing
{
    public class Observer : IDisposable
    {
        /// <summary>
        /// Supplies the lookups this class reads: Tariffs, Penaltys, TariffTimeRelation (minutes
        /// per period for a product), TariffPenaltyRelation (tariff product to penalty product),
        /// SingleTarif and HoldTarif.
        /// </summary>
        private readonly TariffLoader _loader;
        /// <summary>
        /// Static, so every Observer instance and ProcessAllOrders share one set of tariff start
        /// times keyed by order id.
        /// </summary>
        public static readonly TariffingCache OrdersTariffingsCache = new TariffingCache();

        /// <summary>
        /// Order shown on an edit or pay screen, or null on any other screen. Timer processing
        /// leaves this order untouched so it does not change an order open in the UI.
        /// </summary>
        private IOrder _currentOrder;
        /// <summary>
        /// May be null, in which case no light commands are sent. Each command is written as one
        /// UTF-8 JSON-RPC message with no delimiter.
        /// </summary>
        private readonly NamedPipeClientStream _pipe;
        private readonly List<IDisposable> _subscriptions = new List<IDisposable>();
        /// <summary>
        /// Time each order was last handled by OnOrderChanged. Change notifications for a
        /// still-cached order that arrive within three seconds of it are ignored.
        /// </summary>
        private readonly Dictionary<Guid, DateTime> _onOrderCacheChange = new Dictionary<Guid, DateTime>();

        public Observer(TariffLoader loader, NamedPipeClientStream pipe)
        {
            _loader = loader;
            _pipe = pipe;
            // Each subscription is kept so Dispose can detach it.
            _subscriptions.Add(PluginContext.Notifications.OrderChanged.Subscribe(OnOrderChanged));
            _subscriptions.Add(PluginContext.Notifications.ScreenChanged.Subscribe(OnScreenChanged));
            // Item1 is the order and Item3 the operation service bound to this payment navigation;
            // Item2 is not used.
            _subscriptions.Add(PluginContext.Notifications.NavigatingToPaymentScreen.Subscribe(x => OnNavigatingToPaymentScreen(x.Item1, x.Item3)));
        }

        public void OnNavigatingToPaymentScreen(IOrder order, IOperationService operationService)
        {
            try
            {
                // Only orders with a running tariff get the light-off command and a final
                // recalculation.
                if (OrdersTariffingsCache.Contains(order.Id))
                {
                    PluginContext.Log.Info($"OnNavigatingToPaymentScreen #{order.Number}({order.Id})");
                    if (_pipe != null)
                    {
                        JsonRpcRequest command = new JsonRpcRequest
                        {
                            Method = "TariffLightOff",
                            Params = new List<object> { order.Tables.First().Id }
                        };
                        byte[] cmd = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(command));
                        _pipe.Write(cmd, 0, cmd.Length);
                    }
                    // Passing isFromTimer as false keeps the supplied operation service and lets
                    // errors rethrow into the catches here. A null addedItemId means only saved
                    // tariff items are considered.
                    ProcessingOrder(order, OrdersTariffingsCache.GetAllItems(order.Id), operationService, false, null);
                }
            }
            catch (EntityAlreadyInUseException eEntityException)
            {
                PluginContext.Log.Warn($"Got Error in NavigatingToPaymentScreen Subscriber\n{eEntityException}");
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"Got Error in NavigatingToPaymentScreen Subscriber\n{ex}");
            }
        }

        public void OnOrderChanged(EntityChangedEventArgs<IOrder> args)
        {
            try
            {
                var order = args.Entity;
                // Delivery orders are never tariffed.
                if (order == null || order is IDeliveryOrder)
                {
                    return;
                }

                if (_onOrderCacheChange.TryGetValue(order.Id, out DateTime dateAddedToCache))
                {
                    // Skips when the order is still cached and less than three seconds have
                    // passed. Handled at t, a notification at t+2s is ignored, while one at t+4s
                    // removes the entry and proceeds.
                    if (dateAddedToCache.AddSeconds(3) > DateTime.Now &&
                         OrdersTariffingsCache.Contains(order.Id))
                    {
                        PluginContext.Log.Info("Return from OnOrderChange because they returned to the subscription too early!");
                        return;
                    }
                    else
                    {
                        // Removing the old entry here means the Add at the end never meets a
                        // duplicate key.
                        _onOrderCacheChange.Remove(order.Id);
                    }
                }
                PluginContext.Log.Info(new string('-', 40));
                PluginContext.Log.Info($"OnOrderChanged #{order.Number}({order.Id})");
                // Bill status counts as finished too, so once the order reaches Bill status its
                // tariffing stops.
                if (order.Status == OrderStatus.Closed ||
                    order.Status == OrderStatus.Deleted ||
                    order.Status == OrderStatus.Bill)
                {
                    if (OrdersTariffingsCache.Contains(order.Id))
                    {
                        PluginContext.Log.Info($"Order #{order.Number}({order.Id}) has status '{order.Status}' that's why will be removed from OrdersTariffingsCache");
                        OrdersTariffingsCache.Delete(order.Id);
                        PluginContext.Operations.AddWarningMessage($"ТАРИФИКАЦИЯ заказа {order.Number} остановлена", "Tarriffing");
                    }
                }
                else
                {
                    foreach (IOrderGuestItem guest in order.Guests)
                    {
                        try
                        {
                            // Items still in Added status are not tariffed yet and are left for a
                            // later notification; only items whose product is listed in Tariffs
                            // are checked.
                            foreach (IOrderModifierItem modifier in order.Items
                                    .Where(i => i.Status != OrderItemStatus.Added && i.Guest.Id == guest.Id)
                                    .OfType<IOrderModifierItem>()
                                    .Where(i => _loader.Tariffs.FirstOrDefault(t => t.Id == i.Product.Id) != null).ToList())
                            {
                                // The order item id, not the product id, identifies the tariff.
                                // Two units of the same tariff product for one guest are therefore
                                // timed separately.
                                CheckProductForAddTariff(order, guest, modifier.Id, modifier.Product.Id, modifier.Product.Name);
                            }
                        }
                        catch (Exception ex)
                        {
                            PluginContext.Log.Warn($"{ex}");
                        }

                        // Products are scanned in their own try block, so a failure among
                        // modifiers does not stop them.
                        try
                        {
                            foreach (IOrderProductItem product in order.Items
                                   .Where(i => i.Status != OrderItemStatus.Added && i.Guest.Id == guest.Id)
                                   .OfType<IOrderProductItem>()
                                   .Where(i => _loader.Tariffs.FirstOrDefault(t => t.Id == i.Product.Id) != null).ToList())
                            {
                                CheckProductForAddTariff(order, guest, product.Id, product.Product.Id, product.Product.Name);
                            }
                        }
                        catch (Exception ex)
                        {
                            PluginContext.Log.Warn($"{ex}");
                        }
                    }
                }
                // Marked even when nothing was added or the order was dropped; this starts the
                // three-second window checked above.
                _onOrderCacheChange.Add(order.Id, DateTime.Now);
                PluginContext.Log.Info(new string('-', 40));
            }
            catch (Exception ex)
            {
                if (ex is EntityAlreadyInUseException)
                {
                    PluginContext.Log.Warn($"Got Error in OrderChanged Subscriber:\n{ex}");
                }
                else
                {
                    PluginContext.Log.Error($"Got Error in OrderChanged Subscriber:\n{ex}");
                }
            }
        }

        /// <summary>
        /// Registers an order item as a running tariff for a guest, starting now or at
        /// addedTariffTime. The table light is sent only when the item is new to the cache.
        /// </summary>
        private void CheckProductForAddTariff(IOrder order, IOrderGuestItem guest, Guid itemId, Guid productId, string productName, string addedTariffTime = "")
        {
            try
            {
                TariffItem tariff = new TariffItem
                {
                    GuestID = guest.Id,
                    TariffGuid = itemId,
                    DateTime = string.IsNullOrEmpty(addedTariffTime) ? DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss") : addedTariffTime
                };

                // The cache is updated before the pipe write, so a failing write leaves the item
                // cached and only logs the error.
                if (!OrdersTariffingsCache.ContainsItem(order.Id, tariff))
                {
                    OrdersTariffingsCache.AddOrUpdate(order.Id, tariff);
                    PluginContext.Log.Info($"Found new tariff in order #{order.Number}({order.Id}) for guest '{guest.Name}'({guest.Id}) - '{productName}'({productId}) itemId '{itemId}'");
                    if (_pipe != null)
                    {
                        JsonRpcRequest command = new JsonRpcRequest
                        {
                            Method = "TariffLightOn",
                            Params = new List<object> { order.Tables.First().Id }
                        };
                        byte[] cmd = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(command));
                        _pipe.Write(cmd, 0, cmd.Length);
                    }
                }
            }
            catch (Exception e)
            {
                PluginContext.Log.Error($"{e}");
            }
        }

        /// <summary>
        /// Recalculates every cached order and removes orders the front can no longer find.
        /// </summary>
        public void ProcessAllOrders()
        {
            List<Guid> allOrdersInCache = OrdersTariffingsCache.GetAllOrders();
            if (allOrdersInCache == null || allOrdersInCache.Count == 0)
            {
                return;
            }
            foreach (var orderId in allOrdersInCache)
            {
                PluginContext.Log.Info(new string('=', 40));
                try
                {
                    var order = PluginContext.Operations.TryGetOrderById(orderId);
                    if (order == null)
                    {
                        PluginContext.Log.Info($"Cannot get order by id ({orderId}), order will be removed from cache");
                        OrdersTariffingsCache.Delete(orderId);
                        continue;
                    }
                    // Only orders with New status get AddMinute before processing.
                    if (order.Status == OrderStatus.New)
                    {
                        OrdersTariffingsCache.AddMinute(orderId);
                    }
                    // The order open on screen is skipped here; a cached order gets its
                    // recalculation when the user goes to payment.
                    if (_currentOrder == null || _currentOrder.Id != order.Id)
                    {
                        // Default arguments mark this as timer processing:
                        // PluginContext.Operations is used, and errors are logged rather than
                        // rethrown.
                        ProcessingOrder(order, OrdersTariffingsCache.GetAllItems(orderId));
                    }
                }
                catch (Exception ex)
                {
                    PluginContext.Log.Error($"Cannot process order by id {orderId}\n{ex}");
                }
            }
            PluginContext.Log.Info(new string('=', 40));
        }

        /// <summary>
        /// Compares the elapsed time of each cached tariff item with the minutes already paid, then
        /// adds or increases penalty items for the overtime. addedItemId lets a just-added item
        /// still in Added status count as a tariff, which the recursive call for chained tariffs
        /// relies on.
        /// </summary>
        private void ProcessingOrder(IOrder order, List<TariffItem> tariffItems, IOperationService operationService = null, 
                bool isFromTimer = true, Guid? addedItemId = null)
        {
            // From a payment navigation, errors reach the caller; from the timer, they are only
            // logged.
            bool isThrowException = true;
            try
            {
                PluginContext.Log.Info($"Processing order #{order.Number}({order.Id})");
                if (isFromTimer)
                {
                    operationService = PluginContext.Operations;
                    isThrowException = false;
                }
                string tariffGuids = string.Empty;

                foreach (var tariffItem in tariffItems)
                {
                    tariffGuids += string.Format("\n{0}", tariffItem.TariffGuid);
                }

                PluginContext.Log.Info("Received rates from the cache:" + tariffGuids);
                // Re-reads the order through the chosen service so the items checked are current.
                order = operationService.GetOrderById(order.Id);
                //Проверка заказ должен быть открыт
                if (order.Status == OrderStatus.New)
                {
                    foreach (IOrderGuestItem guest in order.Guests)
                    {
                        // Deleted items are left out, so removed penalty items no longer count as
                        // paid time.
                        var guestProducts = order.Items
                                .Where(i => i.Guest.Id == guest.Id && !i.Deleted)
                                .OfType<IOrderProductItem>().ToList();
                        var allTariffs = guestProducts.Where(i => addedItemId.HasValue && i.Id == addedItemId.Value ||
                                        i.Status != OrderItemStatus.Added &&
                                        _loader.Tariffs.SingleOrDefault(t => t.Id == i.Product.Id) != null
                                        ).ToList();
                        //Проверки на присутствие в заказе тарифа гостя
                        if (allTariffs == null || allTariffs.Count == 0)
                        {
                            PluginContext.Log.Info($"The guest does not have rates in or are they in status 'Added'");
                            continue;
                        }
                        foreach (var tariff in allTariffs)
                        {
                            PluginContext.Log.Info($"Order tariff itemId '{tariff.Id}', product '{tariff.Product.Name}'({tariff.Product.Id})");
                            TariffItem curTariffItem = tariffItems.FirstOrDefault(i => i.TariffGuid == tariff.Id);
                            // An item whose cache entry carries an empty TariffGuid has no start
                            // time to measure from, so it is skipped.
                            if (curTariffItem.TariffGuid == Guid.Empty)
                            {
                                PluginContext.Log.Warn($"Curent tariff item Guid is Guid.Empty");
                                continue;
                            }
                            else
                            {
                                PluginContext.Log.Info($"Current Tariff item: {JsonConvert.SerializeObject(curTariffItem)}");
                            }
                            // Length of one paid period in minutes. The indexer throws if the
                            // tariff product has no entry.
                            var tariffTime = _loader.TariffTimeRelation[tariff.Product.Id];
                            // Minutes since the tariff started, rounded up: 61 minutes and 10
                            // seconds gives 62.
                            var timeDif = (int)Math.Ceiling((DateTime.Now - DateTime.ParseExact(curTariffItem.DateTime, "dd/MM/yyyy HH:mm:ss", CultureInfo.CurrentCulture)).TotalMinutes);
                            if (timeDif <= 0)
                            {
                                PluginContext.Log.Info($"Penalty minutes less than {tariffTime} - '{timeDif}'");
                                continue;
                            }
                            var curPenaltyItems = guestProducts.Where(i => i.Product.Id == _loader.TariffPenaltyRelation[tariff.Product.Id]);
                            var curPenaltyItem = curPenaltyItems.FirstOrDefault(i => i.Status == OrderItemStatus.Added);
                            // The tariff itself pays one period and each penalty unit pays
                            // another. With tariffTime 60 and penalty amounts summing to 2,
                            // paidMinutes is (2 + 1) * 60 = 180; with no penalty units it is 60.
                            var paidMinutes = (Convert.ToInt32(curPenaltyItems.Sum(i => i.Amount)) > 0 ?
                                              Convert.ToInt32(curPenaltyItems.Sum(i => i.Amount)) + 1 : 1) * tariffTime;
                            var overtimeMinutes = timeDif - paidMinutes;
                            // A single tariff without an Added penalty item gets one extra minute,
                            // so reaching exactly the paid time already counts. For example,
                            // timeDif 60 and paidMinutes 60 give penaltyMinutes 1.
                            int oneExtraIfNoPenalty = curPenaltyItem == null && _loader.SingleTarif.Contains(tariff.Product.Id) ? 1 : 0;
                            var penaltyMinutes = overtimeMinutes + oneExtraIfNoPenalty;
                            if (penaltyMinutes <= 0)
                            {
                                PluginContext.Log.Info($"Penalty minutes less than or equal {tariffTime} - '{penaltyMinutes}'");
                                continue;
                            }

                            int finalPenaltySumm = 0;
                            if (penaltyMinutes > 1)
                            {
                                // Rounds the overtime up to whole periods. Over a 60-minute
                                // period, 70 minutes gives 70 / 60 + 1 = 2, 120 gives 2, and a
                                // single minute gives 1.
                                finalPenaltySumm = penaltyMinutes / tariffTime + (penaltyMinutes % tariffTime == 0 ? 0 : 1);
                            }
                            else
                            {
                                finalPenaltySumm = 1;
                            }
                            // Only a penalty item still in Added status has its amount changed;
                            // otherwise a new item is added below.
                            if (curPenaltyItem != null)
                            {
                                PluginContext.Log.Info($"Penalty item to change is '{curPenaltyItem.Id}', product '{curPenaltyItem.Product.Name}'({curPenaltyItem.Product.Id})");
                                // Single tariffs never grow an existing penalty item.
                                if (!_loader.SingleTarif.Contains(tariff.Product.Id))
                                {
                                    order = operationService.TryGetOrderById(order.Id);
                                    // From the timer, the order open on screen is not edited; a
                                    // payment navigation edits it regardless.
                                    if (!isFromTimer || _currentOrder == null || _currentOrder.Id != order.Id)
                                    {
                                        operationService.ChangeOrderCookingItemAmount(curPenaltyItem.Amount + finalPenaltySumm, curPenaltyItem, order, OperationServiceExtensions.GetCredentials(operationService));
                                        PluginContext.Log.Info($"{curPenaltyItem.Amount} + {finalPenaltySumm} '{curPenaltyItem.Product.Name}' tariffs changed in order #{order.Number}");
                                    }
                                    else
                                    {
                                        PluginContext.Log.Info($"The order is currently being edited with iikoFront");
                                    }
                                }
                                else
                                {
                                    PluginContext.Log.Info($"Loader SingleTarif contains tariff product '{tariff.Product.Name}'");
                                }
                            }
                            else
                            {
                                order = operationService.TryGetOrderById(order.Id);
                                // First throws when no penalty product matches, which ends in the
                                // catch below.
                                var penaltyProduct = _loader.Penaltys.First(i => i.Id == _loader.TariffPenaltyRelation[tariff.Product.Id]);
                                PluginContext.Log.Info($"Penalty item to change is null or the status is not 'Added', try adding penalty product'{penaltyProduct.Name}'({penaltyProduct.Id})");
                                if (!isFromTimer || _currentOrder == null || _currentOrder.Id != order.Id)
                                {
                                    // A single tariff adds at most one penalty unit, and only
                                    // while the guest has no undeleted item of that penalty
                                    // product.
                                    if (_loader.SingleTarif.Contains(tariff.Product.Id))
                                    {
                                        var curStatusItem = guestProducts.FirstOrDefault(i => i.Product.Id == penaltyProduct.Id && !i.Deleted);
                                        if (curStatusItem == null)
                                        {
                                            var guestOrderItem = operationService.AddOrderProductItem(1, penaltyProduct, order, guest, null, OperationServiceExtensions.GetCredentials(operationService));
                                            PluginContext.Log.Info($"Tarifs item '{guestOrderItem.Id}' '{penaltyProduct.Name}'({penaltyProduct.Id}) of count {1} added to order #{order.Number}({order.Id}) to guest '{guest.Name}'({guest.Id})");
                                            order = operationService.TryGetOrderById(order.Id);

                                            // HoldTarif penalty products are added but neither
                                            // printed nor timed further.
                                            if (!_loader.HoldTarif.Contains(penaltyProduct.Id))
                                            {
                                                if (isFromTimer)
                                                {
                                                    // Printing happens only in timer processing and
                                                    // covers every Added item of this penalty product in
                                                    // the order.
                                                    operationService.PrintOrderItems(OperationServiceExtensions.GetCredentials(PluginContext.Operations), order, order.Items.OfType<IOrderProductItem>()
                                                                        .Where(w => w.Status == OrderItemStatus.Added && penaltyProduct.Id == w.Product.Id).ToList());
                                                    PluginContext.Log.Info($"Print '{penaltyProduct.Name}' tariffs added to order #{order.Number} ");
                                                }
                                                // When more than one period is overdue and the
                                                // penalty product has its own period, the penalty
                                                // becomes a tariff that starts at the original start
                                                // plus that period. With a start at minute 0 and
                                                // nextTariffTime 30, it starts at minute 30 and is
                                                // processed again at once with its item id forced
                                                // in. Otherwise it starts now.
                                                if (finalPenaltySumm > 1 && _loader.TariffTimeRelation.ContainsKey(penaltyProduct.Id))
                                                {
                                                    var nextTariffTime = _loader.TariffTimeRelation[penaltyProduct.Id];
                                                    CheckProductForAddTariff(order, guest, guestOrderItem.Id, penaltyProduct.Id, penaltyProduct.Name, DateTime.ParseExact(curTariffItem.DateTime, "dd/MM/yyyy HH:mm:ss", CultureInfo.CurrentCulture).AddMinutes(nextTariffTime).ToString("dd/MM/yyyy HH:mm:ss"));
                                                    ProcessingOrder(order, OrdersTariffingsCache.GetAllItems(order.Id), operationService, false, guestOrderItem.Id);
                                                }
                                                else
                                                {
                                                    CheckProductForAddTariff(order, guest, guestOrderItem.Id, penaltyProduct.Id, penaltyProduct.Name);
                                                }
                                            }
                                            else
                                            {
                                                PluginContext.Log.Info($"Loader HoldTarif contains penalty product '{penaltyProduct.Name}'{penaltyProduct.Id}");
                                            }

                                        }
                                        else
                                        {
                                            PluginContext.Log.Info($"Guest items contains penalty product '{penaltyProduct.Name}'{penaltyProduct.Id}' in status '{curStatusItem.Status}'");
                                        }
                                    }
                                    else
                                    {
                                        // Non-single tariffs add every overdue period as one item
                                        // with that amount.
                                        operationService.AddOrderProductItem(finalPenaltySumm, penaltyProduct, order, guest, null, OperationServiceExtensions.GetCredentials(operationService));
                                        PluginContext.Log.Info($"{finalPenaltySumm} '{penaltyProduct.Name}' tariffs added to order #{order.Number} ");
                                    }
                                }
                                else
                                {
                                    PluginContext.Log.Info($"The order is currently being edited with iikoFront");
                                }
                            }
                        }
                    }
                }
                else
                {
                    PluginContext.Log.Info($"Order status is {order.Status}");
                }
            }
            catch (Exception e)
            {
                // An entity in use elsewhere is logged as a warning and any other error as an
                // error. Both are rethrown only for payment-navigation calls.
                if (e is EntityAlreadyInUseException)
                {
                    PluginContext.Log.Warn($"Couldn`t add product in order {order.Id}:\n{e}");
                }
                else
                {
                    PluginContext.Log.Error($"Couldn`t add product in order {order.Id}:\n{e}");
                }

                if (isThrowException)
                {
                    throw e;
                }
            }
        }

        /// <summary>
        /// Tracks which order the UI currently shows, so timer processing can avoid editing it.
        /// </summary>
        public void OnScreenChanged(IScreen value)
        {
            try
            {
                if (value is IOrderEditScreen ||
                    value is IOrderPayScreen)
                {
                    var screen = value as IScreenWithOrder;
                    _currentOrder = screen.Order;
                }
                else
                {
                    _currentOrder = null;
                }
            }
            catch (EntityAlreadyInUseException eEntityException)
            {
                PluginContext.Log.Warn($"Got Error in NavigatingToPaymentScreen Subscriber:\n{eEntityException}");
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"Got Error in NavigatingToPaymentScreen Subscriber:\n{ex}");
            }
        }

        public void Dispose()
        {
            // Each subscription is disposed in its own try block, so one failure does not keep the
            // rest attached. The pipe is not disposed here.
            foreach (var subscription in _subscriptions)
            {
                try
                {
                    subscription.Dispose();
                }
                catch (Exception ex)
                {
                    PluginContext.Log.Error($"Got Error while disposing {subscription.GetType()}:\n{ex}");
                }
            }
        }
    }
}
