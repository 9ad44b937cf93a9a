// Stands in for the iikoFront SDK (Resto.Front.Api): terminals, users, guests, screens and change events.
using System;
using Resto.Front.Api.Data.Orders;

namespace Resto.Front.Api.Data.Organization
{
    public interface ITerminal
    {
        Guid Id { get; }
        string Name { get; }
    }

    public interface IPointOfSale
    {
    }

    public interface ICafeSession
    {
        int Number { get; }
    }
}

namespace Resto.Front.Api.Data.Security
{
    public interface IUser
    {
        Guid Id { get; }
        string Name { get; }
        string CellPhone { get; }
    }

    public interface ICredentials
    {
    }
}

namespace Resto.Front.Api.Data.Brd
{
    public interface IClient
    {
        Guid Id { get; }
    }

    public class PhoneDto
    {
        public string PhoneValue { get; set; }
        public bool IsMain { get; set; }
    }
}

namespace Resto.Front.Api.Data.Screens
{
    public interface IScreen
    {
    }

    public interface IScreenWithOrder : IScreen
    {
        IOrder Order { get; }
    }
}

namespace Resto.Front.Api.Data.Common
{
    /// <summary>
    /// Empty in this stub, whereas the SDK's version carries the changed entity and the kind of
    /// change.
    /// </summary>
    public class EntityChangedEventArgs<T>
    {
    }
}
