using System.Collections.Generic;
using Alnotor.Infrastructure.Statistics.Storage;

namespace Alnotor.Infrastructure.Statistics.Event
{
	/// <summary>
	/// Queue of events with a capacity limit. canAdd is recomputed on every add, every dequeue and
	/// every capacity change.
	/// </summary>
	public class SimpleEventCollector : IEventCollector
	{
		private readonly Queue<IEvent> _queue = new Queue<IEvent>();
		private int _maxCapacity;
		private volatile int _realcount = 0;
		private volatile bool canAdd = true;
		private volatile int _rejected = 0;

		/// <summary>
		/// Создает коллектор без ограничения на количество событий в очереди
		/// </summary>
		public SimpleEventCollector()
		{
			_maxCapacity = int.MaxValue;
		}

		/// <summary>
		/// Создает коллектор с определенной емкостью очереди
		/// </summary>
		/// <param name="maxCapacity"></param>
		public SimpleEventCollector(int maxCapacity)
		{
			// Zero or a negative value rejects every event.
			_maxCapacity = maxCapacity;
		}
		/// <summary>
		/// Максимум событий в очереди. Если больше - новые события отклоняются
		/// </summary>
		public int MaxCapacity
		{
			get
			{
				return _maxCapacity;
			}
			set
			{
				_maxCapacity = value;
				CheckCapacity();
			}
		}

		/// <summary>
		/// Добавляет событие в очередь на обработку
		/// </summary>
		/// <param name="evnt"></param>
		public bool AddEvent(IEvent evnt)
		{
			if (evnt == null)
			{
				return false;
			}
			
			// The capacity check, the rejected count and the add happen under one lock, so
			// concurrent adds can't pass MaxCapacity.
			lock (_queue)
			{
				// Rechecked before each add, so room freed by GetDataToStore is seen here.
				CheckCapacity();

				if (!canAdd)
				{
					_rejected++;
					// Wraps to 0 instead of overflowing.
					if (_rejected == int.MaxValue)
					{
						_rejected = 0;
					}
					return false;
				}

				_queue.Enqueue(evnt);
				_realcount++;
			}
			return true;
		}

		/// <summary>
		/// Возвращает некоторое количество событий из очереди. События удаляются из очереди
		/// </summary>
		/// <param name="maxCount"></param>
		/// <returns></returns>
		public IEnumerable<IEvent> GetDataToStore(int maxCount)
		{
			int count = 0;
			while (true)
			{
				if (maxCount != 0 && count >= maxCount) break;
				IEvent evnt;
				// The lock is taken per item, so adds can interleave with a drain.
				lock (_queue)
				{
					if (_queue.Count == 0)
					{
						break;
					}
					evnt = _queue.Dequeue();
					_realcount--;
				}
				CheckCapacity();
				yield return evnt;
				count++;
			}
		}

		public int GetRejectedCount()
		{
			return _rejected;
		}

		private void CheckCapacity()
		{
			if (_realcount >= MaxCapacity)
			{
				canAdd = false;
				return;
			}
			canAdd = true;
		}
	}
}
