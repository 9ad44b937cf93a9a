/*
 * Holds one modifier's identifier, name, number, and nullable price, quantity and resulting sum as
 * settable properties.
 */
using System;

namespace Resto.Front.Api.M2Plugin
{
    class M2ModifierItem
    {
        public Guid id { get; set; }
        public string name { get; set; }
        public string number { get; set; }
        public decimal? price { get; set; }
        public decimal? quantity { get; set; }
        public decimal? result_sum { get; set; }
    }
}
