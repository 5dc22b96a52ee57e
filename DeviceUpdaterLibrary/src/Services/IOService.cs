/*
 * Static helpers for file-system and process work. They copy folder trees with xcopy and run a
 * batch file through cmd.exe with a timeout and captured output. They also locate the executing
 * assembly's folder, hash files with MD5, create randomly named temporary folders with retries,
 * delete folders and extract zip archives. Most methods report their outcome as a bool and catch
 * exceptions instead of letting them propagate, putting details in out parameters where the method
 * has them.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace DeviceUpdaterLibrary.Services
{
    public static class IOService
    {
        public enum ExecuteCommandErrorCodes
        {
            None,
            FileNotFound
        }

        /// <summary>
        /// Returns false for an empty path, a failure to start, or a nonzero xcopy exit code. The
        /// flags copy subdirectories including empty ones, include hidden and system files, and
        /// overwrite without prompting.
        /// </summary>
        public static bool Xcopy(string from, string to)
        {
            if (String.IsNullOrEmpty(from) || String.IsNullOrEmpty(to)) { return false; }
            ProcessStartInfo processStartInfo = new ProcessStartInfo()
            {
                CreateNoWindow = false,
                UseShellExecute = false,
                FileName = "xcopy",
                WindowStyle = ProcessWindowStyle.Hidden,
                Arguments = "\"" + from + "\" \"" + to + "\" /s /e /h /y"
            };
            try
            {
                using (Process process = Process.Start(processStartInfo))
                {
                    // This wait has no timeout, so the call blocks until xcopy ends.
                    process.WaitForExit();
                    if (process.ExitCode != 0)
                    {
                        return false;
                    }
                }
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        ///<summary>
        ///Execute a batch file, returns success.
        ///</summary>
        ///<param name="batchFilePath">Path to the batch file.</param>
        ///<param name="waitForProcessExitTime">Defines how long the method should wait for the process being finished.</param>
        ///<returns></returns>
        public static bool ExecuteCommand(string batchFilePath, out ExecuteCommandErrorCodes errorCode, int waitForProcessExitTime, out string output, out string errorOutput, params string[] arguments)
        {
            // All out values are set first, so every return path leaves them defined.
            output = "";
            errorOutput = "";
            errorCode = ExecuteCommandErrorCodes.None;

            // A missing batch file is the only case that sets FileNotFound; every other failure
            // leaves errorCode as None.
            if (!File.Exists(batchFilePath))
            {
                errorCode = ExecuteCommandErrorCodes.FileNotFound;
                return false;
            }

            string arg = "";
            if (arguments != null)
            {
                for (int i = 0; i < arguments.Length; i++)
                {
                    // Each argument is appended with a leading space and no quoting. For example,
                    // ["a", "b c"] gives " a b c", so "b c" reaches the batch file as two
                    // arguments.
                    arg += " " + arguments[i];
                }
            }

            // For path P and arguments " a", this produces /s /c ""P" a". With /s, cmd strips only
            // the outermost pair of quotes, so the quoted path survives, and /c makes cmd exit
            // after running it.
            string argument = String.Format("/s /c \"\"{0}\"{1}\"", batchFilePath, arg);
            ProcessStartInfo processStartInfo =
                new ProcessStartInfo("cmd.exe", argument)
                {
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    RedirectStandardError = true,
                    RedirectStandardOutput = true,
                    RedirectStandardInput = true
                };

            try
            {
                using (Process process = Process.Start(processStartInfo))
                {
                    // Both streams are read while the process runs, so neither pipe can fill up and
                    // stall it, and the wait below keeps its timeout.
                    Task<string> outputTask = process.StandardOutput.ReadToEndAsync();
                    Task<string> errorTask = process.StandardError.ReadToEndAsync();
                    // This returns when the process exits or the wait time runs out. A value of -1
                    // waits without limit.
                    process.WaitForExit(waitForProcessExitTime);
                    if (!process.HasExited)
                    {
                        // On timeout the process is killed and false is returned, and output and
                        // errorOutput stay empty.
                        process.Kill();
                        return false;
                    }
                    // The read tasks finish once the process has exited and closed its pipes, so
                    // Result collects the complete text.
                    output = outputTask.Result;
                    errorOutput = errorTask.Result;
                    return process.ExitCode == 0;
                }
            }
            catch
            {
                // Any exception, including a failure to start cmd.exe, returns false with
                // errorCode still None.
                return false;
            }
        }

        public static string ApplicationPath
        {
            get
            {
                // CodeBase is a URI, so its path is unescaped into a file path. For example, %20
                // becomes a space, and the directory part is returned.
                UriBuilder uri = new UriBuilder(Assembly.GetExecutingAssembly().CodeBase);
                return Path.GetDirectoryName(Uri.UnescapeDataString(uri.Path));
            }
        }

        public static bool GetMD5Hash(string path, out string md5Hash)
        {
            try
            {
                using (var md5 = MD5.Create())
                {
                    using (var stream = File.OpenRead(path))
                    {
                        // Produces 32 lowercase hex characters with no dashes; for example, bytes
                        // 0A FF would give "0aff".
                        md5Hash = BitConverter.ToString(md5.ComputeHash(stream)).Replace("-", "").ToLower();
                        return true;
                    }
                }
            }
            catch
            {
                md5Hash = null;
                return false;
            }
        }

        /// <summary>
        /// Makes retries plus one attempts: retries 0 gives one attempt and retries 10 gives
        /// eleven. errorMsg keeps the last exception message and is not cleared by a later attempt,
        /// even one that succeeds.
        /// </summary>
        public static bool GetTemporaryDirectory(out string path, out string errorMsg, ushort retries = 0)
        {
            ushort currentRetry = 0;

            errorMsg = "";
            do
            {
                try
                {
                    string temp = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
                    if (Directory.Exists(temp))
                    {
                        // In a do-while loop, continue jumps to the condition, so a name collision
                        // uses up an attempt just as an exception does.
                        continue;
                    }
                    Directory.CreateDirectory(temp);
                    path = temp;
                    return true;
                }
                catch (Exception e)
                {
                    errorMsg = e.Message ?? "";
                }
            }
            while (currentRetry++ < retries);
            path = null;
            return false;
        }

        public static bool GetTemporaryDirectory(out string path, out Exception exception, ushort retries = 0)
        {
            ushort currentRetry = 0;

            exception = null;
            do
            {
                try
                {
                    // Reset on every attempt, so a success, or a final attempt that only hit a
                    // name collision, leaves exception null.
                    exception = null;
                    string temp = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
                    if (Directory.Exists(temp))
                    {
                        continue;
                    }
                    Directory.CreateDirectory(temp);
                    path = temp;
                    return true;
                }
                catch (Exception e)
                {
                    exception = e;
                }
            }
            while (currentRetry++ < retries);
            path = null;
            return false;
        }

        public static bool DeleteFolder(string folderPath)
        {
            try
            {
                if (Directory.Exists(folderPath))
                {
                    Directory.Delete(folderPath, true);
                }
                // A folder that does not exist counts as success; an existing folder is removed
                // along with everything inside it.
                return true;
            }
            catch
            {
                return false;
            }
        }

        public static bool UnzipFiles(string filePath, string extractPath, out string errorMsg)
        {
            try
            {
                errorMsg = "";
                // The extraction throws, and so returns false, when a file it would write already
                // exists in extractPath.
                ZipFile.ExtractToDirectory(filePath, extractPath);
                return true;
            }
            catch (Exception e)
            {
                errorMsg = e.Message ?? "";
                return false;
            }
        }
    }
}
