// Stands in for the iikoFront SDK (Resto.Front.Api): orders, their items and what they hold.
using System;
using System.Collections.Generic;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;

namespace Resto.Front.Api.Data.Orders
{
    public enum OrderStatus
    {
        New,
        Bill,
        Closed
    }

    /// <summary>
    /// The SDK's order interface declares many more members than these, such as its guests and open
    /// time.
    /// </summary>
    public interface IOrder
    {
        Guid Id { get; }
        int Number { get; }
        OrderStatus Status { get; }
        decimal FullSum { get; }
        decimal ResultSum { get; }
        decimal ProcessedPaymentsSum { get; }
        DateTime? CloseTime { get; }
        IUser Cashier { get; }
        IUser Waiter { get; }
        IReadOnlyList<ITable> Tables { get; }
        IReadOnlyList<IOrderItem> Items { get; }
        IReadOnlyList<IDiscountItem> Discounts { get; }
        IReadOnlyList<IPaymentItem> Payments { get; }
    }

    public interface ITable
    {
        int Number { get; }
    }

    public interface IProduct
    {
        Guid Id { get; }
        string Name { get; }
    }

    public interface IOrderItem
    {
        bool Deleted { get; }
        decimal Amount { get; }
    }

    public interface IOrderProductItem : IOrderItem
    {
        Guid Id { get; }
        IProduct Product { get; }
        string CommodityMark { get; }
        decimal Price { get; }
        decimal ResultSum { get; }
        IReadOnlyList<IOrderModifierItem> AssignedModifiers { get; }
    }

    public interface IOrderCompoundItem : IOrderItem
    {
        IOrderCompoundItemComponent PrimaryComponent { get; }
        IOrderCompoundItemComponent SecondaryComponent { get; }
        IReadOnlyList<IOrderModifierItem> CommonModifiers { get; }
    }

    public interface IOrderCompoundItemComponent
    {
        Guid Id { get; }
        IProduct Product { get; }
        decimal Price { get; }
        decimal ResultSum { get; }
        IReadOnlyList<IOrderModifierItem> Modifiers { get; }
    }

    public interface IOrderModifierItem
    {
        Guid Id { get; }
        bool Deleted { get; }
        IProduct Product { get; }
        decimal Price { get; }
        decimal Amount { get; }
        decimal ResultSum { get; }
    }

    public interface IDiscountType
    {
        Guid Id { get; }
        string Name { get; }
    }

    public interface IDiscountItem
    {
        IDiscountType DiscountType { get; }
    }

    public class StornedPastOrderInfo
    {
        public PastOrderInfo PastOrderInfo { get; set; }
        public PastOrderInfo StornoOrderInfo { get; set; }
    }

    public class PastOrderInfo
    {
        public Guid OrderId { get; set; }
    }
}
