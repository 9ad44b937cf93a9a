/*
 * Connects a loyalty service to the front-office API: it keeps a per-order record (client,
 * purchase data, sync flags) in a JSON-backed list and applies the client's discount when an order
 * goes to payment. The constructor starts a WPF dispatcher if the host has none, loads the order
 * and offline-client stores, registers a payment system, a cheque task processor, a Check-in
 * button and two external operations that let other terminals push or delete records, and
 * subscribes to session, screen and storno notifications. Check-in finds a client by phone, card
 * or barcode, stores it against the order and then runs the same discount logic that payment
 * navigation uses. A one-minute timer resends purchases not yet marked processed, and a background
 * task loads client deltas for offline lookup. The static Storage, Clients, CurrentOrder and card
 * are shared by all static methods, so the constructor must run before any of them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Resto.Front.Api.Attributes;
using Resto.Front.Api.Data.Organization;
using IOperationService = Resto.Front.Api.IOperationService;
using Resto.Front.Api.UI;
using Data = Resto.Front.Api.Data;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using System.Windows;
using Application = System.Windows.Application;
using Task = System.Threading.Tasks.Task;
using Resto.Front.Api.Data.Device;
using System.Threading;
using Resto.Front.Api.Data.Screens;

namespace Resto.Front.Api.M2Plugin
{
    [PluginLicenseModuleId(21016318)]
    public class M2Plugin : IFrontPlugin, IObserver<IScreen>, IObserver<EntityChangedEventArgs<IOrder>>
    {
        /// <summary>
        /// Per-order records kept in data.json; every static handler reads and writes this shared
        /// list, so it is only usable after the constructor has assigned it.
        /// </summary>
        public static ListStorage<M2Data> Storage { get; set; }
        /// <summary>
        /// Offline copy of the client list plus the last sync revision, kept in clients.json;
        /// FindClient falls back to it when the online lookup returns an error.
        /// </summary>
        public static Storage<ClientsStorage> Clients { get; set; }
        public static List<Guid> IgnorePaymentItems = new List<Guid> { };

        /// <summary>
        /// Every registration and subscription is pushed here so Dispose can release it;
        /// enumerating a Stack goes newest first, so they are released in reverse order of
        /// registration.
        /// </summary>
        Stack<IDisposable> subscriptions;
        private static M2PaymentProcessor paymentProcessor;
        /// <summary>
        /// Drives callback: first run one minute after construction, then every minute; callback
        /// itself stretches the period while it works.
        /// </summary>
        private Timer timer;
        /// <summary>
        /// Guest-display window; stays null unless enable_guest_display is set, and RefreshButton
        /// does nothing while it is null.
        /// </summary>
        private static CardButton card = null;


        /// <summary>
        /// Looked up by name from settings on every read, so a renamed discount type makes this
        /// null.
        /// </summary>
        public static IDiscountType DiscountType
        {
            get
            {
                return PluginContext.Operations.GetDiscountTypes().FirstOrDefault(a => a.Name == Properties.Settings.Default.discount_name);
            }
        }

        /// <summary>
        /// First active payment type registered under the "M2" key, or null when there is none.
        /// </summary>
        public static IPaymentType PaymentType
        {
            get
            {
                return PluginContext.Operations.GetActivePaymentTypes("M2").FirstOrDefault();
            }
        }

        internal static readonly String PluginName = "M2Plugin";


        public M2Plugin()
        {
            // Must come first: CardButton and every later Dispatcher.Invoke need
            // Application.Current to exist.
            InitializeUiDispatcher();


            subscriptions = new Stack<IDisposable>();
            Storage = new ListStorage<M2Data>("data.json");
            Clients = new Storage<ClientsStorage>("clients.json");

            // A freshly created clients.json has no list; creating and saving an empty one lets
            // the later Add and RemoveAll calls run without a null check.
            if (Clients.GetData().clients == null)
            {
                Clients.GetData().clients = new List<Client>();
                Clients.Save();
            }

            // Subscribe to cafe session opening


            subscriptions.Push(PluginContext.Notifications.CafeSessionOpening.Subscribe(ctx =>
            {
                // && binds tighter than ||, so this removes records that are processed and not
                // banquet, plus every refunded record whatever its other flags; a processed
                // banquet that is not refunded is kept. ToList takes a snapshot first, because the
                // loop removes from the same store.
                foreach (var data in Storage.GetAllData().Where(x => x.processed == true && !x.banquet || x.refunded).ToList())
                {
                    Storage.RemoveData(data.orderId, true);
                }

                Storage.Save();
            }));
            // Created with a synchronous Invoke so card is set before RefreshButton reads it;
            // CurrentOrder is still null at this point, so RefreshButton hides the card until a
            // screen with an order appears.
            if (Properties.Settings.Default.enable_guest_display)
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    card = new CardButton();
                    card.Show();
                });
                RefreshButton();
            }
            paymentProcessor = new M2PaymentProcessor();
            subscriptions.Push(PluginContext.Operations.RegisterPaymentSystem(paymentProcessor, false, FiscalPaymentTypeGroup.None));

            // The button on the order edit screen calls Checkin with the order, operation service
            // and view manager.
            subscriptions.Push(PluginContext.Operations.AddButtonToOrderEditScreen("Check-in", Checkin));

            subscriptions.Push(PluginContext.Notifications.NavigatingToPaymentScreen.Subscribe(NavigatingToPaymentScreen));
            subscriptions.Push(PluginContext.Notifications.OrderStorned.Subscribe(OrderStorned));
            subscriptions.Push(PluginContext.Notifications.PastOrderStorned.Subscribe(info => PastOrderStorned(info)));
            // Routes order changes to OnNext(EntityChangedEventArgs), which is empty.
            subscriptions.Push(PluginContext.Notifications.OrderChanged.Subscribe(this));

            subscriptions.Push(PluginContext.Operations.RegisterChequeTaskProcessor(new ChequeTaskProcessor()));

            // Another terminal sends a serialized M2Data in Item1 and its terminal id in Item4;
            // removing then adding replaces any local record for the same order with the received
            // one.
            subscriptions.Push(PluginContext.Operations.RegisterExternalOperation("Resto.Front.Api.M2Plugin", "Sync", a =>
            {
                ITerminal terminal = PluginContext.Operations.GetTerminalById(a.Item4);
                PluginContext.Log.Info($"Got data from {terminal.Name}: {a.Item1}");
                var value = JsonConvert.DeserializeObject<M2Data>(a.Item1);
                Storage.RemoveData(value.orderId, false);
                Storage.AddData(value, false);
                return "";
            }));

            // Item1 carries only the order id to drop; text that is not a Guid makes Guid.Parse
            // throw inside the handler.
            subscriptions.Push(PluginContext.Operations.RegisterExternalOperation("Resto.Front.Api.M2Plugin", "SyncDeleted", a =>
            {
                ITerminal terminal = PluginContext.Operations.GetTerminalById(a.Item4);
                PluginContext.Log.Info($"Got data from {terminal.Name}: {a.Item1}");
                Guid value = Guid.Parse(a.Item1);
                Storage.RemoveData(value, false);
                return "";
            }));

            timer = new Timer(callback, null, TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(1));

            // Screen changes arrive at OnNext(IScreen), which keeps CurrentOrder in step with the
            // visible order.
            subscriptions.Push(PluginContext.Notifications.ScreenChanged.Subscribe(this));

            // Asks the service for client changes since the stored revision (0 when none) in the
            // background, so plugin start does not wait on the network; an empty error string
            // means success.
            Task.Run(() =>
            {
                PluginContext.Log.Info("Get clients for revision " + (Clients.GetData()?.revision ?? 0));
                ClientsList response = PaymentApi.GetDiscounts(Clients.GetData()?.revision ?? 0, out string error);
                if (String.IsNullOrEmpty(error))
                {
                    // Only the first Datum of the response is applied.
                    Datum data = response.data.FirstOrDefault();
                    if (data != null)
                    {

                        PluginContext.Log.Info("New revision: " + data.NewSyncID);
                        // Math.Max keeps the revision from moving backwards if the server reports
                        // an older sync id.
                        Clients.GetData().revision = Math.Max(Clients.GetData().revision, data.NewSyncID);
                        if (data.Clients != null)
                        {
                            foreach (Client client in data.Clients)
                            {
                                // Deleted clients are removed by ClientOID; every other entry is
                                // appended as it comes.
                                if (client.IsDel)
                                {
                                    Clients.GetData().clients.RemoveAll(a => a.ClientOID == client.ClientOID);
                                }
                                else
                                {
                                    Clients.GetData().clients.Add(client);
                                }
                            }
                        }

                        PluginContext.Log.Info("Clients saved, count: " + Clients.GetData().clients.Count);
                        Clients.Save();
                    }
                }


            });
        }

        /// <summary>
        /// Only logs the event; stored records are not touched for past orders.
        /// </summary>
        void PastOrderStorned(StornedPastOrderInfo info)
        {
            PluginContext.Log.Info("Past Order storned " + info.PastOrderInfo?.OrderId + ", new orderId: " + info.StornoOrderInfo?.OrderId);
        }

        /// <summary>
        /// Item1 is the storned order and Item2 the id of the order that replaces it; the stored
        /// record is moved to the new id so later lookups by that id still find the client and
        /// purchase data.
        /// </summary>
        void OrderStorned((Data.Orders.IOrder, Guid, IUser) ctx)
        {
            PluginContext.Log.Info("Order storned " + ctx.Item1.Id + ", new orderId: " + ctx.Item2);
            var data = Storage.GetData(ctx.Item1.Id);
            if (data != null)
            {
                data.orderId = ctx.Item2;
                Storage.Save();
            }
        }


        /// <summary>
        /// The order on the current screen, or null on screens without one; RefreshButton decides
        /// what the guest display shows from it.
        /// </summary>
        public static Data.Orders.IOrder CurrentOrder { get; private set; }
        /// <summary>
        /// Any screen that is not IScreenWithOrder clears CurrentOrder, which hides the guest card.
        /// </summary>
        public void OnNext(IScreen value)
        {
            if (value is IScreenWithOrder)
            {

                CurrentOrder = (value as IScreenWithOrder)?.Order;
            }
            else
            {
                CurrentOrder = null;
            }
            RefreshButton();
        }


        public void OnError(Exception error)
        {
        }

        public void OnCompleted()
        {
        }

        /// <summary>
        /// Called on screen changes, after check-in and at start. No current order hides the card;
        /// an order without a stored client shows an empty card; an order with one shows the
        /// client's name and phone. Each Invoke blocks until the UI thread runs it. Errors are
        /// logged, not thrown, so screen navigation is never interrupted.
        /// </summary>
        public static void RefreshButton()
        {
            try
            {
                if (card == null)
                {
                    return;
                }
                if (CurrentOrder == null)
                {
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        card.SetState("", "", false);
                        card.Hide();
                    });
                }
                else
                {
                    var data = Storage.GetData(CurrentOrder.Id);
                    if (data == null || data.client == null)
                    {
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            card.SetState("", "", false);
                            card.Show();
                        });
                    }
                    else
                    {
                        PluginContext.Log.Info("There is data");
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            card.SetState(data.client.data.FullName, data.client.data.Phone, true);
                            card.Show();
                        });
                    }
                    if (CurrentOrder == null)
                    {
                        Storage.Save();
                    }
                    else
                    {
                        // With an order on screen the store is saved and that order's record is
                        // passed to SaveAndSync.
                        Storage.SaveAndSync(CurrentOrder.Id);
                    }
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.ToString());
            }
        }

        /// <summary>
        /// Purchase sender. Moving the timer to five hours first keeps it from firing again while a
        /// slow send is still running; the finally block always restores the one-minute period,
        /// even after an error.
        /// </summary>
        private void callback(object state)
        {
            try
            {
                timer.Change(TimeSpan.FromHours(5), TimeSpan.FromHours(5));
                PluginContext.Log.Info("Sending payments");
                // Lazy query: it is run once by Count and again by foreach.
                var list = Storage.GetAllData().Where(a => a.processed == false);
                PluginContext.Log.Info("Count: " + list.Count());
                foreach (var data in list)
                {
                    // Each record has its own try, so one failing send does not stop the rest.
                    try
                    {
                        BaseResponse response = PaymentApi.SendPurchase(data.request, out string error);

                        // Counts as sent only when there is no transport error and the response
                        // carries no error object; otherwise the record stays unprocessed and is
                        // resent on the next tick.
                        if (String.IsNullOrEmpty(error) && response.error == null)
                        {
                            PluginContext.Log.Info("SetProcessed true");

                            data.processed = true;
                        }
                        else
                        {
                            PluginContext.Log.Info("SetProcessed false");

                            data.processed = false;
                        }

                    }
                    catch (Exception e)
                    {
                        PluginContext.Log.Error(e.ToString());
                    }
                }
                // One save after the loop persists all the processed flags changed above.
                Storage.Save();
            }
            catch (Exception e)
            {
                PluginContext.Log.Error(e.ToString());

            }
            finally
            {
                timer.Change(TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(1));
            }

        }

        /// <summary>
        /// Item1 is the order and Item3 the operation service used to edit it; Checkin also calls
        /// this with a null point of sale and context. Orders without a stored record are left
        /// unchanged. Offline clients get a percentage of ResultSum; online clients get
        /// per-position discounts computed by the service. In both branches the sum discount is
        /// added only when the order has no discount of this type yet, authorised with the manager
        /// PIN from settings.
        /// </summary>
        public static void NavigatingToPaymentScreen((IOrder, Data.Organization.IPointOfSale, IOperationService, IViewManager,
            Api.OperationContexts.INavigatingToPaymentScreenOperationContext) ctx)
        {


            try
            {
                PluginContext.Log.Info("NavigatingToPaymentScreen");
                PluginContext.Operations.GetDiscountTypes();

                var data = Storage.GetData(ctx.Item1.Id);
                if (data == null)
                {
                    return;
                }

                if (data.client != null)
                    PluginContext.Operations.AddNotificationMessage("M2: " + data.client.data.FullName, "M2");
                decimal discount;

                discount = 0;


                if (data.client?.offline ?? false)
                {
                    // Percentage of the order total, rounded to a whole amount: Discount 10 on
                    // ResultSum 1234 gives 123.4, which rounds to 123. Math.Round on decimal
                    // rounds halves to even, so 122.5 becomes 122.
                    discount = Math.Round((data.client.data.Discount * ctx.Item1.ResultSum / 100));

                    if (discount > 0)
                    {
                        PluginContext.Log.Info("Add discount: " + discount);
                        if (!ctx.Item1.Discounts.Any(a => a.DiscountType.Id == DiscountType.Id))
                        {
                            ctx.Item3.AddFlexibleSumDiscount(discount, DiscountType, ctx.Item1, PluginContext.Operations.AuthenticateByPin(Properties.Settings.Default.manager_pin));
                        }



                    }
                }
                else
                   if (data.client != null)
                {




                    // The rows are used only to copy PositionUID back by index, so response.data
                    // must hold at least rows.Count entries in the same order, or the indexing
                    // throws and the catch logs it.
                    List<Row> rows = PaymentApi.GetRows(ctx.Item1, 1);
                    PurchaseResponse response = PaymentApi.GetPurchase(ctx.Item1, data.client, out string error);
                    // Total of the per-position discounts; positions with no discount count as 0,
                    // and a missing response gives 0, so nothing is applied.
                    discount = response?.data?.Sum(a => a.Discount ?? 0) ?? 0;
                    if (discount > 0)
                    {
                        PluginContext.Log.Info("Add discount: " + discount);
                        if (!ctx.Item1.Discounts.Any(a => a.DiscountType.Id == DiscountType.Id))
                        {
                            ctx.Item3.AddFlexibleSumDiscount(discount, DiscountType, ctx.Item1, PluginContext.Operations.AuthenticateByPin(Properties.Settings.Default.manager_pin));
                        }
                        PluginContext.Log.Info("AddFlexibleSumDiscount");
                        for (int i = 0; i < rows.Count; i++)
                        {
                            response.data[i].PositionUID = rows[i].PositionUID;
                        }
                        // Keeps the server's answer, with position ids filled in, on the order's
                        // record for later use.
                        data.purchase = response;
                        var list = response.data.Select(a => (a.PositionUID, a.Discount ?? 0)).Where(a => a.Item2 != 0).ToList();
                        PluginContext.Log.Info("SetDiscounts: " + JsonConvert.SerializeObject(list));
                        // Only positions with a non-zero discount are sent; the order is fetched
                        // again because adding the sum discount above changed it.
                        ctx.Item3.ChangeSelectiveDiscount(list, PluginContext.Operations.GetOrderById(ctx.Item1.Id), DiscountType, PluginContext.Operations.AuthenticateByPin(Properties.Settings.Default.manager_pin));

                    }
                }






            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.ToString());
            }

        }

        /// <summary>
        /// If the order has no stored client, the cashier is asked for one and the client is
        /// written both to the order and to a new record; cancel then becomes false. The UserWindow
        /// then shows the client; for an order that was already checked in, choosing checkout
        /// removes the stored record. The discount logic runs again with a freshly fetched order,
        /// and the finally block always refreshes the guest display.
        /// </summary>
        public static void Checkin((IOrder, IOperationService, IViewManager) ctx)
        {

            try
            {
                PluginContext.Log.Info("Check-in for order #" + (ctx.Item1?.Number.ToString() ?? "<NULL>"));
                var data = Storage.GetData(ctx.Item1.Id);
                bool cancel = true;
                if (data == null || data.client == null)
                {

                    ClientResponse user = FindClient(ctx.Item3);
                    if (user == null)
                    {
                        // Dialog dismissed or client not found: nothing is stored and only the
                        // finally refresh runs.
                        return;
                    }
                    Helper.AddOrReplaceClient(ctx.Item1.Id, user.data.Phone, user.data.FullName, ctx.Item2);
                    // Any old record for the order is replaced, not merged.
                    Storage.RemoveData(ctx.Item1.Id, true);
                    Storage.AddData(new M2Data { orderId = ctx.Item1.Id, client = user }, true);
                    data = Storage.GetData(ctx.Item1.Id);

                    cancel = false;
                }


                bool checkout = false;
                // The window is modal and must be created on the UI thread; Invoke waits for it to
                // close so checkout is set before it is read.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    UserWindow userWindow = new UserWindow(data.client, cancel);
                    userWindow.ShowDialog();
                    checkout = userWindow.Checkout ?? false;
                });
                // & on two bools gives the same result as && here; the record is dropped only for
                // a client checked in earlier.
                if (cancel & checkout)
                {
                    Storage.RemoveData(ctx.Item1.Id, true);
                }

                NavigatingToPaymentScreen((PluginContext.Operations.GetOrderById(ctx.Item1.Id), null, ctx.Item2, ctx.Item3, null));

            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.ToString());
            }
            finally
            {
                RefreshButton();
            }

        }




        /// <summary>
        /// Reads whichever tab was used (phone, track 2 of a swiped card, or barcode) as one code.
        /// The online lookup comes first; a transport error falls back to the offline list,
        /// matching the code against card number or phone. The response it builds is marked
        /// offline, which sends NavigatingToPaymentScreen into the percentage branch. Returns null
        /// after showing a popup whenever no client can be used.
        /// </summary>
        public static ClientResponse FindClient(IViewManager vm)
        {
            IInputDialogResult result = vm.ShowExtendedInputDialog("Введите номер телефона или прокатайте карту", "", new ExtendedInputDialogSettings()
            {
                EnablePhone = true,
                TabTitlePhone = "Телефон",
                EnableCardSlider = true,
                EnableBarcode = true,
                TabTitleBarcode = "Номер карты"
            });
            if (result == null)
            {
                return null;
            }
            var code = (result as PhoneInputDialogResult)?.PhoneNumber ?? (result as CardInputDialogResult)?.Track2 ?? (result as BarcodeInputDialogResult)?.Barcode;
            PluginContext.Log.InfoFormat("Code is " + code);
            ClientResponse response;

            response = PaymentApi.GetClient(code, out string error);
            if (!string.IsNullOrEmpty(error))
            {
                PluginContext.Log.Info("May be network error");
                PluginContext.Log.Info("Checking offline base " + code);

                Client client = Clients.GetData()?.clients?.FirstOrDefault(a => a.DiscountCard == code || a.Phone == code);
                if (client != null)
                {
                    PluginContext.Log.Info("Client found " + JsonConvert.SerializeObject(client));

                    response = new ClientResponse
                    {
                        offline = true,
                        data = new ClientResponseData
                        {
                            DiscountCard = client.DiscountCard,
                            OID = client.ClientOID,
                            Phone = client.Phone,
                            Discount = client.Discount
                        }
                    };
                }
                else
                {
                    vm.ShowErrorPopup("Клиент не найден");
                    return null;
                }

            }
            else
                if (!string.IsNullOrEmpty(response?.error?.message))
            {
                // An error message from the service, as opposed to a network failure, is shown and
                // no offline lookup is tried.
                vm.ShowErrorPopup(error ?? response.error.message);
                return null;
            }
            // A reply with no error but no client data is treated as not found.
            if (response.data == null)
            {
                vm.ShowErrorPopup("Клиент не найден");
                return null;
            }
            return response;
        }



        /// <summary>
        /// Releases every registration made in the constructor, newest first, then stops the UI
        /// dispatcher asynchronously.
        /// </summary>
        public void Dispose()
        {
            foreach (var subscription in subscriptions)
                subscription.Dispose();
            ShutdownUiDispatcher();
        }



        /// <summary>
        /// Builds the receipt sent to the service. For a normal PAYMENT with a non-zero total the
        /// receipt id equals the order id; any other payment_type, or a zero total, gets a new
        /// Guid. For other types the last stored check id becomes CreditUID and is popped from the
        /// record, so each one is used once. ofd_number, when given, replaces the order number.
        /// </summary>
        public static Order GetOrder(IOrder order, List<Payment> non_fiscal, List<Payment> fiscal, ClientResponse client, PurchaseResponse data, out Guid check_uid, String payment_type = "PAYMENT", int? ofd_number = null)
        {
            int index = 1;
            PluginContext.Log.Info("Payments: " + JsonConvert.SerializeObject(order.Payments, new JsonSerializerSettings { ReferenceLoopHandling = ReferenceLoopHandling.Ignore }));

            check_uid = order.Id;

            if (payment_type != "PAYMENT" || order.ResultSum == 0)
            {
                check_uid = Guid.NewGuid();
            }


            Guid? prev_id = null;

            if (payment_type != "PAYMENT")
            {
                prev_id = Storage.GetData(order.Id)?.check_ids.LastOrDefault();
                if (Storage.GetData(order.Id)?.check_ids?.Count > 0)
                {
                    Storage.GetData(order.Id)?.check_ids.RemoveAt(Storage.GetData(order.Id).check_ids.Count - 1);
                }

            }

            Order ret = new Order
            {
                CheckUID = check_uid,
                CreditUID = prev_id?.ToString(),
                Check = ofd_number ?? order.Number,
                Table = order.Tables.FirstOrDefault()?.Number,
                Shift = PluginContext.Operations.GetCafeSessions().FirstOrDefault()?.Number,
                Date = order.CloseTime ?? DateTime.Now,
                CashUser = new { Id = order.Cashier?.Id, Name = order.Cashier?.Name, CellPhone = order.Cashier?.CellPhone },
                waiter = new { Id = order.Waiter?.Id, Name = order.Waiter?.Name, CellPhone = order.Waiter?.CellPhone },
                ResultSumm = order.ResultSum,
                FullSumm = order.FullSum,
                TypeCheck = payment_type,
                SalePlaceOID = Properties.Settings.Default.sale_place,
                Client = client?.data,
                Payments = new List<Payment>()
            };
            if (non_fiscal?.Count > 0)
            {
                ret.Payments.AddRange(non_fiscal);
            }
            if (fiscal?.Count > 0)
            {
                ret.Payments.AddRange(fiscal);
            }
            // When the payments exceed the order total, the surplus is taken off the first payment
            // with Kind "Cash": total 950 paid with card 500 and cash 500 gives 1000, so cash
            // becomes 450. Zero-total orders are left as paid.
            decimal payment_sum = ret.Payments.Sum(x => x.Summ);
            if (ret.ResultSumm > 0)
            {
                if (payment_sum > ret.ResultSumm)
                {
                    var cash_payment = ret.Payments.FirstOrDefault(x => x.Kind == "Cash");


                    cash_payment.Summ -= (payment_sum - ret.ResultSumm);
                }
            }
            ret.Rows = new List<OrderRow>();
            // Product items come first, each followed by its live modifiers, then compound items;
            // rows are numbered from 1 in that order, not in the order's own position order.
            foreach (var item in order.Items.Where(i => !i.Deleted).OfType<IOrderProductItem>())
            {
                if (item != null)
                {
                    // ItemIndex takes index and then increments it, so for non-PAYMENT types
                    // CreditItemIndex is index-1, the same number as this row. Discount is the
                    // list price times amount minus the result sum: price 100, amount 2, result
                    // 180 gives 20.
                    ret.Rows.Add(new OrderRow
                    {
                        ItemIndex = index++,
                        CreditItemIndex = payment_type == "PAYMENT" ? null : (index - 1).ToString(),
                        ArticleUID = item.Product.Id,
                        Name = item.Product.Name,
                        ExciseMark = item.CommodityMark,
                        Price = item.Price,
                        Count = item.Amount,
                        TotalSumm = item.ResultSum,
                        Discount = (item.Price * item.Amount) - item.ResultSum
                    });

                    foreach (var modifier in item.AssignedModifiers.Where(m => !m.Deleted))
                    {
                        if (modifier != null)
                        {
                            ret.Rows.Add(new OrderRow
                            {
                                ItemIndex = index++,
                                CreditItemIndex = payment_type == "PAYMENT" ? null : (index - 1).ToString(),
                                ArticleUID = modifier.Product.Id,
                                Name = modifier.Product.Name,
                                Price = modifier.Price,
                                Count = modifier.Amount,
                                TotalSumm = modifier.ResultSum,
                                Discount = (modifier.Price * modifier.Amount) - modifier.ResultSum,
                            });
                        }
                    }
                }
            }
            foreach (var item in order.Items.Where(i => !i.Deleted).OfType<IOrderCompoundItem>())
            {
                if (item != null)
                {
                    // The primary component uses the whole item's Amount, and so does the
                    // secondary component below.
                    ret.Rows.Add(new OrderRow
                    {
                        ItemIndex = index++,
                        CreditItemIndex = payment_type == "PAYMENT" ? null : (index - 1).ToString(),
                        ArticleUID = item.PrimaryComponent.Product.Id,
                        Name = item.PrimaryComponent.Product.Name,
                        ExciseMark = null,
                        Price = item.PrimaryComponent.Price,
                        Count = item.Amount,
                        TotalSumm = item.PrimaryComponent.ResultSum,
                        Discount = (item.PrimaryComponent.Price * item.Amount) - item.PrimaryComponent.ResultSum,
                    });

                    if (item.SecondaryComponent != null)
                    {
                        ret.Rows.Add(new OrderRow
                        {
                            ItemIndex = index++,
                            CreditItemIndex = payment_type == "PAYMENT" ? null : (index - 1).ToString(),
                            ArticleUID = item.SecondaryComponent.Product.Id,
                            Name = item.SecondaryComponent.Product.Name,
                            ExciseMark = null,
                            Price = item.SecondaryComponent.Price,
                            Count = item.Amount,
                            TotalSumm = item.SecondaryComponent.ResultSum,
                            Discount = (item.SecondaryComponent.Price * item.Amount) - item.SecondaryComponent.ResultSum,
                        });
                    }
                    foreach (var modifier in item.PrimaryComponent.Modifiers)
                    {
                        if (modifier != null)
                        {
                            ret.Rows.Add(new OrderRow
                            {
                                ItemIndex = index++,
                                CreditItemIndex = payment_type == "PAYMENT" ? null : (index - 1).ToString(),
                                ArticleUID = modifier.Product.Id,
                                Name = modifier.Product.Name,
                                Price = modifier.Price,
                                Count = modifier.Amount,
                                TotalSumm = modifier.ResultSum,
                                Discount = (modifier.Price * modifier.Amount) - modifier.ResultSum
                            });
                        }
                    }
                    // Secondary component modifiers are read only when both the component and its
                    // modifier list exist.
                    if (item.SecondaryComponent?.Modifiers != null)
                        foreach (var modifier in item.SecondaryComponent.Modifiers)
                        {
                            if (modifier != null)
                            {
                                ret.Rows.Add(new OrderRow
                                {
                                    ItemIndex = index++,
                                    CreditItemIndex = payment_type == "PAYMENT" ? null : (index - 1).ToString(),
                                    ArticleUID = modifier.Product.Id,
                                    Name = modifier.Product.Name,
                                    Price = modifier.Price,
                                    Count = modifier.Amount,
                                    TotalSumm = modifier.ResultSum,
                                    Discount = (modifier.Price * modifier.Amount) - modifier.ResultSum
                                });
                            }
                        }
                    foreach (var modifier in item.CommonModifiers)
                    {
                        if (modifier != null)
                        {
                            ret.Rows.Add(new OrderRow
                            {
                                ItemIndex = index++,
                                CreditItemIndex = payment_type == "PAYMENT" ? null : (index - 1).ToString(),
                                ArticleUID = modifier.Product.Id,
                                Name = modifier.Product.Name,
                                Price = modifier.Price,
                                Count = modifier.Amount,
                                TotalSumm = modifier.ResultSum,
                                Discount = (modifier.Price * modifier.Amount) - modifier.ResultSum
                            });
                        }
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// Discount the service gave the position with this id, or 0 when there is no data or no
        /// such position.
        /// </summary>
        private static decimal GetDiscount(PurchaseResponse data, Guid id)
        {
            return data?.data?.FirstOrDefault(x => x.PositionUID == id)?.Discount ?? 0;
        }
        /// <summary>
        /// Sum minus that position's discount: 500 with a 50 discount gives 450, and 500 with no
        /// match stays 500.
        /// </summary>
        private static decimal GetTotalSum(decimal sum, PurchaseResponse data, Guid id)
        {
            return sum - (data?.data?.FirstOrDefault(x => x.PositionUID == id)?.Discount ?? 0);
        }

        /// <summary>
        /// Caps cash at what is left of the total after card and bonus: total 1000, card 300, bonus
        /// 100, cash 700 gives 600; cash 500 stays 500. A zero total returns cash unchanged.
        /// </summary>
        private static decimal GetCashSum(decimal cash, decimal card, decimal bonus, decimal result_sum)
        {
            if (result_sum == 0)
            {
                return cash;
            }
            if (cash <= result_sum - card - bonus)
            {
                return cash;
            }
            return result_sum - card - bonus;
        }

        /// <summary>
        /// Only Cash and Card have their own names; every other kind maps to "other".
        /// </summary>
        private static String GetKind(PaymentTypeKind kind)
        {
            if (kind == PaymentTypeKind.Cash)
            {
                return "cash";
            }
            else
                if (kind == PaymentTypeKind.Card)
            {
                return "card";
            }
            return "other";
        }

        /// <summary>
        /// A host that already has a WPF Application keeps it. Otherwise an Application runs on a
        /// new STA thread, as WPF requires, with explicit shutdown so hiding or closing windows
        /// does not end it. The caller blocks until Startup fires, so
        /// Application.Current.Dispatcher is ready when this returns. The Startup handler removes
        /// itself after signalling.
        /// </summary>
        private static void InitializeUiDispatcher()
        {
            if (Application.Current != null)
                return;

            using (var uiThreadStartedSignal = new ManualResetEvent(false))
            {
                var uiThread = new Thread(() =>
                {
                    var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };

                    StartupEventHandler startupHandler = null;
                    startupHandler = (s, e) =>
                    {
                        uiThreadStartedSignal.Set();
                        app.Startup -= startupHandler;
                    };

                    app.Startup += startupHandler;

                    app.Run();
                });

                uiThread.SetApartmentState(ApartmentState.STA);
                uiThread.Start();

                // ждем пока наш новый диспетчер будет готов к работе перед тем как выходить из инициализации плагина
                uiThreadStartedSignal.WaitOne();
            }
        }

        /// <summary>
        /// Queues the shutdown on the dispatcher and returns without waiting for it.
        /// </summary>
        private static void ShutdownUiDispatcher()
        {
            Application.Current.Dispatcher.BeginInvokeShutdown(System.Windows.Threading.DispatcherPriority.Normal);
        }


        /// <summary>
        /// Required by the OrderChanged subscription; order changes are ignored.
        /// </summary>
        public void OnNext(EntityChangedEventArgs<IOrder> value)
        {
        }
    }
}
