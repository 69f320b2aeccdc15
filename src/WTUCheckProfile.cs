/*
 * Runs one check-and-update pass for a configuration profile by calling a chain of CommonFunction
 * steps, where each step runs only while the shared result code is still 0. Two command-line flags
 * are read first, then the code either downloads, checks and unzips a config from a server or, in
 * test mode, copies a test file instead. The profile is then installed and version, date and count
 * values are written back through UpdateXml. The process exit code is the install result, not the
 * step result code.
 */
using System;
using System.Security.Cryptography;
using System.Net.Http;
using System.Net.Http.Headers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.IO.Compression;

namespace ConfigUpdateTool
{
    class WTUCheckProfile
    {
        static void Main(string[] args)
        {
            int result = 0;
            CommonFunction.WTU_RESULT updateResult = CommonFunction.WTU_RESULT.WTU_RESULT_UNKOWN;
            CommonFunction comm = new CommonFunction();

            // result is still 0 here, so Init always runs.
            if (result == 0)
            {
                result = comm.Init();
            }

            // This is logged whether or not Init succeeded.
            comm.WriteLog("init completed.");

            string arg1 = "";
            string arg2 = "";

            // Environment.Exit ends the process, so the flag parsing below only runs with exactly
            // two arguments; any other count exits with 4100.
            if (args.Length != 2)
            {
                comm.WriteLog("Number of args is not correct.");
                Environment.Exit(4100);
            }
            else
            {
                arg1 = args[0];
                arg2 = args[1];
            }

            // Only the exact string "0" turns a flag off; any other value, such as "1" or "no",
            // turns it on.
            bool autoDiskClean = (arg1 == "0" ? false : true);
            bool autoClickClose = (arg2 == "0" ? false : true);

            if (result == 0)
            {
                result = comm.GetReference();
            }
            comm.WriteLog("[WTUInfo]Got reference.");

            bool testMode = false;

            //[TestMode] Main Code
            //Start
            if (result == 0)
            {
                int ExitValue = 0;
                // When this returns true, the process exits at once with the ExitValue it set.
                if (comm.CheckTestModeErr(ref ExitValue))
                {
                    comm.WriteLog(string.Format("CheckConfig ExitCode [{0}] LastVersion [{1}] LatestVersion [{2}] ",
                        ExitValue, comm.lastVersion, comm.latestVersion));
                    Environment.Exit(ExitValue);
                }
            }
            // A nonzero result from Init or GetReference ends here with code 4097 after
            // RestoreBackup(false).
            if (result != 0)
            {
                comm.RestoreBackup(false);
                Environment.Exit(4097);
            }
            

            comm.GetLastVersion();

            if (result == 0)
            {
                testMode = comm.CheckTestMode();
            }

            if (!testMode) 
            {
                // The first step that returns nonzero stops the rest of this chain.
                if (result == 0)
                {
                    result = comm.GetLastVersion();
                }

                if (result == 0)
                {
                    result = comm.CheckProcess();
                }

                if (result == 0)
                {
                    result = comm.GetServerResponse();
                }
                
                if (result == 0)
                {
                    result = comm.JsonResultCheck();
                }

                if (result == 0)
                {
                    result = comm.JsonResultInfo();
                }

                if (result == 0)
                {
                    result = comm.DownloadConfig();
                }
                
                if (result == 0)
                {
                    result = comm.CheckHash();
                }

                if (result == 0)
                {
                    result = comm.CheckSize();
                }

                if (result == 0)
                {
                    result = comm.UnzipConfig();
                }
            }
            else if (result == 0)
            {
                // Test mode skips the server, download, hash, size and unzip steps.
                result = comm.CopyTestModeFile();
            }
            //[TestMode] Main Code
            //End
            
            if (result == 0)
            {
                result = comm.GetDownloadVersion();
            }

            // In test mode the profile is installed even if an earlier step failed; installProfile
            // fills updateResult through ref.
            if (result == 0 || testMode)
            {
                comm.installProfile(autoDiskClean, autoClickClose, ref updateResult);
            }

            if (result == 0)
            {
                comm.UpdateXml("LatestVersion", comm.latestVersion);
            }

            // A result of 10 still records the check date and count, then result is replaced by
            // updateFlag, which decides whether the later steps run.
            if (result == 0 || result == 10)
            {
                comm.UpdateXml("CheckDate", comm.GetToday("yyyyMMdd"));
                comm.UpdateXml("CheckCount", comm.xmlCheckConfigCount.ToString());
                result = comm.updateFlag;
            }

            if (result == 0)
            {
                result = comm.GetLatestVersion();
            }

            if (result == 0)
            {
                // LastVersion is set to latestVersion, the value just read by GetLatestVersion.
                comm.UpdateXml("LastVersion", comm.latestVersion);
                comm.UpdateXml("UpdateDate", comm.GetToday("yyyyMMdd"));
                comm.UpdateXml("UpdateCount", comm.xmlUpdateConfigCount.ToString());
            }

            comm.WriteLog(String.Format("UpdateConfig ExitCode [{0}] LastVersion [{1}]",
                result, comm.latestVersion));

            comm.WriteLog(String.Format("CheckConfig ExitCode [{0}] LastVersion [{1}] LatestVersion [{2}] ",
                result, comm.lastVersion, comm.latestVersion));

            comm.WriteLog("Update tool returned with 0x" + updateResult.ToString("X"));
            // If installProfile never ran, updateResult is still WTU_RESULT_UNKOWN and that value
            // becomes the exit code.
            Environment.Exit((int)updateResult);
        }
    }
}
