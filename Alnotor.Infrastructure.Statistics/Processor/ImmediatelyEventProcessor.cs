using Alnotor.Infrastructure.Statistics.Event;
using Alnotor.Infrastructure.Statistics.Storage;

namespace Alnotor.Infrastructure.Statistics.Processor
{
    /// <summary>
    /// Stores each event's data at once: open, store, close, so the cross-process lock on the file
    /// is held only while writing.
    /// </summary>
    public class ImmediatelyEventProcessor : IEventProcessor
    {
        public void Process(IEvent evnt, IStatisticStorage storage)
        {
            if (evnt == null || storage == null || !storage.Open(true))
            {
                return;
            }
            try
            {
                storage.Store(evnt.GetData());
            }
            finally
            {
                storage.Close();
            }
        }
    }
}
