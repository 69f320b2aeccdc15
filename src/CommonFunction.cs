/*
 * Checks a server for a newer profile, downloads and verifies it, then installs it into the
 * program folder, with each step returning 0 on success or its own error code. GetReference must
 * run first, because every Setting lookup reads the settings document it loads. The server reply
 * that GetServerResponse parses is shared by the later checks, and all of those checks read the
 * same archive path. installProfile backs up the current profile before overwriting it, and
 * RestoreBackup puts that backup back if the install fails.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;

namespace ConfigUpdateTool
{
    // The steps that Main chains; all files lie in the program's folder.
    class CommonFunction
    {
        public enum WTU_RESULT { WTU_RESULT_SUCCESS = 0, WTU_RESULT_UNKOWN = 0x1000, WTU_RESULT_FAILED = 0x1002 }

        public string lastVersion = "";
        public string latestVersion = "";
        public int xmlCheckConfigCount;
        public int xmlUpdateConfigCount;
        /// <summary>
        /// Starts at 1, so the install counts as not succeeded until installProfile sets it to 0.
        /// </summary>
        public int updateFlag = 1;

        static readonly HttpClient client = new HttpClient();
        /// <summary>
        /// The Work paths rely on Init having created the Work folder, and the backup sits beside
        /// the profile as Profile.xml.bak.
        /// </summary>
        static readonly string settingsPath = Dir("WTUCheckProfile.xml"), profilePath = Dir("Profile.xml"),
            backupPath = profilePath + ".bak", zipPath = Dir("Work/Profile.zip"), workProfilePath = Dir("Work/Profile.xml");
        XDocument settings;
        JObject json;

        static string Dir(string name)
        {
            return Path.Combine(AppContext.BaseDirectory, name);
        }

        // Runs a step; an exception is logged and gives the step's code.
        int Step(int code, Func<int> step)
        {
            // A step can still return its error code without throwing. For example, a hash
            // mismatch gives 7 from CheckHash, and so does an exception.
            try
            {
                return step();
            }
            catch (Exception e)
            {
                WriteLog(e.Message);
                return code;
            }
        }

        string Setting(string name)
        {
            // A missing element gives null rather than throwing. It throws if GetReference has not
            // loaded the settings yet.
            return (string)settings.Root.Element(name);
        }

        static string ProfileVersion(string path)
        {
            return (string)XDocument.Load(path).Root.Element("Version");
        }

        public int Init()
        {
            Directory.CreateDirectory(Dir("Work"));
            // The Work folder is created even when the settings file is absent and 1 is returned.
            return File.Exists(settingsPath) ? 0 : 1;
        }

        public void WriteLog(string message)
        {
            File.AppendAllText(Dir("WTUCheckProfile.log"), GetToday("yyyy/MM/dd HH:mm:ss") + " " + message + Environment.NewLine);
        }

        public string GetToday(string format)
        {
            return DateTime.Now.ToString(format, CultureInfo.InvariantCulture);
        }

        public int GetReference()
        {
            return Step(2, () =>
            {
                settings = XDocument.Load(settingsPath);
                // The stored counts are incremented, so a CheckCount of 4 gives 5. A missing or
                // non-numeric value makes int.Parse throw, which returns 2.
                xmlCheckConfigCount = int.Parse(Setting("CheckCount")) + 1;
                xmlUpdateConfigCount = int.Parse(Setting("UpdateCount")) + 1;
                return 0;
            });
        }

        public bool CheckTestModeErr(ref int ExitValue)
        {
            // TryParse writes 0 into ExitValue when parsing fails, so the caller's value is
            // overwritten even when this returns false.
            return int.TryParse(Setting("TestModeErr"), out ExitValue) && ExitValue != 0;
        }

        public bool CheckTestMode()
        {
            return Setting("TestMode") == "1";
        }

        public int GetLastVersion()
        {
            lastVersion = Setting("LastVersion");
            return 0;
        }

        public int CheckProcess()
        {
            // Returns 3 if any running process has the configured name.
            return Process.GetProcessesByName(Setting("ProcessName")).Length > 0 ? 3 : 0;
        }

        public int GetServerResponse()
        {
            return Step(4, () =>
            {
                var request = new HttpRequestMessage(HttpMethod.Get, Setting("ServerUrl"));
                request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                // The request is sent synchronously. A non-success status or a body that is not a
                // JSON object throws, which returns 4.
                json = JObject.Parse(client.Send(request).EnsureSuccessStatusCode().Content.ReadAsStringAsync().Result);
                return 0;
            });
        }

        public int JsonResultCheck()
        {
            // A missing "result" field reads as null and gives 5.
            return (string)json["result"] == "OK" ? 0 : 5;
        }

        public int JsonResultInfo()
        {
            latestVersion = (string)json["version"];
            // Returns 10 when the server offers the same version as the one last recorded, so
            // there is nothing new.
            return latestVersion == lastVersion ? 10 : 0;
        }

        public int DownloadConfig()
        {
            return Step(6, () =>
            {
                File.WriteAllBytes(zipPath, client.GetByteArrayAsync((string)json["url"]).Result);
                return 0;
            });
        }

        public int CheckHash()
        {
            // ToHexString yields uppercase hex, so the case-insensitive compare also accepts a
            // lowercase server hash. A missing hash never matches and gives 7.
            return Step(7, () => string.Equals(Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(zipPath))),
                (string)json["hash"], StringComparison.OrdinalIgnoreCase) ? 0 : 7);
        }

        public int CheckSize()
        {
            return Step(8, () => new FileInfo(zipPath).Length == (long)json["size"] ? 0 : 8);
        }

        public int UnzipConfig()
        {
            return Step(9, () =>
            {
                // Clearing the old extracted profile first stops a stale file from passing the
                // existence check when the archive lacks Profile.xml.
                File.Delete(workProfilePath);
                ZipFile.ExtractToDirectory(zipPath, Dir("Work"), true);
                return File.Exists(workProfilePath) ? 0 : 9;
            });
        }

        public int CopyTestModeFile()
        {
            return Step(11, () =>
            {
                // In test mode the extracted profile is overwritten with the local TestMode copy.
                File.Copy(Dir("TestMode/Profile.xml"), workProfilePath, true);
                return 0;
            });
        }

        public int GetDownloadVersion()
        {
            return Step(12, () =>
            {
                latestVersion = ProfileVersion(workProfilePath);
                // A profile without a Version element gives 12.
                return string.IsNullOrEmpty(latestVersion) ? 12 : 0;
            });
        }

        public void installProfile(bool autoDiskClean, bool autoClickClose, ref WTU_RESULT updateResult)
        {
            updateFlag = Step(13, () =>
            {
                // When no profile exists yet, no backup is made and a later RestoreBackup does
                // nothing.
                if (File.Exists(profilePath))
                {
                    File.Copy(profilePath, backupPath, true);
                }
                var profile = XDocument.Load(workProfilePath);
                // SetElementValue adds these elements if the downloaded profile lacks them.
                profile.Root.SetElementValue("AutoDiskClean", autoDiskClean ? 1 : 0);
                profile.Root.SetElementValue("AutoClickClose", autoClickClose ? 1 : 0);
                profile.Save(profilePath);
                // The backup is removed only after the save succeeds, so a failure leaves it for
                // RestoreBackup.
                File.Delete(backupPath);
                return 0;
            });
            if (updateFlag != 0)
            {
                RestoreBackup(false);
            }
            updateResult = updateFlag == 0 ? WTU_RESULT.WTU_RESULT_SUCCESS : WTU_RESULT.WTU_RESULT_FAILED;
        }

        public void RestoreBackup(bool keepBackup)
        {
            // Code 0 means a failed restore is only logged.
            Step(0, () =>
            {
                if (File.Exists(backupPath))
                {
                    File.Copy(backupPath, profilePath, true);
                    if (!keepBackup)
                    {
                        File.Delete(backupPath);
                    }
                }
                return 0;
            });
        }

        public void UpdateXml(string name, string value)
        {
            Step(0, () =>
            {
                settings.Root.SetElementValue(name, value);
                // The whole settings document is rewritten on every call.
                settings.Save(settingsPath);
                return 0;
            });
        }

        public int GetLatestVersion()
        {
            // Compares the installed profile's Version with latestVersion. That value came from
            // the extracted file if GetDownloadVersion ran, or from the server reply otherwise.
            return Step(14, () => ProfileVersion(profilePath) == latestVersion ? 0 : 14);
        }
    }
}
