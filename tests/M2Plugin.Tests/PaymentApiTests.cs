/*
 * Checks that PaymentApi.GetRows flattens an order into one row per product, compound component
 * and modifier. Each row carries the product id as a string, the position id, the amount and the
 * price.
 */
using System.Linq;
using Resto.Front.Api.Host;
using Xunit;

namespace Resto.Front.Api.M2Plugin.Tests
{
    public class PaymentApiTests
    {
        /// <summary>
        /// Modifiers get Amount 2, which differs from the product's Amount 3, so the expected rows
        /// show which amount each row takes.
        /// </summary>
        private static HostModifier Modifier(decimal price) => new HostModifier { Product = new HostProduct(), Price = price, Amount = 2 };

        [Fact]
        public void GetRowsGivesARowForEachItemComponentAndModifierInOrder()
        {
            var product = new HostProductItem { Product = new HostProduct(), Price = 100, Amount = 3 };
            product.AssignedModifiers.Add(Modifier(10));
            var compound = new HostCompoundItem
            {
                Amount = 2,
                PrimaryComponent = new HostComponent { Product = new HostProduct(), Price = 200 },
                SecondaryComponent = new HostComponent { Product = new HostProduct(), Price = 220 }
            };
            compound.PrimaryComponent.Modifiers.Add(Modifier(20));
            compound.SecondaryComponent.Modifiers.Add(Modifier(22));
            compound.CommonModifiers.Add(Modifier(30));
            var order = new HostOrder { Items = { product, compound } };

            var rows = PaymentApi.GetRows(order, 1);

            // Rows follow a fixed order: an item, then its modifiers; for a compound, the primary
            // component and its modifiers, then the secondary component and its modifiers, then
            // the common modifiers. The product's modifier keeps its own 2 rather than 3 or 6.
            // Components, which set no amount, take the compound's 2.
            var expected = new[]
            {
                (product.Product.Id, product.Id, 3m, 100m),
                (product.AssignedModifiers[0].Product.Id, product.AssignedModifiers[0].Id, 2m, 10m),
                (compound.PrimaryComponent.Product.Id, compound.PrimaryComponent.Id, 2m, 200m),
                (compound.PrimaryComponent.Modifiers[0].Product.Id, compound.PrimaryComponent.Modifiers[0].Id, 2m, 20m),
                (compound.SecondaryComponent.Product.Id, compound.SecondaryComponent.Id, 2m, 220m),
                (compound.SecondaryComponent.Modifiers[0].Product.Id, compound.SecondaryComponent.Modifiers[0].Id, 2m, 22m),
                (compound.CommonModifiers[0].Product.Id, compound.CommonModifiers[0].Id, 2m, 30m)
            };
            Assert.Equal(expected.Select(e => (e.Item1.ToString(), e.Item2, (decimal?)e.Item3, e.Item4)),
                rows.Select(r => (r.ArticleUID, r.PositionUID, r.NeedValue, r.Price)));
        }
    }
}
