/*
 * Types for client discount sync. ClientsList is what PaymentApi.GetDiscounts deserializes; each
 * of its data entries gives an old and a new sync id with a list of clients. ClientsStorage pairs
 * a revision number with a client list.
 */
using System.Collections.Generic;

namespace Resto.Front.Api.M2Plugin
{
    public class Client
    {
        public long ClientOID { get; set; }
        public string DiscountCard { get; set; }
        public string Phone { get; set; }
        public decimal Discount { get; set; }
        public bool IsDel { get; set; }
    }

    public class Datum
    {
        public int OldSyncID { get; set; }
        public int NewSyncID { get; set; }
        public List<Client> Clients { get; set; }
    }

    public class ClientsList
    {
        public string requestKey { get; set; }
        public object error { get; set; }
        public List<Datum> data { get; set; }
    }

    public class ClientsStorage
    {
        public int revision { get; set; }
        public List<Client> clients { get; set; }
    }
}
