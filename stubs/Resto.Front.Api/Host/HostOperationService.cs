// Stands in for the iikoFront program: a plain in-memory host that keeps what the plug-in gives it and answers from its lists.
using System;
using System.Collections.Generic;
using System.Linq;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Devices;
using Resto.Front.Api.UI;

namespace Resto.Front.Api.Host
{
    public class HostOperationService : IOperationService
    {
        private readonly Dictionary<(string, string), Func<(string, IOperationService, IViewManager, Guid), string>> externalOperations =
            new Dictionary<(string, string), Func<(string, IOperationService, IViewManager, Guid), string>>();

        public HostOperationService(HostTerminal hostTerminal)
        {
            HostTerminal = hostTerminal;
            Terminals.Add(hostTerminal);
        }

        public HostTerminal HostTerminal { get; }
        public List<HostOrder> Orders { get; } = new List<HostOrder>();
        public List<HostClient> Clients { get; } = new List<HostClient>();
        public List<ITerminal> Terminals { get; } = new List<ITerminal>();
        public List<HostPaymentType> PaymentTypes { get; } = new List<HostPaymentType>();
        public List<IDiscountType> DiscountTypes { get; } = new List<IDiscountType>();
        public List<ICafeSession> CafeSessions { get; } = new List<ICafeSession>();
        public List<string> Messages { get; } = new List<string>();
        public List<IPaymentProcessor> PaymentProcessors { get; } = new List<IPaymentProcessor>();
        public List<IChequeTaskProcessor> ChequeTaskProcessors { get; } = new List<IChequeTaskProcessor>();
        public Dictionary<string, Action<(IOrder, IOperationService, IViewManager)>> OrderEditScreenButtons { get; } =
            new Dictionary<string, Action<(IOrder, IOperationService, IViewManager)>>();
        public List<(ITerminal terminal, string operation, object request)> ExternalCalls { get; } = new List<(ITerminal, string, object)>();

        public List<string> Pins { get; } = new List<string>();

        /// <summary>
        /// Accepts any PIN and records it in Pins, which the tests read, whereas iikoFront refuses
        /// a PIN that belongs to no user; no method in this stub checks the credentials it is
        /// given.
        /// </summary>
        public ICredentials AuthenticateByPin(string pin)
        {
            Pins.Add(pin);
            return new HostCredentials { Pin = pin };
        }

        public IOrder GetOrderById(Guid orderId) => Orders.Single(o => o.Id == orderId);

        public IOrder TryGetOrderById(Guid orderId) => Orders.FirstOrDefault(o => o.Id == orderId);

        public IReadOnlyList<ICafeSession> GetCafeSessions() => CafeSessions;

        public IReadOnlyList<ITerminal> GetTerminals() => Terminals;

        public ITerminal GetTerminalById(Guid terminalId) => Terminals.Single(t => t.Id == terminalId);

        public ITerminal GetHostTerminal() => HostTerminal;

        public IReadOnlyList<IPaymentType> GetPaymentTypes() => PaymentTypes;

        public IReadOnlyList<IPaymentType> GetActivePaymentTypes(string paymentSystemKey) =>
            PaymentTypes.Where(p => p.PaymentSystemKey == paymentSystemKey).ToList();

        public IReadOnlyList<IDiscountType> GetDiscountTypes() => DiscountTypes;

        public IClient TryGetClientByPhone(string phone, ICredentials credentials) =>
            Clients.FirstOrDefault(c => c.Phones.Any(p => p.PhoneValue == phone));

        public IClient CreateClient(Guid id, string name, List<PhoneDto> phones, string cardNumber, DateTime dateCreated, ICredentials credentials)
        {
            var client = new HostClient { Id = id, Name = name, Phones = phones, CardNumber = cardNumber, DateCreated = dateCreated };
            Clients.Add(client);
            return client;
        }

        public void AddClientToOrder(IOrder order, IClient client, ICredentials credentials) => FindOrder(order).Client = client;

