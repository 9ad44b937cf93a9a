/*
 * Attaches a client, found or created by phone number, to an order, authenticating each front
 * operation separately with the operator PIN from the plugin settings.
 */
using Resto.Front.Api.Data.Brd;
using System;
using System.Collections.Generic;

namespace Resto.Front.Api.M2Plugin
{
    public static class Helper
    {
        private static string OperatorPin => Properties.Settings.Default.operator_pin;

        /// <summary>
        /// Returns Guid.Empty and does nothing when operations is null or phone is empty. Lookup,
        /// creation and order lookup go through PluginContext.Operations, while the attach goes
        /// through the passed operations.
        /// </summary>
        public static Guid AddOrReplaceClient(Guid orderId, string phone, string name, IOperationService operations)
        {
            Guid client_id = Guid.Empty;
            if (operations != null && !string.IsNullOrEmpty(phone))
                try
                {
                    PluginContext.Log.Info("AddClient " + phone);
                    var client_by_phone = PluginContext.Operations.TryGetClientByPhone(phone,
                        PluginContext.Operations.AuthenticateByPin(OperatorPin));

                    if (client_by_phone == null)
                    {
                        // No client has this phone yet: create one with a fresh id, the given name
                        // and the phone as its main number.
                        client_by_phone = PluginContext.Operations.CreateClient(Guid.NewGuid(), name, new List<PhoneDto> { new PhoneDto { IsMain = true, PhoneValue = phone} }, null, DateTime.Now,
                            PluginContext.Operations.AuthenticateByPin(OperatorPin));
                    }

                    // Set before the attach, so if AddClientToOrder throws, the exception is only
                    // logged and the client's id is still returned.
                    client_id = client_by_phone.Id;

                    operations.AddClientToOrder(PluginContext.Operations.GetOrderById(orderId), client_by_phone,
                        PluginContext.Operations.AuthenticateByPin(OperatorPin));
                }
                catch (Exception ex)
                {
                    PluginContext.Log.Error(ex.ToString());
                }

            return client_id;
        }
    }
}
