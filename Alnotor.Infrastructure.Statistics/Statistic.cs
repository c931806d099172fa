using System;
using Alnotor.Infrastructure.Statistics.Event;
using Alnotor.Infrastructure.Statistics.Processor;
using Alnotor.Infrastructure.Statistics.StatisticConfigurations;

namespace Alnotor.Infrastructure.Statistics
{
    /// <summary>
    /// The statistics pipeline: events are queued in a SimpleEventCollector and, once started, handed
    /// to the event processor with the storage, and to every additional processor. A YandexMetricaEvent
    /// marked ForYandexProcessorOnly goes to the additional processors alone.
    /// </summary>
    public class Statistic
    {
        /// <summary>
        /// Events waiting beyond this are rejected.
        /// </summary>
        public const int MAX_QUEUE = 10000;

        private static readonly Statistic _instance = new Statistic();
        private readonly SimpleEventCollector _collector = new SimpleEventCollector(MAX_QUEUE);
        private readonly object _lockProcess = new object();
        private MultiProcStatisticConfiguration _configuration;
        private bool _started;

        public static Statistic Instance
        {
            get { return _instance; }
        }

        public void Init(MultiProcStatisticConfiguration configuration)
        {
            lock (_lockProcess)
            {
                _configuration = configuration;
                _started = configuration != null && configuration.AutoStart;
            }
            ProcessQueue();
        }

        /// <summary>
        /// Queues the event and, once started, processes the queue. Never throws.
        /// </summary>
        public void SendEvent(IEvent evnt)
        {
            try
            {
                if (!_collector.AddEvent(evnt) && evnt != null)
                {
                    Log.Write("Statistic: the event queue is full, events rejected: " + _collector.GetRejectedCount(), null);
                }
                ProcessQueue();
            }
            catch (Exception ex)
            {
                Log.Write("Statistic: failed to process an event", ex);
            }
        }

        private void ProcessQueue()
        {
            lock (_lockProcess)
            {
                if (!_started)
                {
                    return;
                }
                foreach (IEvent evnt in _collector.GetDataToStore(0))
                {
                    if (_configuration.AdditionalProcessors != null)
                    {
                        foreach (IEventProcessor processor in _configuration.AdditionalProcessors)
                        {
                            processor.Process(evnt, _configuration.Storage);
                        }
                    }
                    var metricaEvent = evnt as YandexMetricaEvent;
                    if (metricaEvent != null && metricaEvent.ForYandexProcessorOnly)
                    {
                        continue;
                    }
                    _configuration.EventProcessor?.Process(evnt, _configuration.Storage);
                }
            }
        }
    }
}
