/*
 * Finds whether a newer release exists on an update server and describes the newest acceptable
 * one. Each check reads a versions.xml list under a product folder, then downloads the update.xml
 * of each listed version newer than the current one, and folds the accepted entries into one
 * SoftwareVersionDescription, or returns null. The three entry points build paths differently:
 * IsUpdateAvailableFullInfoPath takes an explicit path and hands the list to
 * ParseVersionsDescription, IsUpdateAvailableFullInfo2 resolves against UpdatesBasePath through
 * CombineUriToString, and IsUpdateAvailableFullInfo uses Path.Combine. The static UpdatesBasePath
 * is shared state read by the last two. All downloads go through WebClientTimeout with the
 * process's default credentials.
 */
using System;
using System.IO;
using System.Globalization;
using System.Linq;
using System.Xml;
using System.Net;
using System.Net.Security;

namespace Alnotor.Infrastructure
{
    public class CheckUpdate
    {
        private const string FILE_VERSIONS = @"versions.xml";
        private const string PLUGINS_PATH = "https://vendor-updates.example/downloads/plugins/";
        private const string FILE_PLUGINS_VERSIONS = "https://vendor-updates.example/downloads/plugins/versionsPlugins.xml";

        private const string FILE_UPDATE = "update.xml";
        public const string PATH_SERVER = @"https://vendor-updates.example/updates";
        /// <summary>
        /// Backing field for UpdatesBasePath; it is static, so one value serves every check in the
        /// process.
        /// </summary>
        private static string updPath;

        /// <summary>
        /// Runs before the first use of the type, so UpdatesBasePath starts as PATH_SERVER until a
        /// caller assigns another value.
        /// </summary>
        static CheckUpdate()
        {
            UpdatesBasePath = PATH_SERVER;
        }

        /// <summary>
        /// Базовый путь в сети, откуда можно скачать обновления. Если установлен - то проверяются только его пути.
        /// </summary>
        public static string UpdatesBasePath
        {
            get
            {
                // With CheckUpdateAppBase left at its default false, every read calls
                // CheckCustomUpdatePath before returning the stored path.
                if (!CheckUpdateAppBase)
                    CheckCustomUpdatePath();

                return updPath;
            }
            set { updPath = value; }
        }

        /// <summary>
        /// When true, the getter of UpdatesBasePath returns the stored value without calling
        /// CheckCustomUpdatePath.
        /// </summary>
        public static bool CheckUpdateAppBase { get; set; }

        private static void CheckCustomUpdatePath()
        {
        }

        /// <summary>
        /// Downloads and parses an update.xml; a download or XML error propagates to the caller,
        /// where the per-version catch of ParseVersionsDescription skips that entry.
        /// </summary>
        static XmlDocument GetUpdateFileXml(string path, bool isLocal = false)
        {
            if (!isLocal)
            {
                var wc = new WebClientTimeout();
                wc.Credentials = CredentialCache.DefaultCredentials;
                wc.UseDefaultCredentials = true;
                using (var stream = new MemoryStream(wc.DownloadData(path)))
                {
                    var xmlDoc = new XmlDocument();
                    xmlDoc.Load(stream);
                    return xmlDoc;
                }
            }
            else
            {
                // For local paths no document is produced, so the caller's next SelectSingleNode
                // on the null result throws and the entry falls into its catch.
                return null;
            }
        }

        /// <summary>
        /// Probes a URL with a HEAD request and 3 second timeouts; the result is true only for
        /// status 200 with a positive Content-Length, so an unknown length (-1) or an empty file
        /// counts as absent.
        /// </summary>
        public static bool IsHttpFileExist(string path)
        {
            bool result = false;
            HttpWebResponse httpWebResponse = null;
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(path);
            request.Method = "HEAD";
            request.ReadWriteTimeout = 3000;
            request.Timeout = 3000;
            request.Credentials = CredentialCache.DefaultCredentials;
            try
            {
                httpWebResponse = (HttpWebResponse)request.GetResponse();
                if (httpWebResponse.StatusCode == HttpStatusCode.OK && httpWebResponse.ContentLength > 0)
                    result = true;
            }
            catch (WebException)
            {
            }
            finally
            {
                if (httpWebResponse != null)
                    httpWebResponse.Close();
            }
            return result;
        }

