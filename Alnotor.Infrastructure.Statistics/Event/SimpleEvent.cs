/*
 * Wraps a single IData as an event whose GetData yields just that item; Important has no setter
 * and is never assigned, so it is always false.
 */
using System.Collections.Generic;
using Alnotor.Infrastructure.Statistics.Storage;

namespace Alnotor.Infrastructure.Statistics.Event
{
	public class SimpleEvent : IEvent
	{
		private IData _data;

		public SimpleEvent(IData data)
		{
			_data = data;
		}
		public bool Important
		{
			get;
		}

		public IEnumerable<IData> GetData()
		{
			yield return _data;
		}
	}
}
