/*
 * Reports each successful fiscal cheque to an external purchase API and records the outcome per
 * order. AfterDoCheckAction reads the order and its stored M2Plugin.Storage entry. It splits the
 * order's payments into fiscal and non-fiscal lists by matching name-plus-amount keys against the
 * cheque's cash and card payments. It then builds a purchase request and sends it through
 * PaymentApi. Once the try block is entered, the finally block saves and syncs the storage entry,
 * even after an early return or an exception. The other processor hooks do nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Resto.Front.Api.Data.Device;
using Resto.Front.Api.Data.Device.Results;
using Resto.Front.Api.Data.Device.Tasks;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Devices;
using Resto.Front.Api.UI;

namespace Resto.Front.Api.M2Plugin
{
	public class ChequeTaskProcessor : IChequeTaskProcessor
	{
		public bool IsPrimary => true;

		public void AfterDoCheckAction(ChequeTask chequeTask, PostResult result, ICashRegisterInfo device, IViewManager viewManager)
		{
			Guid orderCheckId = Guid.Empty;
			// The cast to BillTask sits outside the try block, so a cheque task of any other type
			// throws to the caller.
			var order = PluginContext.Operations.TryGetOrderById(((BillTask)chequeTask).OrderId);
			PluginContext.Log.Info($"AfterDoCheckAction. ChequeTask.OrderId: '{((BillTask)chequeTask).OrderId}'. Order{(order == null ? " not found" : $" #{order.Number}/{order.Status}")} \r\nChequeTask:\r\n{JsonConvert.SerializeObject(chequeTask)}\r\nPostResult:\r\n{JsonConvert.SerializeObject(result)}");

			// A failed cheque returns before the try block, so its storage entry is neither
			// changed nor synced.
			if (!result.Success)
				return;

			try
			{
				// A cancellation is handled like a refund: both send "REFUND" and neither adds a
				// check id.
				var isRefund = ((BillTask)chequeTask).IsRefund || ((BillTask)chequeTask).IsCancellation;
				var transaction_type = isRefund ? "REFUND" : "PAYMENT";
				var sdata = M2Plugin.Storage.GetData(((BillTask)chequeTask).OrderId);
				PluginContext.Log.Info($"StorageData: {JsonConvert.SerializeObject(sdata, new JsonSerializerSettings { ReferenceLoopHandling = ReferenceLoopHandling.Ignore })}");
				if (sdata != null)
				{
					if (sdata.check_ids == null)
						sdata.check_ids = new List<Guid>();

					// Once an entry is marked refunded, later cheques for the order are ignored,
					// though the finally block still saves it.
					if (sdata.refunded)
						return;

					sdata.check_number = (result as CashRegisterResult)?.SaleNumber;
					// Keys join the payment name with the amount to two decimals, so a cash
					// payment "Cash" of 150 becomes "Cash150.00". An order payment counts as
					// fiscal only if its type name and amount give the same key.
					var fiscal_name = chequeTask.CashPayments.Select(x => x.Name + x.Sum.ToString("0.00")).ToList().Concat(chequeTask.CardPayments.Select(x => x.Name + x.Sum.ToString("0.00"))).ToList();
					PluginContext.Log.Info($"Fiscal: {JsonConvert.SerializeObject(fiscal_name)}");
					PluginContext.Log.Info($"Payments: {JsonConvert.SerializeObject(order?.Payments ?? new object(), new JsonSerializerSettings { ReferenceLoopHandling = ReferenceLoopHandling.Ignore })}");

					sdata.transaction_type = transaction_type;
					sdata.non_fiscal = order?.Payments.Where(x => !fiscal_name.Contains(x.Type.Name + x.Sum.ToString("0.00"))).Select(x => new Payment { Kind = x.Type.Kind.ToString(), Name= x.Type.Name, PayType = "NON_FISCAL", Summ = x.Sum }).ToList() ?? new List<Payment>();
					sdata.fiscal = order?.Payments.Where(x => fiscal_name.Contains(x.Type.Name + x.Sum.ToString("0.00"))).Select(x => new Payment { Kind = x.Type.Kind.ToString(), Name = x.Type.Name, PayType = "FISCAL", Summ = x.Sum }).ToList() ?? new List<Payment>();
					// If no order payment matched but the cheque had payments, the fiscal list is
					// rebuilt from the cheque itself. Kind comes from the payment type with the
					// same name, or null if no type has that name.
					if (sdata.fiscal.Count == 0 && fiscal_name.Count > 0)
					{
						var ptypes = PluginContext.Operations.GetPaymentTypes();
						sdata.fiscal = chequeTask.CashPayments.Select(x => new Payment { Kind = ptypes.FirstOrDefault(a => a.Name == x.Name)?.Kind.ToString(), PayType = "FISCAL", Summ = x.Sum, Name = x.Name }).ToList();
						sdata.fiscal.AddRange(chequeTask.CardPayments.Select(x => new Payment { Kind = ptypes.FirstOrDefault(a => a.Name == x.Name)?.Kind.ToString(), PayType = "FISCAL", Summ = x.Sum, Name = x.Name }).ToList());
						// The non-fiscal list is cleared only when the cheque covers the whole
						// bill. For example, a 500 cash cheque on a bill with ResultSum 500 clears
						// it, while a ResultSum of 800 keeps it.
						if (sdata.non_fiscal.Count > 0)
							if (chequeTask.CashPayments.Sum(x => x.Sum) + chequeTask.CardPayments.Sum(x => x.Sum) == ((BillTask)chequeTask).ResultSum)
								sdata.non_fiscal.Clear();
					}
					PluginContext.Log.Info($"Data: {JsonConvert.SerializeObject(sdata)}");

					if (sdata.bonus > 0)
					{
						// A bonus reservation is cancelled and zeroed when the order has no
						// payment of the plugin's own payment type, and the entry is saved
						// straight away.
						if (!(order?.Payments.Any(x => x.Type.Id == M2Plugin.PaymentType.Id) ?? false))
						{
							PaymentApi.CancelReserve(((BillTask)chequeTask).OrderId, sdata.client.data.OID, out string cancelError);
							sdata.bonus = 0;
							M2Plugin.Storage.SaveAndSync(((BillTask)chequeTask).OrderId, false);
						}
					}

					// Without the order, the previously stored request is resent and orderCheckId
					// stays Guid.Empty. That empty id is what a non-refund cheque then appends to
					// check_ids.
					var request = order == null ? sdata.request : M2Plugin.GetOrder(order, sdata.non_fiscal, sdata.fiscal, sdata.client, sdata.purchase, out orderCheckId, transaction_type, (result as CashRegisterResult)?.SaleNumber);
					var response = PaymentApi.SendPurchase(request, out string error);

					// Success needs both an empty transport error and a null response error. On
					// failure the request is kept on the entry with processed set to false.
					if (string.IsNullOrEmpty(error) && response.error == null)
						sdata.processed = true;
					else
					{
						sdata.request = request;
						sdata.processed = false;
					}

					if (!isRefund)
						sdata.check_ids.Add(orderCheckId);
				}
				else
				{
					// With neither stored data nor an order, there is nothing to build a request
					// from.
					if (order == null)
					{
						PluginContext.Log.Info($"Order not found for chequeTask.OrderId: '{((BillTask)chequeTask).OrderId}'");
						return;
					}
					// The entry is flagged as a banquet when the order's ResultSum is zero.
					sdata = new M2Data { orderId = ((BillTask)chequeTask).OrderId, client = null, bonus = 0, purchase = null, processed = null, check_ids = new List<Guid> { }, banquet = order.ResultSum == 0 };
					var fiscal_name = chequeTask.CashPayments.Select(x => x.Name + x.Sum.ToString("0.00")).ToList().Concat(chequeTask.CardPayments.Select(x => x.Name + x.Sum.ToString("0.00"))).ToList();
					PluginContext.Log.Info($"Fiscal: {JsonConvert.SerializeObject(fiscal_name)}");
					sdata.transaction_type = transaction_type;
					sdata.non_fiscal = order?.Payments.Where(x => !fiscal_name.Contains(x.Type.Name + x.Sum.ToString("0.00"))).Select(x => new Payment { Kind = x.Type.Kind.ToString(), Name = x.Type.Name, PayType = "NON_FISCAL", Summ = x.Sum }).ToList() ?? new List<Payment>();
					sdata.fiscal = order?.Payments.Where(x => fiscal_name.Contains(x.Type.Name + x.Sum.ToString("0.00"))).Select(x => new Payment { Kind = x.Type.Kind.ToString(), Name = x.Type.Name, PayType = "FISCAL", Summ = x.Sum }).ToList() ?? new List<Payment>();
					// Every order payment lands in exactly one list, so both lists are empty only
					// when the order has no payments. In that case the cheque's own payments are
					// used as fiscal.
					if (sdata.fiscal.Count == 0 && sdata.non_fiscal.Count == 0)
					{
						var ptypes = PluginContext.Operations.GetPaymentTypes();
						sdata.fiscal = chequeTask.CashPayments.Select(x => new Payment { Kind = ptypes.FirstOrDefault(a => a.Name == x.Name)?.Kind.ToString(), PayType = "FISCAL", Summ = x.Sum, Name = x.Name }).ToList();
						sdata.fiscal.AddRange(chequeTask.CardPayments.Select(x => new Payment { Kind = ptypes.FirstOrDefault(a => a.Name == x.Name)?.Kind.ToString(), PayType = "FISCAL", Summ = x.Sum, Name = x.Name }).ToList());
					}
					PluginContext.Log.Info($"Data: {JsonConvert.SerializeObject(sdata)}");

					// A new entry has no client or purchase, so both are passed as null.
					var request = M2Plugin.GetOrder(order, sdata.non_fiscal, sdata.fiscal, null, null, out orderCheckId, transaction_type, (result as CashRegisterResult)?.SaleNumber);
					var response = PaymentApi.SendPurchase(request, out string error);

					if (string.IsNullOrEmpty(error) && response.error == null)
						sdata.processed = true;
					else
					{
						sdata.request = request;
						sdata.processed = false;
					}

					sdata.check_number = (result as CashRegisterResult)?.SaleNumber;
					sdata.cash = chequeTask.CashPayments;
					sdata.card = chequeTask.CardPayments;
					if (!isRefund)
						sdata.check_ids.Add(orderCheckId);
					// The entry is added to storage here; the sync happens in the finally block.
					M2Plugin.Storage.AddData(sdata, true);
				}
			}
			catch(Exception ex)
			{
				// Exceptions are logged and not rethrown, so a reporting error never reaches the
				// cash register flow.
				PluginContext.Log.Error(ex.ToString());
			}
			finally
			{
				M2Plugin.Storage.SaveAndSync(((BillTask)chequeTask).OrderId, false);
			}
		}

		/// <summary>
		/// This hook and the session, pay-in, pay-out and report hooks below are empty bodies that
		/// satisfy the interface.
		/// </summary>
		public void AfterOpenSession(ICashRegisterInfo device, PostResult result, IViewManager viewManager)
		{}

		public void AfterPayIn(ICashRegisterInfo device, decimal sum, PostResult result, IViewManager viewManager)
		{}

		public void AfterPayOut(ICashRegisterInfo device, decimal sum, PostResult result, IViewManager viewManager)
		{}

		public void AfterXReport(ICashRegisterInfo device, PostResult result, IViewManager viewManager)
		{}

		public void AfterZReport(ICashRegisterInfo device, PostResult result, IUser authUser, IViewManager viewManager)
		{}

		/// <summary>
		/// Returns null for every cheque; all reporting happens afterwards in AfterDoCheckAction.
		/// </summary>
		public BeforeDoCheckActionResult BeforeDoCheckAction(ChequeTask chequeTask, ICashRegisterInfo device, CashRegisterChequeExtensions chequeExtensions, IViewManager viewManager)
		{
			return null;
		}

		public void BeforeOpenSession(ICashRegisterInfo device, IUser authUser, IViewManager viewManager)
		{}

		public void BeforePayIn(ICashRegisterInfo device, decimal sumToPayIn, bool isCloseSession, IUser cashier, IViewManager viewManager)
		{}

		public void BeforePayOut(ICashRegisterInfo device, decimal availableSum, ref decimal sumToPayOut, bool isCloseSession, IUser cashier, IViewManager viewManager)
		{}

		public void BeforeXReport(ICashRegisterInfo device, IUser authUser, IViewManager viewManager)
		{}

		public void BeforeZReport(ICashRegisterInfo device, decimal cashRest, IUser authUser, IViewManager viewManager)
		{}
	}
}