        /// <summary>
        /// Swallows every download error and returns null, so callers cannot tell a missing file
        /// from a network failure.
        /// </summary>
        public static byte[] TryGetFile(string path)
        {
            try
            {
                var wc = new WebClientTimeout { Credentials = CredentialCache.DefaultCredentials, UseDefaultCredentials = true };
                return wc.DownloadData(path);
            }
            catch (Exception)
            {
            }
            return null;
        }

        /// <summary>
        /// Loads versions.xml through TryGetFile; a failed download gives null bytes, the
        /// MemoryStream constructor then throws, and IsUpdateAvailableFullInfoPath catches that and
        /// returns null.
        /// </summary>
        private static XmlDocument GetVersionsFileXml(string path, bool isLocal = false)
        {
            if (!isLocal)
            {
                using (MemoryStream stream = new MemoryStream(TryGetFile(path)))
                {
                    XmlDocument xmlDoc = new XmlDocument();
                    xmlDoc.Load(stream);
                    return xmlDoc;
                }
            }
            else
            {
                return null;
            }
        }


        /// <summary>
        /// Result of a check: the newest accepted version with its file, date and tags, plus the
        /// descriptions of every accepted version.
        /// </summary>
        public class SoftwareVersionDescription
        {
            private string _filePath;

            public SoftwareVersionDescription()
            {
                // An empty description lets the first accepted entry be formatted in front of it,
                // and the final Trim removes the trailing blank lines this leaves.
                Description = "";
                FilePath = "https://vendor-updates.example/downloads/MobileSMARTS.msi";
            }

            public string ProductName { get; set; }
            public string UpdateTags { get; set; }
            public Version Version { get; set; }
            public string Description { get; set; }
            public DateTime ReleaseDate { get; set; }
            public string FilePath { get { return _filePath; } set { _filePath = value; } }
            public bool ShowForAll { get; set; }
            public string DirectUpdateBasePath { get; set; }
        }

