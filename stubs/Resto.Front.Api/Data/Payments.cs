// Stands in for the iikoFront SDK (Resto.Front.Api): payment types and the payments of an order.
using System;

namespace Resto.Front.Api.Data.Payments
{
    public enum PaymentTypeKind
    {
        Cash,
        Card
    }

    public enum FiscalPaymentTypeGroup
    {
        None
    }

    public interface IPaymentType
    {
        Guid Id { get; }
        string Name { get; }
        PaymentTypeKind Kind { get; }
    }

    public interface IPaymentItem
    {
        IPaymentType Type { get; }
        decimal Sum { get; }
    }

    public interface IPaymentDataContext
    {
    }
}
