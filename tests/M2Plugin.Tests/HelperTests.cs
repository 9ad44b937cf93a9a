/*
 * Checks Helper.AddOrReplaceClient against the in-memory host from HostSetup.Start. A phone
 * already on a host client attaches that client and creates none. An unknown phone creates a
 * client with the given name and that phone as its main one, then attaches it. The operator_pin
 * setting is the PIN used to authenticate, and an empty phone attaches nothing and returns
 * Guid.Empty. Each test builds its own host and order, so only the shared Settings.Default carries
 * state between tests, and the one test that changes it restores it.
 */
using System;
using System.Linq;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Host;
using Xunit;

namespace Resto.Front.Api.M2Plugin.Tests
{
    public class HelperTests
    {
        [Fact]
        public void AKnownPhoneAttachesThatClient()
        {
            var host = HostSetup.Start();
            var order = new HostOrder();
            host.Orders.Add(order);
            var known = new HostClient { Phones = { new PhoneDto { PhoneValue = "+79990000001" } } };
            host.Clients.Add(known);

            Assert.Equal(known.Id, Helper.AddOrReplaceClient(order.Id, "+79990000001", "Иван", host));
            Assert.Same(known, order.Client);
            Assert.Single(host.Clients);
        }

        [Fact]
        public void AnUnknownPhoneCreatesAClientWithThatMainPhone()
        {
            var host = HostSetup.Start();
            var order = new HostOrder();
            host.Orders.Add(order);

            var id = Helper.AddOrReplaceClient(order.Id, "+79990000002", "Мария", host);

            var created = host.Clients.Single();
            Assert.Equal(created.Id, id);
            Assert.Equal("Мария", created.Name);
            Assert.Equal("+79990000002", created.Phones.Single(p => p.IsMain).PhoneValue);
            Assert.Same(created, order.Client);
        }

        [Fact]
        public void TheGuestIsAttachedWithTheConfiguredOperatorPin()
        {
            var host = HostSetup.Start();
            var order = new HostOrder();
            host.Orders.Add(order);
            // Settings.Default is one instance for the whole process, so the Reload in finally
            // drops this in-memory value from the configuration before any other test reads
            // operator_pin.
            Properties.Settings.Default[nameof(Properties.Settings.operator_pin)] = "1234";
            try
            {
                Helper.AddOrReplaceClient(order.Id, "+79990000003", "Олег", host);
            }
            finally
            {
                Properties.Settings.Default.Reload();
            }

            // NotEmpty is needed because Assert.All also passes on an empty list, so without it a
            // call that never authenticated would pass.
            Assert.NotEmpty(host.Pins);
            Assert.All(host.Pins, pin => Assert.Equal("1234", pin));
        }

        [Fact]
        public void AnEmptyPhoneAttachesNothing()
        {
            var host = HostSetup.Start();
            var order = new HostOrder();
            host.Orders.Add(order);

            Assert.Equal(Guid.Empty, Helper.AddOrReplaceClient(order.Id, "", "Мария", host));
            Assert.Null(order.Client);
            Assert.Empty(host.Clients);
        }
    }
}
