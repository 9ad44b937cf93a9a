/*
 * Holds an order's identifier, number, optional table, date, cashier and waiter names, two sums,
 * and its list of item records.
 */
using System;
using System.Collections.Generic;

namespace Resto.Front.Api.M2Plugin
{
    class M2Order
    {
        public M2Order()
        {
        }

        public Guid id { get; set; }
        public int number { get; set; }
        public int? table { get; set; }
        public DateTime date { get; set; }
        public string cashier { get; set; }
        public string waiter { get; set; }
        public decimal result_sum { get; set; }
        public decimal full_sum { get; set; }
        /// <summary>
        /// Starts as null, because the empty constructor creates no list.
        /// </summary>
        public List<M2OrderItem> items { get; set; }
    }
}
