// Stands in for the iikoFront program: its log, its data folder, and plain orders, menu items, guests and terminals.
using System;
using System.Collections.Generic;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;

namespace Resto.Front.Api.Host
{
    /// <summary>
    /// Prints each entry to the console with a level prefix, whereas iikoFront's plug-in log writes
    /// to its log files.
    /// </summary>
    public class ConsoleLog : ILog
    {
        public void Info(string message) => Console.WriteLine("INFO " + message);

        public void InfoFormat(string format, params object[] args) => Info(string.Format(format, args));

        public void Error(string message) => Console.WriteLine("ERROR " + message);
    }

    public class HostIntegration : IIntegrationService
    {
        private readonly string dataFolder;

        public HostIntegration(string dataFolder)
        {
            this.dataFolder = dataFolder;
        }

        public string GetDataStorageDirectoryPath() => dataFolder;
    }

    public class HostCredentials : ICredentials
    {
        public string Pin { get; set; }
    }

    public class HostTerminal : ITerminal
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; }
    }

    public class HostClient : IClient
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; }
        public List<PhoneDto> Phones { get; set; } = new List<PhoneDto>();
        public string CardNumber { get; set; }
        public DateTime DateCreated { get; set; }
    }

    public class HostPaymentType : IPaymentType
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; }
        public PaymentTypeKind Kind { get; set; }
        public string PaymentSystemKey { get; set; }
    }

    public class HostPaymentItem : IPaymentItem
    {
        public IPaymentType Type { get; set; }
        public decimal Sum { get; set; }
    }

    public class HostDiscountItem : IDiscountItem
    {
        public IDiscountType DiscountType { get; set; }
        public decimal Sum { get; set; }
        public List<(Guid itemId, decimal sum)> ItemSums { get; set; }
    }

    /// <summary>
    /// Every sum here is a plain setter that nothing recalculates, so adding items, discounts or
    /// payments leaves FullSum, ResultSum and ProcessedPaymentsSum as they were set, whereas
    /// iikoFront recomputes an order's sums as it changes.
    /// </summary>
    public class HostOrder : IOrder
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public int Number { get; set; }
        public OrderStatus Status { get; set; }
        public decimal FullSum { get; set; }
        public decimal ResultSum { get; set; }
        public decimal ProcessedPaymentsSum { get; set; }
        public DateTime? CloseTime { get; set; }
        public IUser Cashier { get; set; }
        public IUser Waiter { get; set; }
        public IClient Client { get; set; }
        public List<ITable> Tables { get; } = new List<ITable>();
        public List<IOrderItem> Items { get; } = new List<IOrderItem>();
        public List<HostDiscountItem> Discounts { get; } = new List<HostDiscountItem>();
        public List<IPaymentItem> Payments { get; } = new List<IPaymentItem>();

        IReadOnlyList<ITable> IOrder.Tables => Tables;
        IReadOnlyList<IOrderItem> IOrder.Items => Items;
        IReadOnlyList<IDiscountItem> IOrder.Discounts => Discounts;
        IReadOnlyList<IPaymentItem> IOrder.Payments => Payments;
    }

    public class HostProduct : IProduct
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; }
    }

    public class HostModifier : IOrderModifierItem
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public bool Deleted { get; set; }
        public IProduct Product { get; set; }
        public decimal Price { get; set; }
        public decimal Amount { get; set; } = 1;
        public decimal ResultSum { get; set; }
    }

    /// <summary>
    /// ResultSum is set by hand and is not derived from Price, Amount or the modifiers, unlike
    /// iikoFront, where an item's sums follow from them.
    /// </summary>
    public class HostProductItem : IOrderProductItem
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public bool Deleted { get; set; }
        public decimal Amount { get; set; } = 1;
        public IProduct Product { get; set; }
        public string CommodityMark { get; set; }
        public decimal Price { get; set; }
        public decimal ResultSum { get; set; }
        public List<HostModifier> AssignedModifiers { get; } = new List<HostModifier>();

        IReadOnlyList<IOrderModifierItem> IOrderProductItem.AssignedModifiers => AssignedModifiers;
    }

    public class HostComponent : IOrderCompoundItemComponent
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public IProduct Product { get; set; }
        public decimal Price { get; set; }
        public decimal ResultSum { get; set; }
        public List<HostModifier> Modifiers { get; } = new List<HostModifier>();

        IReadOnlyList<IOrderModifierItem> IOrderCompoundItemComponent.Modifiers => Modifiers;
    }

    public class HostCompoundItem : IOrderCompoundItem
    {
        public bool Deleted { get; set; }
        public decimal Amount { get; set; } = 1;
        public HostComponent PrimaryComponent { get; set; }
        public HostComponent SecondaryComponent { get; set; }
        public List<HostModifier> CommonModifiers { get; } = new List<HostModifier>();

        IOrderCompoundItemComponent IOrderCompoundItem.PrimaryComponent => PrimaryComponent;
        IOrderCompoundItemComponent IOrderCompoundItem.SecondaryComponent => SecondaryComponent;
        IReadOnlyList<IOrderModifierItem> IOrderCompoundItem.CommonModifiers => CommonModifiers;
    }
}
