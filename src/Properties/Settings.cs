using System;
using System.Configuration;

namespace Resto.Front.Api.M2Plugin.Properties
{
    /// <summary>
    /// The plug-in's settings, read from its .dll.config (see App.config)
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        /// <summary>
        /// Synchronized wraps the instance so settings can be read from several threads.
        /// </summary>
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        // The M2 server's base address
        [ApplicationScopedSetting]
        [DefaultSettingValue("http://localhost/")]
        public string server => (string)this[nameof(server)];

        // The bearer token for the M2 server
        [ApplicationScopedSetting]
        [DefaultSettingValue("")]
        public string token => (string)this[nameof(token)];

        // The M2 sale place id
        [ApplicationScopedSetting]
        [DefaultSettingValue("")]
        public string sale_place => (string)this[nameof(sale_place)];

        // The name of the iiko discount type that carries M2 discounts
        [ApplicationScopedSetting]
        [DefaultSettingValue("M2")]
        public string discount_name => (string)this[nameof(discount_name)];

        /// <summary>
        /// The per-request timeout that MyWebClient applies to POST calls, parsed as
        /// hours:minutes:seconds, so the default is 30 seconds. POSTLong does not use it.
        /// </summary>
        [ApplicationScopedSetting]
        [DefaultSettingValue("00:00:30")]
        public TimeSpan request_timeout => (TimeSpan)this[nameof(request_timeout)];

        // Shows the checked-in client on the guest display
        [ApplicationScopedSetting]
        [DefaultSettingValue("False")]
        public bool enable_guest_display => (bool)this[nameof(enable_guest_display)];

        // The PIN of the manager who authorises M2 discounts
        [ApplicationScopedSetting]
        [DefaultSettingValue("<MANAGER_PIN>")]
        public string manager_pin => (string)this[nameof(manager_pin)];

        // The PIN that authorises changing or deleting an M2 payment
        [ApplicationScopedSetting]
        [DefaultSettingValue("<PIN>")]
        public string payment_pin => (string)this[nameof(payment_pin)];

        // The PIN that authorises finding, creating and attaching iiko guests
        [ApplicationScopedSetting]
        [DefaultSettingValue("<operator-pin>")]
        public string operator_pin => (string)this[nameof(operator_pin)];
    }
}