        /// <summary>
        /// Scans the version list in xmlDoc and fetches each candidate's update.xml from path +
        /// productName + the version's folder. Only a malformed or missing name node escapes the
        /// loop, as an exception to the caller; every other per-version failure just skips that
        /// entry.
        /// </summary>
        public static SoftwareVersionDescription ParseVersionsDescription(XmlDocument xmlDoc, string path, Version versionCurrent, string productName = "Mobile SMARTS", string updateTags = "", bool isLocal = false)
        {
            SoftwareVersionDescription result = new SoftwareVersionDescription();
            result.ProductName = productName;
            result.Version = new Version(0, 0, 0, 0);

            var xmlRoot = xmlDoc;
            // The node list is bound to the original list document, so reassigning xmlRoot to each
            // update.xml inside the loop does not change which entries are visited.
            foreach (XmlNode nodeVersions in xmlRoot.SelectNodes("update/versions/version"))
            {
                var name = nodeVersions.SelectSingleNode("name").InnerText;
                // The listed name only gates the download; the version actually stored comes from
                // update/version in the downloaded file.
                if (!(new Version(name) > versionCurrent)) continue;
                try
                {
                    var strToVersionPath = name; // водим имя 
                    XmlNode xmlNodePath = nodeVersions.SelectSingleNode("path");
                    if (xmlNodePath != null)
                        strToVersionPath = xmlNodePath.InnerText; // если есть более конкретное имя то используем его
                    // Example: path "base/" and product "P" with folder "1.2" gives
                    // "base/P/1.2/update.xml"; a trailing slash on the product part is not
                    // doubled.
                    var uri = path + (String.IsNullOrEmpty(productName) ? "" : productName);
                    xmlRoot = GetUpdateFileXml((uri.EndsWith("/") ? uri + strToVersionPath : uri + @"/" + strToVersionPath) + "/" + FILE_UPDATE, isLocal);
                    XmlNode nodeVer = xmlRoot.SelectSingleNode("update/version");

                    Version ver = new Version(nodeVer.InnerText);
                    // 2016-08-07 Новое поле UpdateTags
                    XmlNode nodeTag = xmlRoot.SelectSingleNode("update/updateTags");
                    var updateTagsRemoteStr = string.Empty;
                    if (nodeTag != null)
                        if (!String.IsNullOrEmpty(nodeTag.InnerText))
                            updateTagsRemoteStr = nodeTag.InnerText;

                    // Because each accepted version must exceed the best so far, a list ordered
                    // ascending accepts every newer entry and merges all their descriptions, while
                    // a list ordered descending accepts only its first.
                    if (!(ver > result.Version && checkTags(updateTagsRemoteStr, updateTags))) continue;
                    // 2016-08-07
                    // Новое поле UpdateTags
                    if (nodeTag != null)
                        result.UpdateTags = nodeTag.InnerText;
                    XmlNode nodeFile = xmlRoot.SelectSingleNode("update/file");
                    // An entry without a file name is skipped even if its version and tags
                    // qualify.
                    if (nodeFile == null) continue;
                    String fileName = nodeFile.InnerText;

                    XmlNode nodeDate = xmlRoot.SelectSingleNode("update/date");
                    // Seeding with the current best date means an update.xml without a date
                    // inherits the date of the previously accepted version, or DateTime.MinValue
                    // if none.
                    DateTime releaseDate = result.ReleaseDate;
                    if (nodeDate != null)
                    {
                        // Expects day.month.year with a 24-hour time in invariant culture; any
                        // other form throws and the entry is skipped.
                        releaseDate = DateTime.ParseExact(nodeDate.InnerText, "dd.MM.yyyy HH:mm:ss",
                            CultureInfo.InvariantCulture);
                    }
                    // Without a fromdownloads node FilePath keeps its previous value, which may be
                    // the constructor default rather than this entry's file.
                    XmlNode nodeFileOn = xmlRoot.SelectSingleNode("update/fromdownloads");
                    if (nodeFileOn != null)
                    {
                        // bool.Parse accepts only true or false in any letter case; anything else
                        // throws and skips the entry.
                        if (bool.Parse(nodeFileOn.InnerText))
                        {
                            result.FilePath = "https://vendor-updates.example/downloads/" + fileName;
                        }
                        else
                        {
                            result.FilePath = fileName;
                        }
                    }
                    // The version is stored only after its date and downloads flag were read, so a bad one
                    // leaves the previous version with its own file and date.
                    result.Version = ver;
                    result.ReleaseDate = releaseDate;
                    XmlNode nodeDescription = xmlRoot.SelectSingleNode("update/description");
                    if (nodeDescription != null)
                    {
                        if (!String.IsNullOrEmpty(nodeDescription.InnerXml.Trim()))
                        {
                            // Newer text goes in front of older text. Example: accepting 1.1 with
                            // "A" then 1.2 with "B" gives "1.2, B, blank line, 1.1, A"; InnerXml
                            // keeps any nested markup as raw text.
                            result.Description = String.Format("{0}\r\n{1}\r\n\r\n{2}",
                                 ver.ToString(), nodeDescription.InnerXml.Trim(), result.Description);
                        }
                    }
                }
                catch
                {
                }
            }
            result.Description = result.Description.Trim();
            return result.Version > versionCurrent ? result : null;
        }

        /// <summary>
        /// Проверка наличия новой версии по пути из параметра
        /// </summary>
        public static SoftwareVersionDescription IsUpdateAvailableFullInfoPath(string path, Version versionCurrent, string name = "Mobile SMARTS", string updateTags = "", bool isLocal = false)
        {
            try
            {
                // Example: path "base", name "P" gives "base/P/versions.xml"; an empty name drops
                // the product segment entirely.
                XmlDocument xmlRoot = GetVersionsFileXml(path + (String.IsNullOrEmpty(name) ? "" : "/" + name) + "/" + FILE_VERSIONS, isLocal);
                if (xmlRoot != null)
                {
                    // ParseVersionsDescription appends the product name directly, so the separator
                    // is added here.
                    if (!path.EndsWith("/")) path += "/";
                    return ParseVersionsDescription(xmlRoot, path, versionCurrent, name, updateTags, isLocal);
                }
            }
            catch (Exception) { }
            return null;
        }

