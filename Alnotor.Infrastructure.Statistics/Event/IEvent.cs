using System.Collections.Generic;
using Alnotor.Infrastructure.Statistics.Storage;

namespace Alnotor.Infrastructure.Statistics.Event
{
    /// <summary>
    /// A statistics event: the records it stores.
    /// </summary>
    public interface IEvent
    {
        bool Important { get; }

        IEnumerable<IData> GetData();
    }

    /// <summary>
    /// An event that can be merged with another of the same name.
    /// </summary>
    public interface IAggregateEvent : IEvent
    {
        string Name { get; }

        IAggregateEvent Aggregate(IAggregateEvent data);
    }

    /// <summary>
    /// The queue of events waiting for the event processor.
    /// </summary>
    public interface IEventCollector
    {
        int MaxCapacity { get; set; }

        bool AddEvent(IEvent evnt);

        IEnumerable<IEvent> GetDataToStore(int maxCount);

        int GetRejectedCount();
    }
}
