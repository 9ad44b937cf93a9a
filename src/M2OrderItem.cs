/*
 * Holds one order line's identifier, name, number, nullable price, quantity and sum, its modifier
 * records, and an excise string.
 */
using System;
using System.Collections.Generic;

namespace Resto.Front.Api.M2Plugin
{
    class M2OrderItem
    {
        public Guid id { get; set; }
        public string name { get; set; }
        public string number { get; set; }
        public decimal? price { get; set; }
        public decimal? quantity { get; set; }
        public decimal? result_sum { get; set; }
        public IEnumerable<M2ModifierItem> modifiers { get; set; }
        /// <summary>
        /// Only code in this assembly can set the excise value.
        /// </summary>
        public string excise { get; internal set; }
    }
}
