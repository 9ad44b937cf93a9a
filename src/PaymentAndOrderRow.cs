/*
 * Payment lines and item rows of an Order check; Payment also fills the fiscal and non_fiscal
 * lists of M2Data. The amounts in OrderRow are nullable, so each may be left unset.
 */
using System;

namespace Resto.Front.Api.M2Plugin
{
    public class Payment
    {
        public string Name { get; set; }
        public string Kind { get; set; }
        public decimal Summ { get; set; }
        public string PayType { get; set; }
    }

    public class OrderRow
    {
        public int ItemIndex { get; set; }
        public string CreditItemIndex { get; set; }
        public Guid ArticleUID { get; set; }
        public string Name { get; set; }
        public string ExciseMark { get; set; }
        public decimal? Price { get; set; }
        public decimal? Count { get; set; }
        public decimal? TotalSumm { get; set; }
        public decimal? Discount { get; set; }
    }
}
