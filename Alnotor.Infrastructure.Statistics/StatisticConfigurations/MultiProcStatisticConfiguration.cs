using System.Collections.Generic;
using Alnotor.Infrastructure.Statistics.Processor;
using Alnotor.Infrastructure.Statistics.Storage;

namespace Alnotor.Infrastructure.Statistics.StatisticConfigurations
{
    /// <summary>
    /// Which statistics are collected.
    /// </summary>
    public enum TargetStatisticType
    {
        All
    }

    /// <summary>
    /// The settings Statistic.Init takes, for a storage that several processes share.
    /// </summary>
    public class MultiProcStatisticConfiguration
    {
        public MultiProcStatisticConfiguration(TargetStatisticType target)
        {
            Target = target;
        }

        public TargetStatisticType Target { get; }

        /// <summary>
        /// Start handing queued events to the processor at Init.
        /// </summary>
        public bool AutoStart { get; set; }

        public IEventProcessor EventProcessor { get; set; }

        public IStatisticStorage Storage { get; set; }

        /// <summary>
        /// Processors that get every event beside the main one.
        /// </summary>
        public List<IEventProcessor> AdditionalProcessors { get; set; }
    }
}