        // UriBuilder, Uri, combine does not work. "base/path" invalid, "base/path/relative" -- valid. It leads to ugly code.
        public static string CombineUriToString(string baseUri, string relativeOrAbsoluteUri)
        {
            // Resolves a relative path under the base URI's path instead of replacing its last
            // segment. Example: a base whose path is /updates with "Platform/versions.xml" yields
            // /updates/Platform/versions.xml, where plain Uri resolution would give
            // /Platform/versions.xml. Any parse failure returns an empty string.
            try
            {
                var uri = new Uri(baseUri);
                if (!string.IsNullOrEmpty(uri.AbsolutePath) && (uri.AbsolutePath != "/"))
                {
                    // Problem here "server: base/path, client: may/be/it/is/absolute/uri" -> "server: base/path/may/be/it/is/absolute/uri" 
                    string subject = Path.Combine(uri.AbsolutePath + "/", relativeOrAbsoluteUri);
                    return new Uri(uri, subject).ToString();
                }
                else
                    return new Uri(uri, relativeOrAbsoluteUri).ToString();
            }
            catch (Exception) { }
            return string.Empty;

        }

        /// <summary>
        /// Same scan as ParseVersionsDescription, but every URI is built from UpdatesBasePath with
        /// CombineUriToString, the accepted result records the base path used, and Platform paths
        /// also read showforall.
        /// </summary>
        public static SoftwareVersionDescription IsUpdateAvailableFullInfo2(string path,
            Version versionCurrent, string name = "Mobile SMARTS", string updateTags = "")
        {
            try
            {

                // An empty base path disables the check without any network access.
                if (String.IsNullOrEmpty(UpdatesBasePath)) // если базовый путь не задан - пропускаем
                {
                    return null;
                }
                string versionsUri = CombineUriToString(UpdatesBasePath, path + "/" + FILE_VERSIONS);
                MemoryStream buf = new MemoryStream(new WebClientTimeout() { Credentials = CredentialCache.DefaultCredentials, UseDefaultCredentials = true }.DownloadData(versionsUri));
                XmlDocument xmlRoot = new XmlDocument();
                xmlRoot.Load(buf);
                var result = new SoftwareVersionDescription();
                result.ProductName = name;
                result.Version = new Version(0, 0, 0, 0);
                foreach (XmlNode nodeVersions in xmlRoot.SelectNodes(@"update/versions/version"))
                {
                    string versionName = nodeVersions.SelectSingleNode("name").InnerText;
                    // A malformed name throws outside the per-version try, ending the whole scan
                    // through the outer catch.
                    if (!(new Version(versionName) > versionCurrent)) continue;
                    try
                    {
                        var versionPath = versionName;
                        XmlNode xmlNodePath = nodeVersions.SelectSingleNode("path");
                        if (xmlNodePath != null)
                        {
                            versionPath = xmlNodePath.InnerText;
                        }
                        string updateUri = CombineUriToString(UpdatesBasePath, path + "/" + versionPath + "/" + FILE_UPDATE);
                        // Each candidate needs its own request; a failure here is caught below and
                        // only skips this version.
                        buf = new MemoryStream(new WebClientTimeout() { Credentials = CredentialCache.DefaultCredentials, UseDefaultCredentials = true }.DownloadData(updateUri));
                        xmlRoot = new XmlDocument();
                        xmlRoot.Load(buf);

                        XmlNode nodeVer = xmlRoot.SelectSingleNode("update/version");

                        Version ver = new Version(nodeVer.InnerText);
                        //2016-08-07 Новое поле UpdateTags
                        XmlNode nodeTag = xmlRoot.SelectSingleNode("update/updateTags");
                        string tag = "";
                        if (nodeTag != null)
                            if (!String.IsNullOrEmpty(nodeTag.InnerText))
                                tag = nodeTag.InnerText;

                        if (!(ver > result.Version && checkTags(tag, updateTags))) continue;
                        //2016-08-07
                        //Новое поле UpdateTags
                        if (nodeTag != null)
                            result.UpdateTags = nodeTag.InnerText;
                        XmlNode nodeFile = xmlRoot.SelectSingleNode("update/file");
                        if (nodeFile == null) continue;
                        String fileName = nodeFile.InnerText;

                        // Lets the caller fetch the installer relative to the same base that
                        // supplied the update description.
                        result.DirectUpdateBasePath = UpdatesBasePath;
                        XmlNode nodeDate = xmlRoot.SelectSingleNode("update/date");
                        DateTime releaseDate = result.ReleaseDate;
                        if (nodeDate != null)
                        {
                            releaseDate = DateTime.ParseExact(nodeDate.InnerText, "dd.MM.yyyy HH:mm:ss",
                                CultureInfo.InvariantCulture);
                        }
                        XmlNode nodeFileOn = xmlRoot.SelectSingleNode("update/fromdownloads");
                        if (nodeFileOn != null)
                        {
                            if (bool.Parse(nodeFileOn.InnerText))
                            {
                                result.FilePath = "https://vendor-updates.example/downloads/" + fileName;
                            }
                            else
                            {
                                result.FilePath = fileName;
                            }
                        }
                        // The version is stored only after its date and downloads flag were read, so a bad one
                        // leaves the previous version with its own file and date.
                        result.Version = ver;
                        result.ReleaseDate = releaseDate;
                        XmlNode nodeDescription = xmlRoot.SelectSingleNode("update/description");
                        if (nodeDescription != null)
                        {
                            if (!String.IsNullOrEmpty(nodeDescription.InnerXml.Trim()))
                            {
                                result.Description = String.Format("{0}\r\n{1}\r\n\r\n{2}",
                                     ver.ToString(), nodeDescription.InnerXml.Trim(), result.Description);
                            }
                        }

                        // Reset for each accepted version, so the flag reflects only the newest
                        // one; for other paths ShowForAll stays false. Only the exact text "true",
                        // in any letter case, enables it.
                        if (path.StartsWith("Platform"))
                        {
                            result.ShowForAll = false;
                            XmlNode nodeShowAll = xmlRoot.SelectSingleNode("update/showforall");

                            if (nodeShowAll != null)
                                result.ShowForAll = String.Equals(nodeShowAll.InnerText, "true", StringComparison.InvariantCultureIgnoreCase);
                        }

                    }
                    catch
                    {
                    }
                }
                result.Description = result.Description.Trim();
                return result.Version > versionCurrent ? result : null;
            }
            catch (System.Net.WebException)
            {
                // A network failure, most often on versions.xml since per-version failures are
                // caught inside the loop, is silently treated as no update.
                return null;
                // ignore
            }
            catch (Exception xe)
            {
                // Other errors, such as a bad version name or malformed versions.xml, are logged
                // before returning null.
                Log.Write("CheckUpdate::IsUpdateAvailable failed", xe);
                return null;
            }
        }

