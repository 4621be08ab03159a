// Stand-in for the Dataport library, working on PostgreSQL: the waiting items, the processed ones and the log.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Threading;
using System.Xml.Linq;

namespace Microsoft.Dynamics.AX.Dataport
{
    public class DataportQueue
    {
        bool processingEnabled;

        public DataportQueue()
        {
            Items = new ObservableCollection<DataportQueueItem>();
            History = new List<DataportQueueItem>();
        }

        public ObservableCollection<DataportQueueItem> Items { get; private set; }

        public IList<DataportQueueItem> History { get; private set; }

        // Enabling processes the items on the current thread's dispatcher, one posted operation per item, so that a
        // shutdown asked for by another thread takes effect after the item in flight.
        public bool ProcessingEnabled
        {
            get { return processingEnabled; }
            set
            {
                processingEnabled = value;
                PostNext(Dispatcher.CurrentDispatcher);
            }
        }

        public static void SaveItems(IEnumerable<DataportQueueItem> items, string path)
        {
            new XElement("Items", items.Select(i => new XElement("Item",
                new XElement("Table", i.TableName),
                new XElement("Direction", i.Direction),
                new XElement("File", i.FileName),
                new XElement("Status", i.Status),
                new XElement("Error", i.ErrorMessage)))).Save(path);
        }

        void PostNext(Dispatcher dispatcher)
        {
            if (processingEnabled && Items.Count > 0)
            {
                dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() => ProcessFirst(dispatcher)));
            }
        }

        void ProcessFirst(Dispatcher dispatcher)
        {
            var item = Items[0];
            item.Process();
            History.Add(item);
            Items.Remove(item);
            PostNext(dispatcher);
        }
    }
}
