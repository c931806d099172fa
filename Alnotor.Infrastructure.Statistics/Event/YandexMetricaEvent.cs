/*
 * YandexMetricaData keeps flat fields plus a separate nested dictionary, and GetJsonData
 * serializes only the nested part with Json.NET. Add writes only flat fields, while the Link and
 * SetNestedValue methods write only nested data. YandexMetricaEvent wraps one such object as a
 * non-important event, optionally flagged ForYandexProcessorOnly.
 */
using System.Collections.Generic;
using Alnotor.Infrastructure.Statistics.Storage;
using Newtonsoft.Json;

namespace Alnotor.Infrastructure.Statistics.Event
{
	public class YandexMetricaData : IData
	{
		public YandexMetricaData(string table)
		{
			Table = table;
			_fields = new Dictionary<string, object>();
			_nestedData = new Dictionary<string, object>();
		}

		private Dictionary<string, object> _fields;

		private Dictionary<string, object> _nestedData;

		public string Table
		{
			get;
			set;
		}

		public IDField Id
		{
			get;
			set;
		}

		public bool Replace
		{
			get;
			set;
		}

		public IEnumerable<KeyValuePair<string, object>> Fields
		{
			get
			{
				if(_fields == null)
				{
					_fields = new Dictionary<string, object>();
				}

				return _fields;
			}
		}

		public Dictionary<string, object> NestedDataList
		{
			get
			{
				return _nestedData;
			}
		}

		public IEnumerable<string> GetJsonData()
		{
			// Yields one string, e.g. after SetNestedValue(new[] { "a", "b" }, 2) it is
			// {"a":{"b":2.0}}.
			yield return JsonConvert.SerializeObject(NestedDataList);
		}

		public void Add(string key, string value)
		{
			// Uses Dictionary.Add, so repeating a key throws ArgumentException.
			_fields.Add(key, value);
		}

		public void Add(string key, double value)
		{
			_fields.Add(key, value);
		}

		

		public bool LinkFieldTypeToNestedData(string key, string type)
		{
			if(NestedDataList.ContainsKey(key))
			{
				return false;
			}
			// Stores a literal string, so the JSON holds it as an escaped string value, not an
			// object. Both Link methods leave an existing key untouched and return false.
			NestedDataList.Add(key, "{\"__type\": \"" + type + ":#System\" }");
			return true;
		}

		public bool LinkFieldsToNestedData(string key, double value)
		{
			if(NestedDataList.ContainsKey(key))
			{
				return false;
			}
			NestedDataList.Add(key, value);
			return true;
		}

		public bool SetNestedValue(string[] keys, string value)
		{
			if(keys == null)
			{
				return false;
			}
			// A path must have from 1 to 5 keys.
			if (keys.Length > 5 || keys.Length == 0) //keys.Length < 0 - не может в принципе быть.
			{
				return false;
			}
			try
			{
				var currentDictionary = new Dictionary<string, object>();
				// Every call discards the previous nested data and builds a fresh chain: keys
				// {"a","b","c"} give a → b → c = value. A null key throws inside the loop and
				// returns false, leaving the partly built chain in place.
				_nestedData = currentDictionary;
				for(int i = 0; i < keys.Length - 1; i++)
				{
					currentDictionary.Add(keys[i], new Dictionary<string, object>());
					currentDictionary = currentDictionary[keys[i]] as Dictionary<string, object>;
				}
				currentDictionary.Add(keys[keys.Length - 1], value);
				return true;
			}
			catch
			{
				return false;
			}
		}
		/// <summary>
		/// Same as the string overload, but the leaf is a double.
		/// </summary>
		public bool SetNestedValue(string[] keys, double value)
		{
			if (keys == null)
			{
				return false;
			}
			if (keys.Length > 5 || keys.Length == 0)
			{
				return false;
			}
			try
			{
				var currentDictionary = new Dictionary<string, object>();
				_nestedData = currentDictionary;
				for (int i = 0; i < keys.Length - 1; i++)
				{
					currentDictionary.Add(keys[i], new Dictionary<string, object>());
					currentDictionary = currentDictionary[keys[i]] as Dictionary<string, object>;
				}
				currentDictionary.Add(keys[keys.Length - 1], value);
				return true;
			}
			catch
			{
				return false;
			}
		}
	}

	public class YandexMetricaEvent : IEvent
	{
		private IData _data;

		/// <summary>
		/// Создает событие с данными, которые должны быть переданы в яндекс-метрику
		/// </summary>
		/// <param name="data"></param>
		public YandexMetricaEvent(YandexMetricaData data)
		{
			_data = data;
		}

		/// <summary>
		/// The one-argument constructor leaves ForYandexProcessorOnly false.
		/// </summary>
		public YandexMetricaEvent(YandexMetricaData data, bool forYandexProcessorOnly)
		{
			_data = data;
			ForYandexProcessorOnly = forYandexProcessorOnly;
		}
		public bool Important
		{
			get { return false; }
		}

		public bool ForYandexProcessorOnly
		{
			get;
			set;
		}

		public IEnumerable<IData> GetData()
		{
			yield return _data;
		}
	}
}
