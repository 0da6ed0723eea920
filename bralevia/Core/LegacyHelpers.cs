/*
 * Reads and writes Outlook signature settings for the current Windows user. FindSignaturePath, the
 * two flag toggles and the registry route of UpdateDefaultSignature first detect the installed
 * Office version by probing registry keys from newest to oldest, then pick version-specific
 * registry paths. FindSignaturePath builds the signature folder under the roaming application data
 * folder, EnableImageAttachments and DisableRoamingSignatures flip integer flags, and
 * UpdateDefaultSignature sets or removes the new or reply signature name. When Outlook is running,
 * the registry is left alone and the change goes through a helper executable or Word's
 * EmailOptions COM object, tried in a fixed order. Nothing is kept between calls, so the version
 * is detected again on each call.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.Text;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using bralevia.Utils;
using System.Threading;

namespace bralevia.Core
{
    /// <summary>
    /// All members are static and keep no fields, so each call re-reads the registry and sees any
    /// change Outlook or the user made since the last call.
    /// </summary>
    internal static class LegacyHelpers
    {
        // 13 = 2011
        public enum OfficeVersion
        {
            /// <summary>
            /// Each value equals the Office major number used in the registry paths below, e.g.
            /// MSO2016 = 16 goes with Office\16.0 and MSO2010 = 14 with Office\14.0. Unknown = 0 is
            /// what FindOfficeVersion returns when no probe matches.
            /// </summary>
            Unknown = 0,

            MSO97 = 7,

            MSO98 = 8,

            MSO2000 = 9,

            MSOXP = 10,

            MSO2003 = 11,

            MSO2007 = 12,

            MSO2010 = 14,

            MSO2013 = 15,

            MSO2016 = 16,
        }

        #region "Find"

        /// <summary>
        /// Default selects the new-message signature and Reply the reply/forward signature in every
        /// write path below.
        /// </summary>
        public enum SignatureType
        {
            Default,
            Reply
        }


        /// <summary>
        /// Joined with ApplicationData and the folder name to form the signature path, e.g.
        /// &lt;roaming AppData&gt;\Microsoft\Signatures.
        /// </summary>
        private const string SignaturePathMicrosoft = @"Microsoft";
        /// <summary>
        /// Serves both as the registry value name read from Common\General and as the fallback
        /// folder name when that value is empty or the version has no known key.
        /// </summary>
        private const string SignaturePathSignatures = @"Signatures";

        /// <summary>
        /// Maps the detected version to its Common\General key. MSO97, MSO98 and Unknown get no key
        /// and go straight to the fallback name. The folder is neither checked nor created, so the
        /// returned path may not exist yet.
        /// </summary>
        public static string FindSignaturePath()
        {
            string regPath;

            var ver = FindOfficeVersion();
            switch (ver)
            {
                case OfficeVersion.MSO2016:
                    regPath = @"Software\Microsoft\Office\16.0\Common\General";
                    break;

                case OfficeVersion.MSO2013:
                    regPath = @"Software\Microsoft\Office\15.0\Common\General";
                    break;

                case OfficeVersion.MSO2010:
                    regPath = @"Software\Microsoft\Office\14.0\Common\General";
                    break;

                case OfficeVersion.MSO2007:
                    regPath = @"Software\Microsoft\Office\12.0\Common\General";
                    break;

                case OfficeVersion.MSO2003:
                    regPath = @"Software\Microsoft\Office\11.0\Common\General";
                    break;

                case OfficeVersion.MSOXP:
                    regPath = @"Software\Microsoft\Office\10.0\Common\General";
                    break;

                case OfficeVersion.MSO2000:
                    regPath = @"Software\Microsoft\Office\9.0\Common\General";
                    break;

                default:
                    regPath = null;
                    break;
            }


            string signatures = null; //kommt aus der registry: es kann ein lokalisierter Ordnername sein
            if (string.IsNullOrEmpty(regPath) == false) 
            {
                // Read from the current user's hive only. The result is used as a folder name
                // beneath ApplicationData\Microsoft.
                signatures = RegUtils.GetRegValue<string>(Registry.CurrentUser, regPath, SignaturePathSignatures);
                Log.Info("Read signature folder '{0}' from registry path {1}", signatures, regPath);
            }
            
            // Covers both a null regPath and a key whose value is missing or empty, e.g. MSO98
            // always ends here with 'Signatures'.
            if (string.IsNullOrEmpty(signatures))
            {
                signatures = SignaturePathSignatures;
                Log.Info("Using default signature folder '{0}'", SignaturePathSignatures);
            }

            // The nested Combine yields ApplicationData\Microsoft\<folder>. If the registry value
            // were a rooted path, Path.Combine would return that path unchanged instead.
            return Path.Combine(
                Path.Combine(
                    System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), SignaturePathMicrosoft
                ),
                signatures
            );

        }

        /// <summary>
        /// ProgId is used to attach to or create Word over COM. ProcessName is compared
        /// case-insensitively with Process.ProcessName, which has no .exe suffix, to pick out Word
        /// processes that appeared during creation.
        /// </summary>
        private const string ProgId = "Word.Application";
        private const string ProcessName = "winword";

        #endregion // "Find"

        #region "Office version"

        /// <summary>
        /// Probes from newest to oldest and returns the first hit, so a machine with both 15.0 and
        /// 16.0 keys reports MSO2016. Any non-empty value counts as a hit; its content is never
        /// looked at.
        /// </summary>
        internal static OfficeVersion FindOfficeVersion()
        {
            // Find Outlook install path
            // MSO 2010+ adds OutlookName under Software\Microsoft\Office\x.0\Outlook
            // MSO 97+ adds Path under Software\Microsoft\Office\x.0\outlook\Installroot
            // Note: Wow6432Node path can be present on MSO 2003/2007.
            var versionKey = RegUtils.GetRegValue<string>(Registry.CurrentUser, @"SOFTWARE\Microsoft\Office\16.0\Outlook", "OutlookName");
            var installKey = RegUtils.GetRegValue<string>(Registry.LocalMachine, @"SOFTWARE\Microsoft\Office\16.0\Outlook\Installroot", "Path");

            if (!string.IsNullOrEmpty(versionKey) || !string.IsNullOrEmpty(installKey))
            {
                return OfficeVersion.MSO2016;
            }

            versionKey = RegUtils.GetRegValue<string>(Registry.CurrentUser, @"SOFTWARE\Microsoft\Office\15.0\Outlook", "OutlookName");
            installKey = RegUtils.GetRegValue<string>(Registry.LocalMachine, @"SOFTWARE\Microsoft\Office\15.0\Outlook\Installroot", "Path");

            if (!string.IsNullOrEmpty(versionKey) || !string.IsNullOrEmpty(installKey))
            {
                return OfficeVersion.MSO2013;
            }

            versionKey = RegUtils.GetRegValue<string>(Registry.CurrentUser, @"SOFTWARE\Microsoft\Office\14.0\Outlook", "OutlookName");
            installKey = RegUtils.GetRegValue<string>(Registry.LocalMachine, @"SOFTWARE\Microsoft\Office\14.0\Outlook\Installroot", "Path");

            if (!string.IsNullOrEmpty(versionKey) || !string.IsNullOrEmpty(installKey))
            {
                return OfficeVersion.MSO2010;
            }

            // From 12.0 down, only the machine-wide Installroot is checked, written here with a
            // lowercase 'outlook'. Registry key names are case-insensitive, so this still matches
            // the 'Outlook' key.
            installKey = RegUtils.GetRegValue<string>(Registry.LocalMachine, @"SOFTWARE\Microsoft\Office\12.0\outlook\Installroot", "Path");

            if (!string.IsNullOrEmpty(installKey))
            {
                return OfficeVersion.MSO2007;
            }

            installKey = RegUtils.GetRegValue<string>(Registry.LocalMachine, @"SOFTWARE\Microsoft\Office\11.0\outlook\Installroot", "Path");

            if (!string.IsNullOrEmpty(installKey))
            {
                return OfficeVersion.MSO2003;
            }

            installKey = RegUtils.GetRegValue<string>(Registry.LocalMachine, @"SOFTWARE\Microsoft\Office\10.0\outlook\Installroot", "Path");

            if (!string.IsNullOrEmpty(installKey))
            {
                return OfficeVersion.MSOXP;
            }

            installKey = RegUtils.GetRegValue<string>(Registry.LocalMachine, @"SOFTWARE\Microsoft\Office\9.0\outlook\Installroot", "Path");

            if (!string.IsNullOrEmpty(installKey))
            {
                return OfficeVersion.MSO2000;
            }

            installKey = RegUtils.GetRegValue<string>(Registry.LocalMachine, @"SOFTWARE\Microsoft\Office\8.0\outlook\Installroot", "Path");

            if (!string.IsNullOrEmpty(installKey))
            {
                return OfficeVersion.MSO98;
            }

            installKey = RegUtils.GetRegValue<string>(Registry.LocalMachine, @"SOFTWARE\Microsoft\Office\7.0\outlook\Installroot", "Path");

            if (!string.IsNullOrEmpty(installKey))
            {
                return OfficeVersion.MSO97;
            }

            // These fallbacks run only after every native path has failed, so a native 9.0 entry
            // is reported as MSO2000 even when a Wow6432Node 12.0 entry also exists.
            installKey = RegUtils.GetRegValue<string>(Registry.LocalMachine, @"SOFTWARE\Wow6432Node\Microsoft\Office\12.0\outlook\Installroot", "Path");

            if (!string.IsNullOrEmpty(installKey))
            {
                return OfficeVersion.MSO2007;
            }

            installKey = RegUtils.GetRegValue<string>(Registry.LocalMachine, @"SOFTWARE\Wow6432Node\Microsoft\Office\11.0\outlook\Installroot", "Path");

            if (!string.IsNullOrEmpty(installKey))
            {
                return OfficeVersion.MSO2003;
            }

            // With Unknown, FindSignaturePath uses the default folder, UpdateDefaultSignature
            // returns false, and the two flag toggles log and return without writing.
            return OfficeVersion.Unknown;
        }

        /// <summary>
        /// Returns true only for a non-empty profile name. The Windows Messaging Subsystem value is
        /// read first, but for MSO2013 and MSO2016 it is overwritten by the Office-specific value
        /// even when that value is empty, so those versions never fall back to it.
        /// </summary>
        public static bool TryGetDefaultProfile(OfficeVersion version, out string profile)
        {
            profile = null;

            string value = RegUtils.GetRegValue<string>(Registry.CurrentUser, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Windows Messaging Subsystem\Profiles", "DefaultProfile");

            if (version == OfficeVersion.MSO2013)
            {
                value = RegUtils.GetRegValue<string>(Registry.CurrentUser, @"SOFTWARE\Microsoft\Office\15.0\Outlook", "DefaultProfile");
            }

            if (version == OfficeVersion.MSO2016)
            {
                value = RegUtils.GetRegValue<string>(Registry.CurrentUser, @"SOFTWARE\Microsoft\Office\16.0\Outlook", "DefaultProfile");
            }

            if (!string.IsNullOrEmpty(value))
            {
                profile = value;
                return true;
            }

            return false;
        }

        #endregion // "Office version"

        /// <summary>
        /// A null or empty sigName removes the setting instead of writing it. Returns false when
        /// there is no default profile or the version is unsupported. It returns true in the 2003
        /// to 2016 branch even when no account key matched. With Outlook running, the result comes
        /// entirely from UpdateDefaultSignatureRunning.
        /// </summary>
        public static bool UpdateDefaultSignature(string sigName, SignatureType sigType)
        {
            Log.Info("Starting UpdateDefaultSignature");

            // https://www.codeproject.com/Questions/733194/HowplustoplusUpdateplusOutlooklongplusbodyplussign
            if (IsOutlookRunning())
            {
                Log.Info("Outlook is running");
                return UpdateDefaultSignatureRunning(sigName, sigType);
            }

            // Version and profile are needed only by the registry route, so they are resolved
            // after the running-Outlook check.
            var ver = FindOfficeVersion();
            Log.Info("Office version detected: {0}", ver.ToString());

            string profile;
            if (TryGetDefaultProfile(ver, out profile) == false)
            {
                Log.Err("No default profile found");
                return false;
            }
            Log.Info("Default profile found: {0}", profile);

            switch (ver)
            {
                // Office 2000 stores the new-message signature name under a fixed subkey of the
                // default profile. Its reply setting is only an on/off flag: any non-empty sigName
                // stores 1, and the name itself is not recorded.
                case OfficeVersion.MSO2000:
                    string accNew = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Windows Messaging Subsystem\Profiles\"
                        + profile + @"\0a0d020000000000c000000000000046";
                    string valueName = @"001e0361";

                    if (sigType == SignatureType.Default)
                    {
                        if (string.IsNullOrEmpty(sigName))
                        {
                            RegUtils.DeleteRegValue(Registry.CurrentUser, accNew, valueName);
                            Log.Info("Default signature removed");
                        }
                        else
                        {
                            RegUtils.SetRegValue<string>(Registry.CurrentUser, accNew, valueName, sigName);
                            Log.Info("Default signature set to {0}", sigName);
                        }
                        break;
                    }
                    else
                    {
                        string path = @"SOFTWARE\Microsoft\Office\9.0\Outlook\Preferences";
                        string name = "AddSigToReplyNote";

                        if (string.IsNullOrEmpty(sigName))
                        {
                            RegUtils.DeleteRegValue(Registry.CurrentUser, path, name);
                            Log.Info("Reply signature deleted");
                        }
                        else
                        {
                            RegUtils.SetRegValue<int>(Registry.CurrentUser, path, name, 1);
                            Log.Info("Reply signature set");
                        }
                        break;
                    }

                // Office XP keeps both names as strings in one MailSettings key, and sigType
                // chooses the value name.
                case OfficeVersion.MSOXP:
                    string mailSettingsKey = @"Software\Microsoft\Office\10.0\Common\MailSettings";
                    string mailSettingsValueName = (sigType == SignatureType.Default) ? "NewSignature" : "ReplySignature";
                    if (string.IsNullOrEmpty(sigName))
                    {
                        RegUtils.DeleteRegValue(Registry.CurrentUser, mailSettingsKey, mailSettingsValueName);
                        Log.Info("{0} signature deleted", sigType.ToString());
                    }
                    else
                    {
                        RegUtils.SetRegValue<string>(Registry.CurrentUser, mailSettingsKey, mailSettingsValueName, sigName);
                        Log.Info("{0} signature set to {1}", sigType.ToString(), sigName);
                    }
                    break;

                case OfficeVersion.MSO2003:
                case OfficeVersion.MSO2007:
                case OfficeVersion.MSO2010:
                case OfficeVersion.MSO2013:
                case OfficeVersion.MSO2016:
                    // Walks the fixed account subkeys 00000001 to 000000FA (1 to 250, formatted
                    // with X8, e.g. 26 becomes 0000001A). A subkey counts as an account only when
                    // its clsid value is non-empty. Gaps are skipped rather than ending the loop,
                    // and every account found gets the same change.
                    for (int accountNumber = 1; accountNumber <= 250; ++accountNumber)
                    {
                        // Versions 2003 to 2010 keep profiles under Windows Messaging Subsystem,
                        // while 2013 and 2016 swap in their own Office\x.0\Outlook\Profiles
                        // template. {0} is the profile name and {1} the account number.
                        var accountKeyFormat = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Windows Messaging Subsystem\Profiles\{0}\9375CFF0413111d3B88A00104B2A6676\{1}";
                        if (ver == OfficeVersion.MSO2013)
                        {
                            accountKeyFormat = @"SOFTWARE\Microsoft\Office\15.0\Outlook\Profiles\{0}\9375CFF0413111d3B88A00104B2A6676\{1}";
                        }
                        if (ver == OfficeVersion.MSO2016)
                        {
                            accountKeyFormat = @"SOFTWARE\Microsoft\Office\16.0\Outlook\Profiles\{0}\9375CFF0413111d3B88A00104B2A6676\{1}";
                        }

                        var accountKey = string.Format(accountKeyFormat, profile, accountNumber.ToString("X8"));
                        var accountGuid = RegUtils.GetRegValue<string>(Registry.CurrentUser, accountKey, "clsid");
                        var signatureValueName = (sigType == SignatureType.Default ? "New Signature" : "Reply-Forward Signature");

                        if (!string.IsNullOrEmpty(accountGuid))
                        {
                            Log.Info("Account {0}", accountKey);
                            if (string.IsNullOrEmpty(sigName))
                            {
                                RegUtils.DeleteRegValue(Registry.CurrentUser, accountKey, signatureValueName);
                                Log.Info("{0} signature deleted", sigType.ToString());
                            }
                            else
                            {
                                // Stored as binary UTF-16 with two zero bytes appended, e.g. "ab"
                                // becomes 61 00 62 00 00 00, six bytes in all.
                                var sigBytes = ToUnicodeBytes(sigName, 2);
                                RegUtils.SetRegValue<byte[]>(Registry.CurrentUser, accountKey, signatureValueName, sigBytes);
                                Log.Info("{0} signature set: {1}", sigType.ToString(), sigName);
                            }
                        }
                    }
                    break;

                // MSO97, MSO98 and Unknown have no write path here.
                default:
                    Log.Err("Office Version is not supported");
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Sets the per-user 'Send Pictures With Document' flag for 2007 to 2016; any other version
        /// only logs and returns.
        /// </summary>
        public static void EnableImageAttachments(bool enable = true)
        {
            try
            {
                string keyPath;
                string keyName;

                var ver = FindOfficeVersion();
                switch (ver)
                {
                    case OfficeVersion.MSO2007:
                        keyPath = @"SOFTWARE\Microsoft\Office\12.0\Outlook\Options\Mail";
                        keyName = "Send Pictures With Document";
                        break;

                    case OfficeVersion.MSO2010:
                        keyPath = @"SOFTWARE\Microsoft\Office\14.0\Outlook\Options\Mail";
                        keyName = "Send Pictures With Document";
                        break;

                    case OfficeVersion.MSO2013:
                        keyPath = @"SOFTWARE\Microsoft\Office\15.0\Outlook\Options\Mail";
                        keyName = "Send Pictures With Document";
                        break;

                    case OfficeVersion.MSO2016:
                        keyPath = @"SOFTWARE\Microsoft\Office\16.0\Outlook\Options\Mail";
                        keyName = "Send Pictures With Document";
                        break;

                    default:
                        Log.Info("Cannot set registry key to enable image attachments for this Office version: {0}",
                            ver.ToString());
                        return;
                }

                Log.Info("Setting {0}/{1} key", keyPath, keyName);

                // A write happens only on a 0 to 1 change when enabling or a 1 to 0 change when
                // disabling. Any other stored number, e.g. 2, is left untouched in both
                // directions.
                int existingValue = RegUtils.GetRegValue<int>(Registry.CurrentUser, keyPath, keyName);

                if (enable)
                {
                    if (existingValue == 0)
                    {
                        RegUtils.SetCreateRegValue<int>(Registry.CurrentUser, keyPath, keyName, 1);
                    }
                }
                else
                {
                    if (existingValue == 1)
                    {
                        RegUtils.SetCreateRegValue<int>(Registry.CurrentUser, keyPath, keyName, 0);
                    }
                }

            }
            catch (Exception ex)
            {
                // The exception is only logged, so the caller cannot tell a failed write from a
                // successful one.
                Log.Err("{0}", ex.ToString());
            }
        }

        /// <summary>
        /// Uses the same read, compare and write pattern as EnableImageAttachments, but on the
        /// Outlook Setup toggle and only for MSO2016. With disable = true it writes 1 when the
        /// stored value is 0; with false it writes 0 when the value is 1.
        /// </summary>
        public static void DisableRoamingSignatures(bool disable = true)
        {
            try
            {
                string keyPath;
                string keyName;

                var ver = FindOfficeVersion();
                if (ver == OfficeVersion.MSO2016)
                {
                    keyPath = @"Software\Microsoft\Office\16.0\Outlook\Setup";
                    keyName = "DisableRoamingSignaturesTemporaryToggle";
                }
                else
                {
                    Log.Info("Cannot set registry key to enable image attachments for this Office version: {0}",
                        ver.ToString());
                    return;
                }

                Log.Info("Setting {0}/{1} key", keyPath, keyName);

                int existingValue = RegUtils.GetRegValue<int>(Registry.CurrentUser, keyPath, keyName);

                if (disable)
                {
                    if (existingValue == 0)
                    {
                        RegUtils.SetCreateRegValue<int>(Registry.CurrentUser, keyPath, keyName, 1);
                    }
                }
                else
                {
                    if (existingValue == 1)
                    {
                        RegUtils.SetCreateRegValue<int>(Registry.CurrentUser, keyPath, keyName, 0);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Err("{0}", ex.ToString());
            }
        }

        /// <summary>
        /// GetActiveObject throws COMException when no Outlook instance is registered in the
        /// running object table, and that is read as "not running". The reference is released in
        /// finally, so the probe keeps no hold on the running Outlook.
        /// </summary>
        private static bool IsOutlookRunning()
        {
            object outlook = null;
            try
            {
                outlook = Marshal.GetActiveObject("Outlook.Application");
                return outlook != null;
            }
            catch (COMException)
            {
                return false;
            }
            catch (NotImplementedException)
            {
                // Mono has no running object table and throws this instead of COMException.
                return false;
            }
            finally
            {
                if (outlook != null)
                {
                    Marshal.FinalReleaseComObject(outlook);
                }
            }
        }

        /// <summary>
        /// Tries three routes in order and stops at the first success: the helper executable, an
        /// already running Word, then a newly created hidden Word. The helper route returns true
        /// whenever the executable exists and runs, so the Word routes run only when it is
        /// missing or cannot be started.
        /// </summary>
        private static bool UpdateDefaultSignatureRunning(string sigName, SignatureType sigType)
        {
            bool success = UpdateSignatureInSeparateProcess(sigType, sigName);
            if (!success)
            {
                // Reuse an existing instance of Word/Outlook and change signatures
                success = UpdateSignatureReuseWordInstance(sigType, sigName);
            }
            if (!success)
            {
                // Alternative: if Outlook was not run with Word, direct try to run emailOptions
                success = UpdateSignatureNewWordInstance(sigType, sigName);
            }

            return success;
        }

        /// <summary>
        /// Looks for bralevia_sigup.exe next to this assembly and returns false if it is absent or
        /// cannot be run. The helper runs without a window, and its output and error text are
        /// copied into the log.
        /// </summary>
        private static bool UpdateSignatureInSeparateProcess(SignatureType sigType, string sigName)
        {
            Log.Info("Try to use a separate process...");

            // Try to use additional helper process
            string path = null;
            try
            {
                var folders = new List<string>()
                {
                    Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location),
                };
                // The loop leaves path set only for the first folder that holds the file; a miss
                // resets it to null.
                foreach (var folder in folders)
                {
                    path = Path.Combine(folder, "bralevia_sigup.exe");
                    if (File.Exists(path))
                    {
                        Log.Info(path + " exists");
                        break;
                    }
                    else
                    {
                        Log.Info(path + " not found");
                        path = null;
                    }
                }
            }
            catch { }

            // Null here means the file was not found or the lookup threw.
            if (string.IsNullOrEmpty(path))
            {
                return false;
            }

            // /n: and /r: carry the quoted name for new and reply signatures, while /en and /er
            // ask for removal. Embedded quotes are escaped with a backslash, e.g. Sig"1 becomes
            // /n:"Sig\"1".
            string commandLineArgs = string.Empty;
            if (sigType == SignatureType.Default)
            {
                commandLineArgs = string.IsNullOrEmpty(sigName) ? "/en" : "/n:\"" + sigName.Replace("\"", "\\\"") + "\"";
            }
            if (sigType == SignatureType.Reply)
            {
                commandLineArgs = string.IsNullOrEmpty(sigName) ? "/er" : "/r:\"" + sigName.Replace("\"", "\\\"") + "\"";
            }

            try
            {
                using (var proc = new Process
                {
                    StartInfo =
                    {
                        FileName = path,
                        Arguments = commandLineArgs,
                        UseShellExecute = false,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true,
                        WindowStyle = ProcessWindowStyle.Hidden,
                        CreateNoWindow = true
                    }
                })
                {
                    proc.Start();
                    // Output is read to the end before WaitForExit, so this call blocks until the
                    // helper closes its standard output.
                    Log.Info(proc.StandardOutput.ReadToEnd());
                    Log.Info(proc.StandardError.ReadToEnd());
                    proc.WaitForExit();
                }
            }
            catch (Exception ex)
            {
                // The helper could not be started or run, so the Word routes are tried instead.
                Log.Info(ex.ToString());
                return false;
            }

            // Reached whether or not the helper exited cleanly.
            return true;
        }

        /// <summary>
        /// Attaches to a Word instance registered as active and changes the signature through it,
        /// on a worker thread given 10 seconds. The result comes from the captured flag rather than
        /// from RunWithTimeout, so a timeout yields false unless the worker had already set the
        /// flag.
        /// </summary>
        private static bool UpdateSignatureReuseWordInstance(SignatureType sigType, string sigName)
        {
            Log.Info("Try to use an already running instance...");
            bool success = false;
            RunWithTimeout(() =>
            {
                try
                {
                    // Try to get an existing instance
                    object word = null;
                    try
                    {
                        word = Marshal.GetActiveObject(ProgId);
                        Log.Info("Word.Application existing instance");
                    }
                    catch (COMException)
                    {
                        word = null;
                    }

                    // When no Word is running, success stays false and the caller moves on to
                    // creating a new instance.
                    if (word != null)
                    {
                        try
                        {
                            UpdateSignatureByWord(word, sigType, sigName);
                            success = true;
                        }
                        finally
                        {
                            // Releases this reference only; the running Word stays as it was.
                            Marshal.ReleaseComObject(word);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Info(ex.ToString());
                }
            }, TimeSpan.FromMilliseconds(10000));

            return success;
        }

        /// <summary>
        /// Starts threadStart on a new foreground thread and waits up to timeout; false means the
        /// thread was still running. A timed-out thread is not stopped and keeps running on its
        /// own.
        /// </summary>
        private static bool RunWithTimeout(ThreadStart threadStart, TimeSpan timeout)
        {
            var thread = new Thread(threadStart);
            thread.Start();

            return thread.Join(timeout);
        }

        /// <summary>
        /// Creates a new Word from its ProgID on a worker thread with a 30-second limit, hides it,
        /// applies the signature, then quits and releases it. Process lists taken before and after
        /// creation are compared by Id to collect winword processes that appeared in between.
        /// </summary>
        private static bool UpdateSignatureNewWordInstance(SignatureType sigType, string sigName)
        {
            Log.Info("Try to use a new instance...");
            var newWordProcesses = new List<int>();
            try
            {
                var processesBefore = Process.GetProcesses();
                LogProcesses(processesBefore);

                object word = null;
                var success = RunWithTimeout(() =>
                {
                    try
                    {
                        Log.Info("Try to get type Word.Application");
                        // GetTypeFromProgID returns null when the ProgID is not registered.
                        // CreateInstance then throws, which is logged here and leaves word null.
                        var type = Type.GetTypeFromProgID(ProgId);
                        Log.Info("Try to create instance Word.Application");
                        word = Activator.CreateInstance(type);
                        Log.Info("Word.Application new instance");
                    }
                    catch (Exception ex)
                    {
                        Log.Err(ex.Message);
                    }
                }, TimeSpan.FromMilliseconds(30000));

                try
                {
                    var processesAfter = Process.GetProcesses();
                    LogProcesses(processesAfter);

                    // A process counts as new when its Id is absent from the earlier list, e.g.
                    // before {100, 200} and after {100, 200, 300} gives 300. It is recorded only
                    // if its name is winword.
                    var newProcesses = processesAfter
                        .Where(after => processesBefore.All(before => before.Id != after.Id))
                        .ToList();
                    if (newProcesses.Any())
                    {
                        foreach (var newProcess in newProcesses)
                        {
                            if (newProcess.ProcessName.Equals(ProcessName, StringComparison.OrdinalIgnoreCase))
                            {
                                newWordProcesses.Add(newProcess.Id);
                                Log.Info("New {0} process {1}", ProcessName, newProcess.Id);
                            }
                        }
                    }
                }
                catch
                { }

                // Both conditions must hold: the worker finished in time and creation produced an
                // object.
                if (success && word != null)
                {
                    try
                    {
                        // Visible is set to false through a late-bound SetProperty, so the
                        // automation instance stays hidden before EmailOptions is used.
                        object[] oParams = new Object[] { 
                        false
                        };
                        word.GetType().InvokeMember("Visible", BindingFlags.SetProperty, null, word, oParams);
                        Log.Info("Word.Application.Visible");

                        UpdateSignatureByWord(word, sigType, sigName);

                        return true;
                    }
                    finally
                    {
                        // Runs after both success and failure in UpdateSignatureByWord, so the
                        // created Word is quit and released either way. A failure then reaches the
                        // outer catch, and the method returns false.
                        try
                        {
                            word.GetType().InvokeMember("Quit", BindingFlags.InvokeMethod, null, word, null);
                            Log.Info("Word.Application.Word.Application.Quit");
                            newWordProcesses.Clear();
                        }
                        catch (Exception ex)
                        {
                            Log.Info("{0}", ex.Message);
                        }
                        try
                        {
                            Marshal.ReleaseComObject(word);
                            Log.Info("~Word.Application.Word.Application");
                        }
                        catch (Exception ex)
                        {
                            Log.Info("{0}", ex.Message);
                        }
                    }
                }

                // Reached when the worker timed out, or when creation failed and left word null.
                Log.Err("Timeout during getting new Word.Application instance, {0}ms", 30000);
            }
            catch (Exception ex)
            {
                Log.Info(ex.ToString());
            }
            finally
            {
                // The closing process list is taken on every exit path, including the return true
                // above.
                try
                {
                    var processesAfter = Process.GetProcesses();
                    LogProcesses(processesAfter);
                }
                catch (Exception ex)
                {
                    Log.Info("{0}", ex.Message);
                }
            }

            return false;
        }

        private static void LogProcesses(IEnumerable<Process> processes)
        {
        }

        /// <summary>
        /// Uses late binding to walk Word.Application.EmailOptions.EmailSignature and set
        /// NewMessageSignature or ReplyMessageSignature to sigName, which is passed through
        /// unchanged, null included. Each intermediate COM object is released in a finally,
        /// innermost first, so the early returns still release both. The word object belongs to the
        /// caller and is not released here.
        /// </summary>
        private static void UpdateSignatureByWord(object word, SignatureType sigType, string sigName)
        {
            // Get the EmailOptions object. 
            object emailOptions = word.GetType().InvokeMember("EmailOptions", BindingFlags.GetProperty, null, word, null);
            Log.Info("Word.Application.Word.Application.EmailOptions");
            try
            {
                // Get the EmailSignature object. 
                object emailSignature = emailOptions.GetType().InvokeMember("EmailSignature", BindingFlags.GetProperty, null, emailOptions, null);
                Log.Info("Word.Application.Word.Application.EmailOptions.EmailSignature");
                try
                {
                    var oParams = new object[] { 
                        sigName
                    };

                    if (sigType == SignatureType.Default)
                    {
                        emailSignature.GetType().InvokeMember("NewMessageSignature", BindingFlags.SetProperty, null, emailSignature, oParams);
                        Log.Info("Word.Application.EmailOptions.EmailSignature.NewMessageSignature");
                        return;
                    }
                    else
                    {
                        emailSignature.GetType().InvokeMember("ReplyMessageSignature", BindingFlags.SetProperty, null, emailSignature, oParams);
                        Log.Info("Word.Application.EmailOptions.EmailSignature.ReplyMessageSignature");
                        return;
                    }
                }
                finally
                {
                    if (emailSignature != null)
                    {
                        Marshal.FinalReleaseComObject(emailSignature);
                    }
                    Log.Info("~Word.Application.Word.Application.EmailOptions.EmailSignature");
                }
            }
            finally
            {
                if (emailOptions != null)
                {
                    Marshal.FinalReleaseComObject(emailOptions);
                }
                Log.Info("~Word.Application.Word.Application.EmailOptions");
            }
        }

        /// <summary>
        /// Encodes str as UTF-16 little-endian and appends trailingZeroBytes zero bytes. A new
        /// array is zero-filled, so copying the text into the longer array leaves the tail as
        /// zeros. With 0, the encoder's array is returned as is.
        /// </summary>
        private static byte[] ToUnicodeBytes(string str, Int32 trailingZeroBytes = 0)
        {
            byte[] outBytes = Encoding.Unicode.GetBytes(str);
            if (trailingZeroBytes == 0)
            {
                return outBytes;
            }

            var outBytesFinal = new byte[outBytes.Length + trailingZeroBytes];
            Buffer.BlockCopy(outBytes, 0, outBytesFinal, 0, outBytes.Length);
            return outBytesFinal;
        }
    }
}
