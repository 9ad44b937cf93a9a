/*
 * Shape of a check for the loyalty server: check number, table, shift and date, totals, check
 * type, sale place, the client profile, item rows and payments. M2Data keeps one in its request
 * field.
 */
using System;
using System.Collections.Generic;

namespace Resto.Front.Api.M2Plugin
{
    public class Order
    {
        public Guid CheckUID { get; set; }
        public string CreditUID { get; set; }
        public int Check { get; set; }
        public int? Table { get; set; }
        public int? Shift { get; set; }
        public DateTime Date { get; set; }
        public object CashUser { get; set; }
        public object waiter { get; set; }
        public decimal ResultSumm { get; set; }
        public decimal FullSumm { get; set; }
        public string TypeCheck { get; set; }
        public string SalePlaceOID { get; set; }
        public ClientResponseData Client { get; set; }
        public List<OrderRow> Rows { get; set; }
        public List<Payment> Payments { get; set; }
    }
}