        public void AddFlexibleSumDiscount(decimal sum, IDiscountType discountType, IOrder order, ICredentials credentials) =>
            FindOrder(order).Discounts.Add(new HostDiscountItem { DiscountType = discountType, Sum = sum });

        public void ChangeSelectiveDiscount(IEnumerable<(Guid itemId, decimal sum)> discounts, IOrder order, IDiscountType discountType, ICredentials credentials)
        {
            var hostOrder = FindOrder(order);
            hostOrder.Discounts.RemoveAll(d => d.DiscountType.Id == discountType.Id);
            hostOrder.Discounts.Add(new HostDiscountItem { DiscountType = discountType, Sum = discounts.Sum(d => d.sum), ItemSums = discounts.ToList() });
        }

        /// <summary>
        /// Sets only Sum and ignores tipsSum and processedSum, whereas iikoFront takes them into
        /// account; it also throws InvalidCastException for a payment item that is not a
        /// HostPaymentItem.
        /// </summary>
        public void ChangePaymentItemSum(decimal sum, decimal tipsSum, decimal processedSum, IPaymentItem paymentItem, IOrder order, ICredentials credentials) =>
            ((HostPaymentItem)paymentItem).Sum = sum;

        public void DeletePaymentItem(IPaymentItem paymentItem, IOrder order, ICredentials credentials) => FindOrder(order).Payments.Remove(paymentItem);

        public void AddNotificationMessage(string message, string source) => Messages.Add(source + ": " + message);

        public void AddErrorMessage(string message, string source) => Messages.Add(source + ": " + message);

        public IDisposable RegisterPaymentSystem(IPaymentProcessor paymentProcessor, bool canProcessPaymentsSilently, FiscalPaymentTypeGroup fiscalPaymentTypeGroup) =>
            Keep(PaymentProcessors, paymentProcessor);

        public IDisposable RegisterChequeTaskProcessor(IChequeTaskProcessor chequeTaskProcessor) => Keep(ChequeTaskProcessors, chequeTaskProcessor);

        public IDisposable AddButtonToOrderEditScreen(string caption, Action<(IOrder order, IOperationService operationService, IViewManager viewManager)> callback)
        {
            OrderEditScreenButtons[caption] = callback;
            return new Removal(() => OrderEditScreenButtons.Remove(caption));
        }

        public IDisposable RegisterExternalOperation(string pluginName, string operationName, Func<(string request, IOperationService operationService, IViewManager viewManager, Guid callerTerminalId), string> handler)
        {
            lock (externalOperations)
                externalOperations[(pluginName, operationName)] = handler;
            return new Removal(() => { lock (externalOperations) externalOperations.Remove((pluginName, operationName)); });
        }

        /// <summary>
        /// Runs the handler registered in this same process, whereas iikoFront delivers the call to
        /// the plug-in on the given terminal; here moduleId is ignored and terminal is only
        /// recorded, a missing handler gives default(TResponse), and the casts through object work
        /// only when TRequest and TResponse are string.
        /// </summary>
        public TResponse CallExternalOperation<TRequest, TResponse>(int moduleId, string pluginName, string operationName, TRequest request, ITerminal terminal)
        {
            Func<(string, IOperationService, IViewManager, Guid), string> handler;
            lock (externalOperations)
            {
                ExternalCalls.Add((terminal, operationName, request));
                externalOperations.TryGetValue((pluginName, operationName), out handler);
            }
            return handler == null ? default(TResponse) : (TResponse)(object)handler(((string)(object)request, this, null, HostTerminal.Id));
        }

        private HostOrder FindOrder(IOrder order) => Orders.Single(o => o.Id == order.Id);

        private static IDisposable Keep<T>(List<T> list, T item)
        {
            list.Add(item);
            return new Removal(() => list.Remove(item));
        }

        private class Removal : IDisposable
        {
            private readonly Action remove;

            public Removal(Action remove)
            {
                this.remove = remove;
            }

            public void Dispose() => remove();
        }
    }
}
