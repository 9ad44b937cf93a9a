/*
 * Keeps plugin state in JSON files under the front's data storage directory. Storage<T> loads one
 * object when constructed and writes it back on Save. ListStorage<T> keeps a list of per-order
 * items in such a file and, after changes, pushes an item or its deletion to the other terminals
 * in the background. Callers change the objects GetData returns in place, then call Save or
 * SaveAndSync.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Resto.Front.Api.M2Plugin
{
    public class Storage<T> where T : class, new()
    {
        private string filename;
        private T data;
        private object lock_obj = new object();
        /// <summary>
        /// A missing file, or one holding JSON null, yields a new T. The result is saved at once,
        /// so the file exists after construction; invalid JSON throws from here.
        /// </summary>
        public Storage(string filename)
        {
            this.filename = filename;
            string path = Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), filename);
            if (!File.Exists(path))
            {
                this.data = new T();
            } else
            {
                this.data = JsonConvert.DeserializeObject<T>(File.ReadAllText(path));
                if (this.data == null)
                    this.data = new T();
            }
            this.Save();
        }

        public void Save()
        {
            // Keeps concurrent Save calls on this instance from writing the file at the same time.
            lock (lock_obj)
            {
                string path = Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), filename);
                File.WriteAllText(path, JsonConvert.SerializeObject(this.data));
            };
        }

        public void RemoveAllData()
        {
            this.data = new T();
            this.Save();
        }

        /// <summary>
        /// Returns the live object, not a copy; changes reach the file only on a later Save.
        /// </summary>
        public T GetData()
        {
            return data;
        }
    }

    public class ListStorage<T> where T: IStorageItem
    {
        private Storage<List<T>> storage;

        public ListStorage(string filename)
        {
            this.storage = new Storage<List<T>>(filename);
        }

        public void AddData(T item, bool sync = true)
        {
            this.storage.GetData().Add(item);
            this.Save();

            if (sync)
                this.Sync(item.orderId, false);
        }

        public void RemoveData(Guid OrderId, bool sync = true)
        {
            this.storage.GetData().RemoveAll(a => a.orderId == OrderId);
            this.Save();

            if (sync)
                this.Sync(OrderId, true);
        }

        /// <summary>
        /// When several items share an order id, the last one wins, since AddData never replaces
        /// earlier ones.
        /// </summary>
        internal T GetData(Guid OrderId)
        {
            return this.storage.GetData().LastOrDefault(a => a.orderId == OrderId);
        }

        internal List<T> GetAllData()
        {
            return this.storage.GetData();
        }

        public void Sync(Guid orderId, bool deleted)
        {
            // Runs on a thread-pool task, so the caller does not wait for the other terminals.
            Task.Run(() =>
            {
                var terminals = PluginContext.Operations.GetTerminals();

                // Read when the task runs, so it sees changes made after Sync was called. Nothing
                // is sent for a non-deleted order with no stored item.
                var item = this.GetData(orderId);

                if (item == null && !deleted)
                    return;

                // With no host terminal the comparison is with null, which every Id passes, so
                // every terminal is called.
                foreach (var t in terminals.Where(
                    a => a.Id != (PluginContext.Operations.GetHostTerminal()?.Id
                )))
                {
                    // A failure on one terminal is swallowed so the remaining terminals are still
                    // called.
                    try
                    {
                        if (deleted)
                        {
                            PluginContext.Operations.CallExternalOperation<string, string>(
                                21016318,
                                "Resto.Front.Api.M2Plugin",
                                "SyncDeleted",
                                orderId.ToString(),
                                t
                            );
                        }
                        else
                        {
                            PluginContext.Operations.CallExternalOperation<string, string>(
                                21016318,
                                "Resto.Front.Api.M2Plugin",
                                "Sync",
                                JsonConvert.SerializeObject(item),
                                t
                            );
                        }
                    }
                    catch
                    {
                    }
                }
            });
        }

        public void SaveAndSync(Guid orderId, bool deleted = false)
        {
            this.storage.Save();
            this.Sync(orderId, deleted);
        }
        
        public void Save()
        {
            this.storage.Save();
        }

        internal void RemoveAllData()
        {
            this.storage.RemoveAllData();
        }
    }
}
