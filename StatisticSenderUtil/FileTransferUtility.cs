/*
 * Uploads one file as a multipart form POST to a URL that carries a deviceId query parameter, then
 * deletes the file. Main reads three arguments and calls Send until it returns true, with
 * one-second pauses between attempts. Send builds the whole body in memory, posts it and reports
 * success only on HTTP 200. Both methods log problems through CustomLogger.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Web;

namespace StatisticSenderUtil
{
  public class FileTransferUtility
  {
    private static async Task Main(string[] args)
    {
      CustomLogger logger = CustomLogger.Instance;

      // With fewer than three arguments, Main only logs what it received and the usage template;
      // nothing is sent.
      if (args.Length < 3)
      {
        logger.Log("argsItems:");
        foreach (var item in args)
          logger.Log($"argsItem: {item}");
        logger.Log("Wrong usage, please match with template: FileTransferUtility <file_path> <destination_url> <machine_hardware_id>");
        return;
      }

      string filePath = args[0];
      string destinationUrl = args[1];
      string machineHardwareId = args[2];

      // These checks only log and execution continues. A missing file makes Send's FileStream
      // throw inside its own try, so Send returns false on every attempt.
      if (!File.Exists(Path.GetFullPath(filePath)))
        logger.Log($"{filePath} does not exist");
      if (string.IsNullOrEmpty(machineHardwareId))
        logger.Log($"MachineHardwareId is null or empty");

      try
      {
        int attemptsToSend = 0;
        // Send runs before the counter test, so it is called at most six times (attempts 0 to 5),
        // with a delay after each of the first five failures.
        while (!Send(destinationUrl, filePath, machineHardwareId) && attemptsToSend < 5)
        {
          await Task.Delay(1000);
          attemptsToSend++;
        }

        // The file is deleted even when every attempt failed; after a success, Send has already
        // removed it.
        if (File.Exists(filePath))
          File.Delete(filePath);
      }
      catch (Exception ex)
      {
        logger.Log(ex.ToString());
      }
    }

    public static bool Send(string url, string filePath, string machineHardwareId)
    {
      try
      {
        Stream formDataStream = new MemoryStream();
        // The tick count in hex makes the boundary differ per call; the same string must appear in
        // the body and in the Content-Type header.
        string boundary = "----------------------------" + DateTime.Now.Ticks.ToString("x");
        byte[] boundarybytes = Encoding.ASCII.GetBytes("\r\n--" + boundary + "\r\n");
        byte[] trailer = Encoding.ASCII.GetBytes("\r\n--" + boundary + "--");
        // The placeholders take the form field name and the file name sent to the server.
        string formdataTemplate = "Content-Disposition: form-data; name=\"{0}\"; filename=\"{1}\"\r\nContent-Type: application/octet-stream\r\n\r\n";

        // Add boundary stream at the beginning of formDataStream
        formDataStream.Write(boundarybytes, 0, boundarybytes.Length);

        // Write the post file
        string formitem = string.Format(formdataTemplate, "uplTheFile", Path.GetFileName(filePath));
        byte[] formitembytes = Encoding.UTF8.GetBytes(formitem);
        formDataStream.Write(formitembytes, 0, formitembytes.Length);

        using (FileStream fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read))
        {
          // add file to stream.
          byte[] buffer = new byte[1024];
          int bytesRead = 0;
          while ((bytesRead = fileStream.Read(buffer, 0, buffer.Length)) != 0)
          {
            formDataStream.Write(buffer, 0, bytesRead);
          }
        }
        // Add the trailer at the end of formDataStream
        formDataStream.Write(trailer, 0, trailer.Length);

        // Prep hardwareId and add it to request.
        var serverUrl = new Uri(url);

        // Any deviceId already in the URL is replaced by the hardware id.
        var clientEndpoint = AddQuery(serverUrl, "deviceId", machineHardwareId);

        // Prep request
        HttpWebRequest httpWebRequest = (HttpWebRequest)HttpWebRequest.Create(clientEndpoint);
        httpWebRequest.ContentType = "multipart/form-data; boundary=" + boundary;
        httpWebRequest.Method = "POST";
        httpWebRequest.KeepAlive = true;
        // The length comes from the fully buffered body, so it matches the bytes written below.
        httpWebRequest.ContentLength = formDataStream.Length;

        using (Stream requestStream = httpWebRequest.GetRequestStream())
        {
          // Set the position at the beginning of the stream
          formDataStream.Position = 0;
          // The whole memory stream is copied into one array and written to the request in a
          // single call.
          byte[] buffer = new byte[formDataStream.Length];
          formDataStream.Read(buffer, 0, buffer.Length);
          formDataStream.Close();
          requestStream.Write(buffer, 0, buffer.Length);
        }

        // send request
        using (HttpWebResponse response = (HttpWebResponse)httpWebRequest.GetResponse())
        {
          // HttpWebRequest throws a WebException for error statuses, so these reach the catch
          // block; other non-200 codes are logged here and count as failure.
          if (response.StatusCode != HttpStatusCode.OK)
          {
            CustomLogger.Instance.Log(response.StatusCode.ToString());
            return false;
          }
        }

        // Delete file after send.
        if (File.Exists(filePath))
          File.Delete(filePath);
      }
      catch (Exception ex)
      {
        // Returning false here lets Main retry.
        CustomLogger.Instance.Log(ex.ToString());
        return false;
      }

      return true;
    }

    public static Uri AddQuery(Uri uri, string name, string value)
    {
      var httpValueCollection = HttpUtility.ParseQueryString(uri.Query);
      
      httpValueCollection.Remove(name);
      httpValueCollection.Add(name, value);

      var ub = new UriBuilder(uri);
      ub.Query = httpValueCollection.ToString();

      return ub.Uri;
    }
  }
}