        /// <summary>
        /// Проверка наличия новой версии на дефалт путях
        /// </summary>
        public static SoftwareVersionDescription IsUpdateAvailableFullInfo(string strName, Version versionCurrent, string name = "Mobile SMARTS", string updateTags = "")
        {
            // Same scan as IsUpdateAvailableFullInfo2, differing only in building paths with
            // Path.Combine, which inserts the platform's directory separator when a part does not
            // end with one.
            try
            {
                if (String.IsNullOrEmpty(UpdatesBasePath)) // если базовый путь не задан - пропускаем
                {
                    return null;
                }

                String pathLocal;

                var updatePath = Path.Combine(UpdatesBasePath, strName);

                pathLocal = Path.Combine(updatePath, FILE_VERSIONS);
                MemoryStream buf = new MemoryStream(new WebClientTimeout { Credentials = CredentialCache.DefaultCredentials, UseDefaultCredentials = true }.DownloadData(pathLocal));
                XmlDocument xmlRoot = new XmlDocument();
                xmlRoot.Load(buf);
                var result = new SoftwareVersionDescription();
                result.ProductName = name;
                result.Version = new Version(0, 0, 0, 0);
                foreach (XmlNode nodeVersions in xmlRoot.SelectNodes(@"update/versions/version"))
                {
                    var versionName = nodeVersions.SelectSingleNode("name").InnerText;
                    if (!(new Version(versionName) > versionCurrent)) continue;
                    try
                    {
                        var versionPath = versionName;
                        XmlNode xmlNodePath = nodeVersions.SelectSingleNode("path");
                        if (xmlNodePath != null)
                        {
                            versionPath = xmlNodePath.InnerText;
                        }

                        // The path is rebuilt from the base on each pass because pathLocal was
                        // overwritten by the previous iteration.
                        pathLocal = Path.Combine(UpdatesBasePath, strName);
                        pathLocal = Path.Combine(pathLocal, versionPath);
                        pathLocal = Path.Combine(pathLocal, FILE_UPDATE);

                        buf = new MemoryStream(new WebClientTimeout { Credentials = CredentialCache.DefaultCredentials, UseDefaultCredentials = true }.DownloadData(pathLocal));
                        xmlRoot = new XmlDocument();
                        xmlRoot.Load(buf);

                        XmlNode nodeVer = xmlRoot.SelectSingleNode("update/version");

                        Version ver = new Version(nodeVer.InnerText);
                        //2016-08-07 Новое поле UpdateTags
                        XmlNode nodeTag = xmlRoot.SelectSingleNode("update/updateTags");
                        string tag = "";
                        if (nodeTag != null)
                            if (!String.IsNullOrEmpty(nodeTag.InnerText))
                                tag = nodeTag.InnerText;

                        if (!(ver > result.Version && checkTags(tag, updateTags))) continue;
                        //2016-08-07
                        //Новое поле UpdateTags
                        if (nodeTag != null)
                            result.UpdateTags = nodeTag.InnerText;
                        XmlNode nodeFile = xmlRoot.SelectSingleNode("update/file");
                        if (nodeFile == null) continue;
                        String fileName = nodeFile.InnerText;

                        result.DirectUpdateBasePath = UpdatesBasePath;
                        XmlNode nodeDate = xmlRoot.SelectSingleNode("update/date");
                        DateTime releaseDate = result.ReleaseDate;
                        if (nodeDate != null)
                        {
                            releaseDate = DateTime.ParseExact(nodeDate.InnerText, "dd.MM.yyyy HH:mm:ss",
                                CultureInfo.InvariantCulture);
                        }
                        XmlNode nodeFileOn = xmlRoot.SelectSingleNode("update/fromdownloads");
                        if (nodeFileOn != null)
                        {
                            if (bool.Parse(nodeFileOn.InnerText))
                            {
                                result.FilePath = "https://vendor-updates.example/downloads/" + fileName;
                            }
                            else
                            {
                                result.FilePath = fileName;
                            }
                        }
                        // The version is stored only after its date and downloads flag were read, so a bad one
                        // leaves the previous version with its own file and date.
                        result.Version = ver;
                        result.ReleaseDate = releaseDate;
                        XmlNode nodeDescription = xmlRoot.SelectSingleNode("update/description");
                        if (nodeDescription != null)
                        {
                            if (!String.IsNullOrEmpty(nodeDescription.InnerXml.Trim()))
                            {
                                result.Description = String.Format("{0}\r\n{1}\r\n\r\n{2}",
                                     ver.ToString(), nodeDescription.InnerXml.Trim(), result.Description);
                            }
                        }

                        // Checks strName, the folder argument, not the product name passed as
                        // name.
                        if (strName.StartsWith("Platform"))
                        {
                            result.ShowForAll = false;
                            XmlNode nodeShowAll = xmlRoot.SelectSingleNode("update/showforall");

                            if (nodeShowAll != null)
                                result.ShowForAll = String.Equals(nodeShowAll.InnerText, "true", StringComparison.InvariantCultureIgnoreCase);
                        }
                    }
                    catch
                    {
                    }
                }
                result.Description = result.Description.Trim();
                return result.Version > versionCurrent ? result : null;
            }
            catch (System.Net.WebException)
            {
                return null;
                // ignore
            }
            catch (Exception xe)
            {
                Log.Write("CheckUpdate::IsUpdateAvailable failed", xe);
                return null;
            }
        }

        /// <summary>
        /// Проверка тэгов обновления: каждый локальный тэг должен присутствовать среди тэгов обновления.
        /// Если один из списков тэгов пуст — проверка проходит.
        /// </summary>
        private static bool checkTags(string updateTagsRemote, string updateTags)
        {
            // Returns true when either side has no tags, so untagged updates reach every client
            // and untagged clients accept every update.
            if (string.IsNullOrEmpty(updateTagsRemote) || string.IsNullOrEmpty(updateTags))
                return true;
            // Matching is exact and case-sensitive with no trimming, so "a; b" yields the tag " b"
            // and fails to match "b".
            var tagsRemote = updateTagsRemote.Split(';');
            // Every local tag must appear among the remote ones. Example: local "a;b" against
            // remote "a;b;c" passes, local "a;d" fails because "d" is missing.
            return updateTags.Split(';')
                             .Aggregate(true, (current, tag) => current && tagsRemote.Any(x => x == tag));
        }
    }
}
