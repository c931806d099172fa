using Alnotor.Infrastructure.Statistics.Event;
using Alnotor.Infrastructure.Statistics.Storage;

namespace Alnotor.Infrastructure.Statistics.Processor
{
    /// <summary>
    /// Handles the events that Statistic takes from its queue.
    /// </summary>
    public interface IEventProcessor
    {
        void Process(IEvent evnt, IStatisticStorage storage);
    }
}
