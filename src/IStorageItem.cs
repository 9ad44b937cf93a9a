/*
 * Gives stored items one shared member: the Guid of their order.
 */
using System;

namespace Resto.Front.Api.M2Plugin
{
    public interface IStorageItem
    {
        Guid orderId { get; }
    }
}
