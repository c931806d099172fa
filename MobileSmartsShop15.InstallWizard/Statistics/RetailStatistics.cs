/*
 * Collects statistics for the install wizard through the shared Statistic.Instance and hands them
 * to a separate sender process. At type load it reads an employee flag from the registry; for
 * flagged machines InitStatistics, AddPage and SendEvents return at once. InitStatistics must run
 * first: it points storage at a password-protected SQLite file in the temp folder and records the
 * path the sender later receives. During the wizard, AddPage queues page switches that charge
 * elapsed time to the page being left and track pages dropped by going back. The wizard also sets
 * the public choice fields. SendEvents waits for the queue, charges the last page, stores the
 * InstallCommon and WizardProcess rows, then extracts and starts the sender utility.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Alnotor.Infrastructure.Statistics;
using Alnotor.Infrastructure.Statistics.Event;
using Alnotor.Infrastructure.Statistics.Processor;
using Alnotor.Infrastructure.Statistics.Storage;
using Alnotor.Infrastructure.Statistics.Storage.DB;
using Alnotor.Infrastructure.Statistics.Storage.SQLite;
using Alnotor.Infrastructure.Statistics.StatisticConfigurations;
using System.Threading.Tasks;
using Alnotor;
using Microsoft.Win32;
using System.ServiceProcess;


namespace MobileSmartsShop15.InstallWizard.Statistics
{
  public static class RetailStatistics
  {
    public const string SELECTED_PARAM_TABLENAME = "InstallCommon";
    public const string SQLITE_FILENAME = "Retail15Wizard.stat";
    public const string URL = "http://statistics.vendor.example/api/statistics";
    public const string FLAG_PATH = @"SOFTWARE\Alnotor Soft";
    public const string FLAG_VALUENAME = "Employee";
    public const string ERROR_MACHINE_ID = "ERRORMACHINEID";
    /// <summary>
    /// Set only by InitStatistics, and passed to the sender utility as the database to upload.
    /// </summary>
    static string _sqliteFilePath;
    static PageData _currentPage;
    /// <summary>
    /// Pages on the current forward path, keyed by page name, with accumulated time and latest
    /// position. Only these feed TimeSpent and the WizardProcess rows.
    /// </summary>
    static ConcurrentDictionary<string, PageData> _visitedPages = new ConcurrentDictionary<string, PageData>();
    /// <summary>
    /// Pages left by going back. They keep their time so that a revisit adds to it instead of
    /// starting over.
    /// </summary>
    static ConcurrentDictionary<string, PageData> _droppedPages = new ConcurrentDictionary<string, PageData>();

    /// <summary>
    /// Assigned once in the static constructor. It is ERROR_MACHINE_ID when the hardware id can't
    /// be read.
    /// </summary>
    static readonly string
      MACHINE_HARDWARE_ID;

    /// <summary>
    /// Static field initializers run before the static constructor body, so the employee check
    /// happens before the machine id is read.
    /// </summary>
    static readonly bool _isEmployee = CheckIfEmployee();

    public static bool IsEmployee { get { return _isEmployee; } }

    /// <summary>
    /// Gates every Yandex Metrica processor, event and crash report in this class. It is readonly
    /// and initialized to false.
    /// </summary>
    static readonly bool _sendYandexMetrica = false;
    public const String STATISTIC_SENDER_UTIL_NAME = "StatSenderUtil.exe";

    public enum InstallStatus
    {
      NotFinished,
      Finished
    }
    public static InstallStatus InstallFinishedStatus = InstallStatus.NotFinished;

    public enum PlatformUpdate
    {
      NOT_SELECTED,
      NO_NEED,
      FIRST_INSTALL,
      USER_ACCEPTED,
      USER_REJECTED
    }

    /// <summary>
    /// Stored in InstallCommon as the enum member's name, such as "USER_ACCEPTED".
    /// </summary>
    public static PlatformUpdate PlatformUpdateChoice = PlatformUpdate.NOT_SELECTED;

    public enum UserQuizInstallationReason
    {
      None,
      AlreadyHaveTSD,
      PlanningOnBuyTSD,
      UsingSmartphone,
      JustLearning
    }
    
    public static UserQuizInstallationReason UserQuizChoice = UserQuizInstallationReason.None;

    /// <summary>
    /// These strings are stored as given in the InstallCommon rows; any left unset are stored as
    /// null values.
    /// </summary>
    public static string ProductGroup;
    public static string ProductConfiguration;
    public static string ProductLevel;
    public static string ProductMarking;
    public static string DataExchangeConfigurationMode;
    public static string DataExchangeMode;
    public static string InstallationMode;

    /// <summary>
    /// Position counter for page switches, guarded by _lockObj. For example, Welcome forward gives
    /// 1, License forward gives 2, and going back to Welcome gives 1 again.
    /// </summary>
    static int pageNum = 0;



    /// <summary>
    /// One page visit record. PageNumber is its latest position in the navigation sequence.
    /// TimeSpent is accumulated by the CurrentPage setter.
    /// </summary>
    public class PageData
    {
      public int PageNumber;
      public PageData(string pageName, int pageNumber, bool wasSkipped)
      {
        PageName = pageName;
        PageNumber = pageNumber;
      }
      public string PageName { get; set; }
      public override int GetHashCode()
      {
        return PageName.GetHashCode();
      }

      public string Value { get; }
      public TimeSpan TimeSpent { get; set; }
    }

    public enum WizzardProcess
    {
      Welcome = 0,
      License = 1,
      SelectGroupConfType = 2,
      SelectProductConfType = 3,
      SelectShopKonfa = 4,
      SelectWorkType = 5,
      SelectTSDWorkMode = 6,
      SelectTSDConnectionType = 7,
      ExpertOptions = 8,
      MSPlatformDownloading = 9,
      MSPlatformInstallation = 10,
      Finish = 11
    }

    /// <summary>
    /// Guards pageNum, CurrentPage and both dictionaries. It is taken by each queued AddPage switch
    /// and by SendEvents.
    /// </summary>
    static object _lockObj = new object();
    /// <summary>
    /// The last page switch queued by AddPage. Each switch runs after the one before it.
    /// </summary>
    static Task _pagesTask = Task.FromResult(0);

    static RetailStatistics()
    {
      try
      {
        MACHINE_HARDWARE_ID = Alnotor.WinMachineHardwareId.WinPrefixValue();
      }
      catch (Exception ex)
      {
        Log.Write(ex, Log.LogType.Error);
        MACHINE_HARDWARE_ID = ERROR_MACHINE_ID;
      }
    }



    /// <summary>
    /// The setter does no locking of its own and relies on the callers holding _lockObj.
    /// </summary>
    public static PageData CurrentPage
    {
      get
      {
        return _currentPage;
      }
      // Charges the time since the last switch to the outgoing page, then starts the clock for the
      // new one. The first assignment only starts the clock. For example, page A set at 10:00:00
      // and page B at 10:00:30 give A 30 seconds. Assigning null charges the final page.
      set
      {
        DateTime now = DateTime.Now;
        if (CurrentPage == null)
        {
          _currentPage = value;
          _lastVisitedPageDate = now;
          return;
        }
        string key = CurrentPage.PageName;
        if (_visitedPages.ContainsKey(key))
        {
          _visitedPages[key].TimeSpent += (now.Subtract(_lastVisitedPageDate));
          // The outgoing page takes its latest position, so a revisited page sorts by where it was
          // last shown.
          _visitedPages[key].PageNumber = CurrentPage.PageNumber;
        }
        else
        {
          // A page dropped by an earlier back step and now left again keeps its old time plus this
          // visit's, and returns to the visited set.
          if (_droppedPages.ContainsKey(key))
          {
            _droppedPages[key].TimeSpent += (now.Subtract(_lastVisitedPageDate));
            _droppedPages[key].PageNumber = CurrentPage.PageNumber;
            _visitedPages[key] = _droppedPages[key];
            PageData removed;
            _droppedPages.TryRemove(key, out removed);
          }
          else
          {
            // First time leaving this page, so its time is just this visit.
            CurrentPage.TimeSpent = now.Subtract(_lastVisitedPageDate);
            _visitedPages[key] = CurrentPage;
          }
        }
        _lastVisitedPageDate = now;
        _currentPage = value;
      }
    }

    /// <summary>
    /// Sums visited pages only; time on dropped pages is excluded. Pages with 30 seconds and 90
    /// seconds give 2 minutes.
    /// </summary>
    public static TimeSpan TimeSpent
    {
      get
      {
        return _visitedPages.Values.Aggregate(new TimeSpan(0),
          (p, v) => p.Add(v.TimeSpent));
      }
    }

    static DateTime _lastVisitedPageDate;



    /// <summary>
    /// Exceptions are logged and swallowed, so the wizard runs on without statistics if setup
    /// fails.
    /// </summary>
    public static void InitStatistics()
    {
      try
      {
        if (IsEmployee) return;
        var statisticConfiguration = new MultiProcStatisticConfiguration(TargetStatisticType.All);
        // The file name is fixed, so each run of the wizard reuses the same temp file path.
        _sqliteFilePath = Path.Combine(Path.GetTempPath(), SQLITE_FILENAME);
        var sqliteFile = new SQLiteFile(_sqliteFilePath, strPassword: "SQLITE_PASSWORD_PLACEHOLDER");

        var eventProcessor = new ImmediatelyEventProcessor();

        if (_sendYandexMetrica)
        {
          //YandexMertica
          var metricaProcessor = new YandexMetricaEventProcessor("YANDEX_METRICA_API_KEY_PLACEHOLDER",
              Application.ProductVersion);
          metricaProcessor.ProcessOnlyYandexMetricaEvent = true;
          statisticConfiguration.AdditionalProcessors = new List<IEventProcessor>() { metricaProcessor };
        }

        var storage = new DBStatisticStorage(sqliteFile);

        statisticConfiguration.AutoStart = true;
        statisticConfiguration.EventProcessor = eventProcessor;
        statisticConfiguration.Storage = storage;
        Alnotor.Infrastructure.Statistics.Statistic.Instance.Init(statisticConfiguration);

        
      }
      catch (Exception e)
      {
        Log.Write(e, Log.LogType.Error);
      }
    }

    public static bool CheckSendYandexMetrica()
    {
      return _sendYandexMetrica;
    }

    /// <summary>
    /// A value of installFinished greater than 0 marks the page paths as "success". The raw value
    /// is also stored in the WizzardFinished row.
    /// </summary>
    public static void SendEvents(int installFinished)
    {
      try
      {
        if (IsEmployee) return;
        // The page switches still queued run first (WaitAny does not throw for a failed one).
        // Clearing the current page then records the final page's time before TimeSpent and the
        // page rows are stored, under the same lock as the switches.
        Task.WaitAny(_pagesTask);
        lock (_lockObj)
        {
          CurrentPage = null;
          StoreInstallCommonEvent(installFinished);
          StorePagesEvent(installFinished);
        }

        // Runs after the lock is released, once all rows have been stored.
        SendStatistics();
      }
      catch (Exception e)
      {
        if (_sendYandexMetrica)
        {
          YandexMetricaEventProcessor.SendCrashReport(e);
        }
        Log.Write("Couldn't form and send data to server", e, Log.LogType.Error);
      }
    }

    /// <summary>
    /// Must run after the final page is charged, or TimeSpent misses the last page's time. It
    /// writes one row per selected parameter, then a TimeSpent row and a WizzardFinished row.
    /// </summary>
    public static void StoreInstallCommonEvent(int installFinished)
    {
      try
      {
        //selected param;
        var list = new List<KeyValuePair<string, object>>(){
          new KeyValuePair<string, object>("Product", "Retail15"),
          new KeyValuePair<string, object>("ProductVersion", Application.ProductVersion),
          new KeyValuePair<string, object>("ProductGroup", ProductGroup),
          new KeyValuePair<string, object>("ProductConfiguration", ProductConfiguration),
          new KeyValuePair<string, object>("ProductLevel", ProductLevel),
          new KeyValuePair<string, object>("ProductMarking", ProductMarking),
          new KeyValuePair<string, object>("DataExchangeConfigurationMode", DataExchangeConfigurationMode),
          new KeyValuePair<string, object>("DataExchangeMode", DataExchangeMode),
          new KeyValuePair<string, object>("InstallationMode", InstallationMode),
          new KeyValuePair<string, object>("PlatformUpdateChoice", PlatformUpdateChoice.ToString())
        };        
        // These rows get a null ValueDateTime and a ValueInt of -1, the defaults of Add.
        Add(SELECTED_PARAM_TABLENAME, list);
        //Wizard finished
        Add(SELECTED_PARAM_TABLENAME, new KeyValuePair<string, object>("TimeSpent", null), TimeSpent);
        Add(SELECTED_PARAM_TABLENAME, new KeyValuePair<string, object>("WizzardFinished", null), null, installFinished);


      }
      catch (Exception ex)
      {
        Log.Write(ex, Log.LogType.Error);
      }
    }

    /// <summary>
    /// Sorts the visited pages by PageNumber, and sends one row per page keyed by that number.
    /// Dropped pages are not in _visitedPages, so the rows describe the final path. A page with 90
    /// seconds is stored as 1.5 minutes.
    /// </summary>
    public static void StorePagesEvent(int installFinished)
    {
      try
      {
        //Pages
        var tableName = "WizardProcess";
        var sortedPages = _visitedPages.ToList();
        sortedPages.Sort((pair1, pair2) => pair1.Value.PageNumber.CompareTo(pair2.Value.PageNumber));
        foreach (var item in sortedPages)
        {
          var pageNameData = new DictionaryData(tableName);
          var pageName = item.Key.ToString();
          pageNameData.Id = new IDField("PageNumber", item.Value.PageNumber);
          pageNameData.Add("PageName", pageName);
          pageNameData.Add("TimeSpent", item.Value.TimeSpent.TotalMinutes);

          var pageSimpleEvent = new SimpleEvent(pageNameData);
          var nestedKeyPath = new string[]
            {
                    "InstallationFinished with " + (installFinished > 0 ? "success" : "fail"),
                    pageName,
                    "TimeSpent"
            };
          // Runs only when _sendYandexMetrica is set.
          if (_sendYandexMetrica)
          {
            var metricaPageName = new YandexMetricaData(tableName);
            metricaPageName.SetNestedValue(nestedKeyPath, @"{""__type"": ""number:#System"" }");
            metricaPageName.LinkFieldTypeToNestedData("TimeSpent", @"{""__type"": ""number:#System"" }");
            var metricPageSimpleEvent = new YandexMetricaEvent(metricaPageName);
            Statistic.Instance.SendEvent(metricPageSimpleEvent);
            var metricaTimePageName = new YandexMetricaData(tableName);
            metricaTimePageName.SetNestedValue(nestedKeyPath, item.Value.TimeSpent.ToString());
            metricaTimePageName.LinkFieldsToNestedData("TimeSpent", item.Value.TimeSpent.TotalSeconds);
            metricPageSimpleEvent = new YandexMetricaEvent(metricaTimePageName);
            Statistic.Instance.SendEvent(metricPageSimpleEvent);
          }
          Statistic.Instance.SendEvent(pageSimpleEvent);
        }
      }
      catch (Exception ex)
      {
        Log.Write(ex, Log.LogType.Error);
        if (_sendYandexMetrica)
        {
          YandexMetricaEventProcessor.SendCrashReport(ex);
        }
      }
    }

    /// <summary>
    /// A forward call increments the counter and makes pageName current. A back call decrements it,
    /// charges the page being left, and moves that page from visited to dropped. A back call needs
    /// an existing current page.
    /// </summary>
    public static void AddPage(string pageName, bool forward)
    {
      if (_isEmployee) return;
      // Runs on the thread pool after the previous switch, so switches keep the order of the
      // calls. The lock keeps pageNum, CurrentPage and both dictionaries consistent between calls.
      _pagesTask = _pagesTask.ContinueWith(previous =>
      {
        lock (_lockObj)
        {
          if (forward)
            ++pageNum;
          else
            --pageNum;
          if (!forward)
          {
            var prevPageName = CurrentPage.PageName;
            CurrentPage = new PageData(pageName, pageNum, false);
            // The setter above has just put the previous page into _visitedPages, whether it was
            // new or taken back from _droppedPages.
            _droppedPages[prevPageName] = _visitedPages[prevPageName];
            PageData removed;
            _visitedPages.TryRemove(prevPageName, out removed);
          }
          else
            CurrentPage = new PageData(pageName, pageNum, false);
        }
      }, TaskScheduler.Default);
    }

    /// <summary>
    /// Sends one InstallCommon-style row per pair, with Name as the key and the value in Value.
    /// ValueDateTime holds the minutes of timeSpent or null, and ValueInt holds wizardFinished,
    /// where -1 means not given.
    /// </summary>
    public static void Add(string tableName, IEnumerable<KeyValuePair<string, object>> list, TimeSpan? timeSpent = null, int wizardFinished = -1)
    {
      try
      {
        foreach (var item in list)
        {
          var data = new DictionaryData(tableName);
          data.Id = new IDField("Name", item.Key);

          data.Add("Value", item.Value);

          data.Add("ValueDateTime", timeSpent?.TotalMinutes);
          data.Add("ValueInt", wizardFinished);
          // Picks the text for the Metrica event: the value's text first, then wizardFinished when
          // it is not -1, then the minutes. The TimeSpent row with 150 seconds gives "2.5".
          string itemToString = "";
          if (item.Value != null)
          {
            itemToString = item.Value.ToString();
          }
          else if (wizardFinished != -1)
          {
            itemToString = wizardFinished.ToString();
          }
          else
          {
            itemToString = timeSpent?.TotalMinutes.ToString();
          }
          var simpleEvent = new SimpleEvent(data);
          Statistic.Instance.SendEvent(simpleEvent);
          if (_sendYandexMetrica && !string.IsNullOrEmpty(itemToString))
          {
            var metricaData = new YandexMetricaData(tableName);
            metricaData.Add(item.Key.ToString(), itemToString);
            var metricaEvent = new YandexMetricaEvent(metricaData, true);
            Statistic.Instance.SendEvent(metricaEvent);
          }

        }
      }
      catch (Exception ex)
      {
        Log.Write(ex, Log.LogType.Error);
      }
    }

    /// <summary>
    /// Wraps a single pair in a list so it follows the same path as the list overload.
    /// </summary>
    public static void Add(string tableName, KeyValuePair<string, object> param, TimeSpan? timeSpent = null, int wizardFinished = -1)
    {
      Add(tableName, new List<KeyValuePair<string, object>>() { param }, timeSpent, wizardFinished);
    }

    /// <summary>
    /// The employee flag is a value under HKLM at FLAG_PATH. If it is missing, the result is false.
    /// A DWORD below 1 also gives false. Any other value, including the string "0", gives true.
    /// </summary>
    static bool CheckIfEmployee()
    {
      try
      {
        var flagValue = GetValueFromRegedit(FLAG_PATH, FLAG_VALUENAME);
        if (flagValue == null)
          return false;
        if (flagValue is int)
        {
          if ((int)flagValue < 1)
            return false;
        }
        return true;
      }
      catch (Exception ex)
      {
        Log.Write(ex, Log.LogType.Error);
        return false;
      }
    }

    /// <summary>
    /// Returns null when the key or value is missing, or when reading fails.
    /// </summary>
    static object GetValueFromRegedit(string valuePath, string valueName)
    {
      try
      {
        using (var baseKey = Registry.LocalMachine.OpenSubKey(valuePath))
        {
          object value = null;
          if (baseKey != null)
            value = baseKey.GetValue(valueName);
          return value;
        }
      }
      catch (Exception ex)
      {
        Log.Write(ex, Log.LogType.Error);
        return null;
      }
    }

    static void SendStatistics()
    {
      try
      {
        byte[] statSenderUtilBytes = MobileSmartsShop15.InstallWizard.Properties.Resources.StatisticSenderUtil;

        string statSenderUtilPath = Path.Combine(Path.GetTempPath(), STATISTIC_SENDER_UTIL_NAME);

        // Overwrites any copy of the utility left in the temp folder by an earlier run.
        File.WriteAllBytes(statSenderUtilPath, statSenderUtilBytes);

        // Starts the utility without waiting for it. Only the database path is quoted, since the
        // temp folder may contain spaces. The URL and machine id follow as separate arguments.
        System.Diagnostics.Process.Start(
          statSenderUtilPath, $"\"{_sqliteFilePath}\" " +
          $"{RetailStatistics.URL} {MACHINE_HARDWARE_ID}");

      }
      catch (Exception ex)
      {
        Log.Write(ex, Log.LogType.Error);
      }
    }
  }
}
