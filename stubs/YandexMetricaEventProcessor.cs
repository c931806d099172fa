// Stand-in for the processor that reports to an outside web analytics service, which can't be had
// here. It sends nothing: each metrica event's JSON and each crash report go to Alnotor.Log.
using System;
using Alnotor.Infrastructure.Statistics.Event;
using Alnotor.Infrastructure.Statistics.Storage;
using Newtonsoft.Json;

namespace Alnotor.Infrastructure.Statistics.Processor
{
    public class YandexMetricaEventProcessor : IEventProcessor
    {
        private readonly string _appVersion;

        public YandexMetricaEventProcessor(string apiKey, string appVersion)
        {
            _appVersion = appVersion;
        }

        /// <summary>
        /// When set, events other than YandexMetricaEvent are passed over.
        /// </summary>
        public bool ProcessOnlyYandexMetricaEvent { get; set; }

        public void Process(IEvent evnt, IStatisticStorage storage)
        {
            if (ProcessOnlyYandexMetricaEvent && !(evnt is YandexMetricaEvent))
            {
                return;
            }
            foreach (IData data in evnt.GetData())
            {
                var metrica = data as YandexMetricaData;
                string json = metrica != null ? string.Join(", ", metrica.GetJsonData()) : JsonConvert.SerializeObject(data?.Fields);
                Log.Write("Metrica event " + data?.Table + " (" + _appVersion + "): " + json, null);
            }
        }

        public static void SendCrashReport(Exception ex)
        {
            Log.Write("Metrica crash report", ex);
        }
    }
}
