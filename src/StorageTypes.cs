/*
 * Per-order record, matched by orderId in a ListStorage. It holds the client found, bonus amount,
 * server purchase response, check number, cash and card cheque payments, payment lists, check ids
 * and the check request, plus processed, refunded and banquet flags.
 */
using Resto.Front.Api.Data.Device.Tasks;
using System;
using System.Collections.Generic;

namespace Resto.Front.Api.M2Plugin
{
    public class M2Data: IStorageItem
    {
        public Guid orderId { get; set; }
        public ClientResponse client { get; set; }
        public decimal bonus { get; set; }
        public PurchaseResponse purchase { get; set; }
        public bool? processed { get; set; }
        public int? check_number { get; set; }

        public List<ChequePayment> cash { get; set; }
        public List<ChequePayment> card { get; set; }
        public bool refunded { get; set; } = false;

        public List<Payment> non_fiscal { get; set; }
        public List<Payment> fiscal { get; set; }
        public List<Guid> check_ids { get; set; }
        public string transaction_type { get; set; }
        public Order request { get; set; }
        public bool banquet { get; set; }
    }
}
