/*
 * Checks that every catalog element whose support types map to a configuration level has a
 * matching row in an embedded semicolon-separated work scheme. GetItemsToTest pairs each element
 * with each of its mapped levels and looks up the first matching row loaded by LoadWorkSchema. The
 * test then skips pairs listed in a JSON file and asserts that a row was found for each remaining
 * pair. Failures are collected and thrown together as one AggregateException.
 */
using Alnotor.InstallWizard;
using Alnotor.MobileSMARTS;
using Alnotor.MobileSMARTS.Desktop;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace RetailInstallWizardTestMarking
{
	public class WorkSchemeMarkingTests
	{
		/// <summary>
		/// Two support types map to the same level, so an element carrying both yields that level
		/// twice and is checked twice.
		/// </summary>
		private readonly Dictionary<string, string> SupportTypeToKonfaLvl = new Dictionary<string, string>
		{
			{ "ShopMini", "RTL15Min" },
			{ "Shop15Mini", "RTL15Min" },
			{ "Shop15Standard", "RTL15Standard" },
			{ "Shop15Adv", "RTL15Adv" },
			{ "Shop15Full", "RTL15Full" }
		};

		public const string WorkSchemeName = "WorkSchemes.csv";
		public const string LogFileName = "items.txt";
		/// <summary>
		/// Relative path, so it is resolved against the test's current directory.
		/// </summary>
		private const string PAIRS_TO_SKIP_FILEPATH = "PairsWithNoMarking.json";
		/// <summary>
		/// Manifest resource name, formed as the namespace prefix plus the file name.
		/// </summary>
		private const string PATH_TO_WORKSCHEME = "RetailInstallWizardTestMarking." + WorkSchemeName;

		[Fact]
		public void MarkingInWorkSchemeTest()
		{
			var testList = GetItemsToTest();
			var exceptions = new List<Exception>();
			var filePath = Path.Combine(Directory.GetCurrentDirectory(), LogFileName);
			File.Create(filePath).Close();
			
			var pairsToSkip = Newtonsoft.Json.JsonConvert.DeserializeObject<List<KeyValuePair<string, string>>>(File.ReadAllText(PAIRS_TO_SKIP_FILEPATH));
			foreach (var item in testList)
			{
				try
				{
					// This match is ordinal and case-sensitive, unlike the case-insensitive row
					// lookup.
					if (pairsToSkip.Exists(x => x.Key.Equals(item.konfaLvl) && x.Value.Equals(item.OneCElementID))) continue;
					Assert.NotNull(item.FromWorkScheme);
					Assert.NotEmpty(item.FromWorkScheme);
				}
				catch (Exception e)
				{
					// Wrapping each failure with its level and ID lets the loop continue, so one
					// run reports every missing pair instead of stopping at the first.
					var ex = new Exception(
						"Test failed for konfaLvl: " + item.konfaLvl +
						" | OneCElementID: " + item.OneCElementID, e);
					exceptions.Add(ex);
				}
			}

			if (exceptions.Any()) throw new AggregateException(exceptions);
		}

		private List<(string konfaLvl, string OneCElementID, string[] FromWorkScheme)> GetItemsToTest()
		{
			var oneCItems = OneCConfigurationElement.GetAvaliableList("")
				.Where(x => x.SupportTypes.Exists(t => SupportTypeToKonfaLvl.ContainsKey(t.Name)));
			var result = new List<(string konfaLvl, string OneCElementID, string[] FromWorkScheme)>();
			var workSchemeRows = LoadWorkSchema();

			Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
			foreach (var OneCElement in oneCItems)
			{
				// An element kept by the filter above may also have support types that map to no
				// level here; only the mapped ones are looked up.
				var konfaLvls = OneCElement.SupportTypes.Where(x => SupportTypeToKonfaLvl.ContainsKey(x.Name)).Select(x => SupportTypeToKonfaLvl[x.Name]);
				foreach (var konfaLvl in konfaLvls)
				{
					// An empty ID or level column acts as a wildcard, and Find returns the first
					// match or null. For example, a row with an empty ID column and "RTL15Min"
					// matches every element at that level.
					var fieldsFromWorkScheme = workSchemeRows.Find(fields =>
						(string.IsNullOrEmpty(fields[1]) ||
						 string.Equals(OneCElement?.ID, fields[1], StringComparison.OrdinalIgnoreCase)) &&
						(string.IsNullOrEmpty(fields[2]) ||
						 string.Equals(konfaLvl, fields[2], StringComparison.OrdinalIgnoreCase))
						);
					
					result.Add((konfaLvl, OneCElement.ID, fieldsFromWorkScheme));
				}
			}
			
			return result;
		}

		private List<string[]> LoadWorkSchema()
		{
			using (var standardWorkSchema = GetType().Assembly.GetManifestResourceStream(PATH_TO_WORKSCHEME))
			{
				if (standardWorkSchema == null)
					throw new FileNotFoundException("Resource " + PATH_TO_WORKSCHEME + " not found.");
				
				Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
				var workSchemeRows = new List<string[]>();
				// Code page 1251 is only available after CodePagesEncodingProvider is registered.
				using (var reader = new StreamReader(standardWorkSchema, Encoding.GetEncoding(1251)))
				{
					var firstRow = true;

					string line;
					while ((line = reader.ReadLine()) != null)
					{
						// The first line is a header and is not parsed.
						if (firstRow)
						{
							firstRow = false;
							continue;
						}

						var row = CsvParser.ParseLine(line, ';', 0)?.Cast<string>().ToArray();
						if (row != null) workSchemeRows.Add(row);
					}
				}

				return workSchemeRows;
			}
		}
	}
}
