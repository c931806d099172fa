/*
 * Writes plain text lines to a single log file through a shared instance created on first access
 * to Instance. Creating that instance creates or empties the file, and each Log call then appends
 * one line.
 */
using System;
using System.IO;
using System.Reflection;

namespace StatisticSenderUtil
{
  public class CustomLogger
  {
    private string _logFilepath;
    private static CustomLogger _instance;

    private CustomLogger()
    {
      _logFilepath = CreateLogFile();
    }

    public static CustomLogger Instance
    {
      get
      {
        if (_instance == null)
          _instance = new CustomLogger();
        return _instance;
      }
    }

    public string LogFilepath
    {
      get => _logFilepath;        
    }

    /// <summary>
    /// Uses the Logs folder under common application data if it already exists, and otherwise the
    /// folder of the executing assembly. File.Create truncates an existing log, so each process run
    /// starts with an empty file.
    /// </summary>
    public static string CreateLogFile()
    {
      var configLogsFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Alnotor\Logs");
      if (!Directory.Exists(configLogsFolder))
        configLogsFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

      configLogsFolder = Path.Combine(configLogsFolder, @"StatisticSendingUtil.log");
      File.Create(configLogsFolder).Close();
      return configLogsFolder;
    }

    public void Log(string text)
    {
      using (StreamWriter writer = File.AppendText(_logFilepath))
      {
        writer.WriteLine(text);
      }
    }
  }
}
