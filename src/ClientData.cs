/*
 * Plain data types that the plugin's JSON requests and responses map onto. They cover a client
 * profile with its point balance and discount, response envelopes that pair a requestKey and an
 * error with a payload, and the Row type. Row carries per-position prices, discounts and points
 * both in requests and in the purchase response. None of them holds logic; PaymentApi fills and
 * reads them.
 */
using System;
using System.Collections.Generic;

namespace Resto.Front.Api.M2Plugin
{
    public class ClientResponseData
    {
        public long OID { get; set; }
        public object Surname { get; set; }
        public string Name { get; set; }
        public object Petronimic { get; set; }
        public string FullName { get; set; }
        public string Phone { get; set; }
        /// <summary>
        /// Nullable, so an absent balance stays null; GetPurchase treats null as 0 when it caps the
        /// claimed points.
        /// </summary>
        public decimal? PointAvailable { get; set; }
        public string DiscountCard { get; set; }
        public object Note { get; set; }
        public string Image { get; set; }
        public decimal Discount { get; set; }
    }

    public class ClientResponse
    {
        public string requestKey { get; set; }
        public Error error { get; set; }
        public ClientResponseData data { get; set; }
        public bool offline { get; set; }
    }

    public class BaseResponse
    {
        public string requestKey { get; set; }
        public Error error { get; set; }
    }

    public class Row
    {
        public string ArticleUID { get; set; }
        public decimal? NeedValue { get; set; }
        public decimal Price { get; set; }
        public decimal? Discount { get; set; }
        public decimal? PointSpent { get; set; }
        public decimal? PointReceive { get; set; }
        public decimal TotalPrice { get; set; }
        /// <summary>
        /// Internal setters: GetRows and ReserveBonus set these inside this assembly.
        /// </summary>
        public Guid PositionUID { get; internal set; }
        public int ItemIndex { get; internal set; }
        public decimal? SaleValue { get; set; }
    }

    public class PurchaseResponse
    {
        public string requestKey { get; set; }
        public Error error { get; set; }
        public List<Row> data { get; set; }
    }

    public class Error
    {
        public string message { get; set; }
    }
}
