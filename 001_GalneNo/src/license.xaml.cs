/*
 * Manages this program's local license files and the window used to activate them. CheckLic clears
 * the shared static license fields and finds a paid file and a trial file, each named after a
 * device ID (GUID_OS or TRIAL_GUID_OS). If a paid license sits in the trial-named file, it is
 * first moved into the paid file. Each file is then validated by comparing its first line with an
 * MD5 value built from JSON_TE_UNILABEL and the device ID, and by reading a type marker, a
 * deactivate marker and an encrypted expiry date. Online activation, offline import, migration and
 * trial creation all build a line layout and hand it to WriteVerifiedLicenseFile, which validates
 * a temp copy, swaps it in, validates again and rolls back on failure. ApplyLicenseState then
 * copies the accepted result into the shared fields LIC, test_lic, test_drop, date_exp, days_left
 * and LICENSE_FILE.
 */
using System.IO;
using System.Linq;
using static GalneNo.start_page;
using System.Windows;
using System.Windows.Controls;
using System;
using static GalneNo.WpfUtils;
using GalneNo.Utilites;
using System.Windows.Input;
using System.Diagnostics;
using Newtonsoft.Json;
using System.Globalization;

namespace GalneNo
{
    /// <summary>
    /// Interaction logic for license.xaml
    /// </summary>
    public partial class license : Window
    {
        /// <summary>
        /// Path of the license file chosen by the last check. CheckLic and ApplyLicenseState
        /// overwrite it, and CheckLic falls back to license.lic in the application folder when the
        /// paid path is null because GUID_OS is blank.
        /// </summary>
        public static string LICENSE_FILE = Path.Combine(AppContext.BaseDirectory, "license.lic");
        /// <summary>
        /// Extension of the side file that holds only the masked key for display.
        /// ValidateLicenseFile never reads it.
        /// </summary>
        private const string LICENSE_KEY_TAIL_EXTENSION = ".keytail";
        /// <summary>
        /// Formats tried in order when reading an expiry. Every writer in this class emits
        /// dd.MM.yyyy; the ISO-style entries let date fields in server replies parse as well.
        /// Callers keep only the date part of the result.
        /// </summary>
        private static readonly string[] LicenseDateFormats =
        {
            "dd.MM.yyyy",
            "dd.MM.yyyy HH:mm:ss",
            "yyyy-MM-dd",
            "yyyy-MM-dd HH:mm:ss",
            "yyyy-MM-ddTHH:mm:ss",
            "yyyy-MM-ddTHH:mm:ssK",
            "yyyy-MM-ddTHH:mm:ss.fff",
            "yyyy-MM-ddTHH:mm:ss.fffK",
            "O"
        };

        /// <summary>
        /// Outcome of reading one license file. Code is 1 when valid, -11 for an expired paid file,
        /// -13 for an expired trial and -14 for a deactivated trial. Code stays 0 when the file is
        /// missing, empty, has a hash mismatch or throws while being read; Failure names the reason
        /// only in those cases.
        /// </summary>
        private sealed class LicenseValidationResult
        {
            public int Code { get; set; }
            /// <summary>
            /// Set as soon as the first line equals the device MD5, even if a later step throws.
            /// Callers pair it with IsTrial to decide which kind of file this is.
            /// </summary>
            public bool HashMatches { get; set; }
            public bool IsTrial { get; set; }
            public bool IsDeactivated { get; set; }
            public DateTime? Expiry { get; set; }
            public string Failure { get; set; }
        }

        internal static string GetPaidLicenseFile()
        {
            return GetLicenseFile(GUID_OS);
        }

        internal static string GetTrialLicenseFile()
        {
            return GetLicenseFile(TRIAL_GUID_OS);
        }

        /// <summary>
        /// A blank device ID gives null, so callers treat a missing ID like a missing file. For
        /// example, ID ABC gives ABC.lic in the application folder.
        /// </summary>
        private static string GetLicenseFile(string deviceId)
        {
            return !string.IsNullOrWhiteSpace(deviceId)
                ? Path.Combine(AppContext.BaseDirectory, $"{deviceId}.lic")
                : null;
        }

        /// <summary>
        /// Returns the trimmed first line of the key-tail file. It returns null when the file is
        /// missing, the line is blank, or any read error occurs.
        /// </summary>
        public static string GetMaskedActiveLicenseKey()
        {
            try
            {
                string file = GetLicenseKeyTailFile();
                if (!File.Exists(file)) return null;

                string line = File.ReadLines(file, System.Text.Encoding.Default).FirstOrDefault();
                return string.IsNullOrWhiteSpace(line) ? null : line.Trim();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Stores only the masked form of a key entered during activation. A key that masks to
        /// nothing (blank, or only dashes) writes nothing. Write errors are swallowed, so they
        /// cannot undo an activation that already succeeded.
        /// </summary>
        public static void SaveMaskedActiveLicenseKey(string sourceKey)
        {
            try
            {
                string maskedKey = MaskLicenseKey(sourceKey);
                if (string.IsNullOrWhiteSpace(maskedKey)) return;

                File.WriteAllText(GetLicenseKeyTailFile(), maskedKey, System.Text.Encoding.Default);
            }
            catch
            {
            }
        }

        public static void DeleteMaskedActiveLicenseKey()
        {
            try
            {
                string file = GetLicenseKeyTailFile();
                if (File.Exists(file))
                {
                    File.Delete(file);
                }
            }
            catch
            {
                // Ignore cleanup failures; active validation uses the license file itself.
            }
        }

        /// <summary>
        /// Removes dashes and whitespace, then keeps the last four characters. For example,
        /// 'AB12-CD34-EF56' becomes AB12CD34EF56 and then xxxx-xxxx-EF56. Inputs of four or fewer
        /// characters stay whole, so 'A-B' gives xxxx-xxxx-AB.
        /// </summary>
        private static string MaskLicenseKey(string sourceKey)
        {
            if (string.IsNullOrWhiteSpace(sourceKey)) return null;

            string normalized = new string(sourceKey.Trim().Where(ch => ch != '-' && !char.IsWhiteSpace(ch)).ToArray());
            if (string.IsNullOrWhiteSpace(normalized)) return null;

            string tail = normalized.Length <= 4 ? normalized : normalized.Substring(normalized.Length - 4);
            return $"xxxx-xxxx-{tail}";
        }

        /// <summary>
        /// Names the tail file after GUID_OS, so each device ID has its own masked key. When the ID
        /// is blank, the name is license.keytail.
        /// </summary>
        private static string GetLicenseKeyTailFile()
        {
            string fileName = !string.IsNullOrWhiteSpace(GUID_OS)
                ? $"{GUID_OS}{LICENSE_KEY_TAIL_EXTENSION}"
                : $"license{LICENSE_KEY_TAIL_EXTENSION}";

            return Path.Combine(AppContext.BaseDirectory, fileName);
        }

        /// <summary>
        /// Shows the version and release date, and disables the trial button when demo_mode is
        /// already set. Any failure is logged and reported with the msgb_errguid resource text.
        /// </summary>
        public license()
		{
			InitializeComponent();
			try
			{
				labelVER.Content = PROG_VER;
                labeldate.Content = RELEASE_DATE;
                if (demo_mode)
                    demo.IsEnabled = false;         
            }
            catch(Exception ex)
			{
				Log.Write(ex);
				MessageBox.Show((Application.Current.Resources["msgb_errguid"] as string));
			}
		}
		/// <summary>
		/// Chooses the license the program runs under and returns its code: 1 valid, negative for
		/// expired or deactivated, 0 for none. A paid file wins whenever its hash matches and it
		/// lacks the test marker, even if expired. Only when it is absent or rejected is the trial
		/// file tried.
		/// </summary>
		public static int CheckLic()
        {
            // Clearing state first means a failed check never leaves flags from an earlier check
            // behind.
            ResetLicenseState();

            string paidFile = GetPaidLicenseFile();
            string trialFile = GetTrialLicenseFile();
            bool paidFileExists = !string.IsNullOrWhiteSpace(paidFile) && File.Exists(paidFile);
            bool trialFileExists = !string.IsNullOrWhiteSpace(trialFile) && File.Exists(trialFile);
            Log.Write($"License check: paid file exists={paidFileExists}, trial file exists={trialFileExists}.");

            // A paid license stored under the trial name is moved only when no paid file exists. A
            // successful move lets the paid branch below validate the newly written file.
            if (!paidFileExists && trialFileExists && TryMigrateMisplacedPaidLicense(trialFile, paidFile))
            {
                paidFileExists = true;
            }

            if (paidFileExists)
            {
                var paidResult = ValidateLicenseFile(paidFile, GUID_OS);
                // An expired paid file also returns here, with code -11, instead of falling
                // through to the trial.
                if (paidResult.HashMatches && !paidResult.IsTrial)
                {
                    ApplyLicenseState(paidFile, paidResult);
                    LogValidation("paid", paidResult);
                    return paidResult.Code;
                }

                Log.Write("License check: paid file rejected (" + (paidResult.Failure ?? "invalid type") + ").");
            }

            if (trialFileExists)
            {
                var trialResult = ValidateLicenseFile(trialFile, TRIAL_GUID_OS);
                // The trial file must carry the test marker. A file hashed for the trial ID
                // without it is rejected.
                if (trialResult.HashMatches && trialResult.IsTrial)
                {
                    ApplyLicenseState(trialFile, trialResult);
                    LogValidation("trial", trialResult);
                    return trialResult.Code;
                }

                Log.Write("License check: trial file rejected (" + (trialResult.Failure ?? "invalid type") + ").");
            }

            // With nothing valid, LICENSE_FILE points at the paid path, and every other state
            // field stays as reset.
            LICENSE_FILE = paidFile ?? Path.Combine(AppContext.BaseDirectory, "license.lic");
            Log.Write("License check: no valid local license found.");
            return 0;
        }

        private static void ResetLicenseState()
        {
            LIC = false;
            test_lic = false;
            test_drop = false;
            date_exp = null;
            days_left = null;
        }

        private static LicenseValidationResult ValidateLicenseFile(string fileName, string deviceId)
        {
            var result = new LicenseValidationResult { Code = 0 };
            if (string.IsNullOrWhiteSpace(fileName) || string.IsNullOrWhiteSpace(deviceId) || !File.Exists(fileName))
            {
                result.Failure = "missing";
                return result;
            }

            try
            {
                // Read with the same Encoding.Default that WriteVerifiedLicenseFile uses when
                // writing.
                string[] lines = System.IO.File.ReadAllLines(fileName, System.Text.Encoding.Default);
                if (lines.Length == 0 || string.IsNullOrWhiteSpace(lines[0]))
                {
                    result.Failure = "empty";
                    return result;
                }

                string expectedHash = CalculateMD5Hash(JSON_TE_UNILABEL, deviceId, "");
                // The comparison is trimmed and ordinal, so a hash that differs only in letter
                // case counts as a mismatch.
                result.HashMatches = string.Equals(lines[0].Trim(), expectedHash, StringComparison.Ordinal);
                if (!result.HashMatches)
                {
                    result.Failure = "hash mismatch";
                    return result;
                }

                // A missing or blank second line, as BuildPaidLicenseLines writes it, means a paid
                // file.
                string typeLine = lines.Length > 1 ? lines[1]?.Trim() : null;
                result.IsTrial = string.Equals(typeLine, "test", StringComparison.OrdinalIgnoreCase);
                result.IsDeactivated = lines.Skip(2).Any(line => string.Equals(line?.Trim(), "deactivate", StringComparison.OrdinalIgnoreCase));
                result.Expiry = ReadEncryptedExpiry(lines, deviceId);

                if (result.IsTrial && result.IsDeactivated)
                {
                    result.Code = -14;
                    return result;
                }

                // The stored expiry is a date at midnight, so a license whose stored day is today
                // is already expired from midnight on. A file with no readable expiry line never
                // expires by date.
                if (result.Expiry.HasValue && result.Expiry.Value <= DateTime.Now)
                {
                    result.Code = result.IsTrial ? -13 : -11;
                    return result;
                }

                result.Code = 1;
                return result;
            }
            catch (Exception ex)
            {
                result.Failure = ex.GetType().Name;
                Log.Write($"License check: local file read failed ({ex.GetType().Name}, HResult={ex.HResult}).");
                return result;
            }
        }

        /// <summary>
        /// Scans every line after the hash, skipping blanks and the marker words test, activate and
        /// deactivate. Returns the first line that decrypts and parses as a date. Lines that fail
        /// to decrypt or parse are passed over, and null means none matched.
        /// </summary>
        private static DateTime? ReadEncryptedExpiry(string[] lines, string deviceId)
        {
            byte[] cryptKey = BuildEncryptionKey(deviceId);
            foreach (string raw in lines.Skip(1))
            {
                string candidate = raw?.Trim();
                if (string.IsNullOrWhiteSpace(candidate) ||
                    string.Equals(candidate, "test", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(candidate, "activate", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(candidate, "deactivate", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                try
                {
                    string decrypted = Decrypt(candidate, cryptKey);
                    if (TryParseLicenseDate(decrypted, out var parsedDate)) return parsedDate;
                }
                catch
                {
                    // Try the next line.
                }
            }

            return null;
        }

        /// <summary>
        /// The key is the windows-1251 bytes of the device ID, cut or zero-padded to 32 bytes. A
        /// 20-character ID fills bytes 0 to 19 and leaves 20 to 31 zero; a 40-character ID
        /// contributes only its first 32 bytes.
        /// </summary>
        private static byte[] BuildEncryptionKey(string deviceId)
        {
            byte[] cryptKey = new byte[32];
            byte[] raw = System.Text.Encoding.GetEncoding("windows-1251").GetBytes(deviceId ?? "");
            Array.Copy(raw, cryptKey, Math.Min(raw.Length, cryptKey.Length));
            return cryptKey;
        }

        /// <summary>
        /// Exact formats are tried first. Anything else goes through DateTimeOffset parsing, where
        /// a value without an offset is taken as UTC and converted to local time. Both paths drop
        /// the time of day, so the stored expiry is always a local midnight.
        /// </summary>
        private static bool TryParseLicenseDate(string value, out DateTime expiry)
        {
            expiry = default;
            if (string.IsNullOrWhiteSpace(value)) return false;

            value = value.Trim();
            if (DateTime.TryParseExact(
                    value,
                    LicenseDateFormats,
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.AllowWhiteSpaces,
                    out var exact))
            {
                expiry = exact.Date;
                return true;
            }

            if (DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces | DateTimeStyles.AssumeUniversal, out var parsed))
            {
                expiry = parsed.LocalDateTime.Date;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Copies a result into the shared state. LIC becomes true only for code 1, but the other
        /// fields are filled for expired or deactivated results too. days_left counts whole days
        /// from this moment one day ago to the expiry midnight. With expiry three midnights ahead
        /// and the clock at 15:00, the gap is 3 days 9 hours, giving "3"; on the expiry day it
        /// gives "0".
        /// </summary>
        private static void ApplyLicenseState(string fileName, LicenseValidationResult result)
        {
            LICENSE_FILE = fileName;
            test_lic = result.IsTrial;
            test_drop = result.IsDeactivated;
            date_exp = result.Expiry;
            LIC = result.Code == 1;
            days_left = result.Expiry.HasValue
                ? (result.Expiry.Value - DateTime.Now.AddDays(-1.0)).Days.ToString(CultureInfo.InvariantCulture)
                : null;
        }

        /// <summary>
        /// The log gets only the kind, the code and the expiry date, never the file lines.
        /// </summary>
        private static void LogValidation(string kind, LicenseValidationResult result)
        {
            string expiry = result.Expiry?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? "not provided";
            Log.Write($"License check: selected={kind}, result={result.Code}, expiry={expiry}.");
        }

        /// <summary>
        /// Treats the trial-named file as paid when it validates against GUID_OS, the paid device
        /// ID, and lacks the test marker. Code is not checked, so expired paid licenses are moved
        /// too. The paid layout is rebuilt with only the expiry carried over, so a deactivate line
        /// is dropped. The source is deleted only after the new file verifies; a failed delete is
        /// logged and still counts as success.
        /// </summary>
        private static bool TryMigrateMisplacedPaidLicense(string sourceFile, string targetFile)
        {
            if (string.IsNullOrWhiteSpace(sourceFile) || string.IsNullOrWhiteSpace(targetFile)) return false;

            var sourceResult = ValidateLicenseFile(sourceFile, GUID_OS);
            if (!sourceResult.HashMatches || sourceResult.IsTrial) return false;

            try
            {
                Log.Write("License migration: paid license found in the trial file.");
                string[] lines = BuildPaidLicenseLines(GUID_OS, sourceResult.Expiry);
                WriteVerifiedLicenseFile(
                    targetFile,
                    GUID_OS,
                    lines,
                    validation => validation.HashMatches && !validation.IsTrial);

                try
                {
                    File.Delete(sourceFile);
                }
                catch (Exception cleanupEx)
                {
                    Log.Write($"License migration: stale trial file cleanup failed ({cleanupEx.GetType().Name}, HResult={cleanupEx.HResult}).");
                }

                Log.Write("License migration: paid license moved to the correct file.");
                return true;
            }
            catch (Exception ex)
            {
                Log.Write($"License migration: failed ({ex.GetType().Name}, HResult={ex.HResult}).");
                return false;
            }
        }

        /// <summary>
        /// Escape on key down shuts down the whole application, while Window_KeyUp only closes this
        /// window.
        /// </summary>
        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key.Equals(Key.Escape))
                System.Windows.Application.Current.Shutdown();
        }

        private void form_Click(object sender, RoutedEventArgs e)
        {
            // Offline activation runs in its own modal dialog; this window does not re-check the
            // license after it closes.
            new WActivateOffline().ShowDialog();
        }
        /// <summary>
        /// Raised after a successful activation: req_Click passes 1 for a paid license and
        /// demo_Click passes 3 for a trial.
        /// </summary>
        public delegate void onLicenseRequest(int ans, string err = "");
        public event onLicenseRequest onLic;
        /// <summary>
        /// Runs online paid activation. The Wlicense dialog reports through onLicEvent, and the
        /// reply is stored on the UI dispatcher. If no event fires, the dialog was just closed and
        /// nothing happens; an event with a null reply is shown as a server error. On error 0 the
        /// license is saved before the masked key. The window closes only when an onLic listener is
        /// attached, otherwise it stays open.
        /// </summary>
        private void req_Click(object sender, RoutedEventArgs e)
        {
            WpfUtils.JsonResponse resp = null;
            Wlicense wl = new Wlicense(1, WpfUtils.JSON_TE_UNILABEL, GUID_OS, SOFT_VER, OS_SOFT, "");
            bool req_get = false;
            wl.onLicEvent += (WpfUtils.JsonResponse m) =>
            {
                req_get = true;
                Application.Current.Dispatcher.Invoke(() => { resp = m; });
            };
            wl.ShowDialog();
            if (resp == null && !req_get)
                return;
            if (resp == null)
            {
                System.Windows.MessageBox.Show(UiText.Get("license_server_error"));
                return;
            }
            if (resp.error == "0")
            {
                try
                {
                    // Saving the license file first means a failed save never leaves a new masked
                    // key behind.
                    SavePaidLicense(resp);
                    SaveMaskedActiveLicenseKey(wl.EnteredLicenseKey);
                }
                catch (InvalidDataException)
                {
                    // SavePaidLicense throws InvalidDataException when the reply's license value
                    // is not the hash for this device.
                    System.Windows.MessageBox.Show(UiText.Get("license_wrong_machine"));
                    return;
                }
                catch (Exception ex)
                {
                    Log.Write($"License activation: saving failed ({ex.GetType().Name}, HResult={ex.HResult}).");
                    System.Windows.MessageBox.Show(UiText.Get("license_local_save_error") + UiText.Get("license_bound_warning"));
                    return;
                }

                if(onLic != null)
                {
                    try
                    {
                        onLic.Invoke(1);
                        this.Close();
                    }
                    catch(Exception ex)
                    {
                        Log.Write($"License activation: restart failed ({ex.GetType().Name}, HResult={ex.HResult}).");
                        System.Windows.MessageBox.Show(UiText.Get("license_restart"));
                    }
                }
            }
            else
            {
                Log.Write("License activation: invalid or rejected response.");
                System.Windows.MessageBox.Show(string.IsNullOrWhiteSpace(resp.error_descr) ? UiText.Get("license_not_confirmed") : resp.error_descr);
            }
        }

        /// <summary>
        /// Accepts a server reply only when its license field equals the MD5 for GUID_OS, otherwise
        /// throwing InvalidDataException. The written file must validate with code 1, so an expiry
        /// already past makes the save throw and roll back. On success the state is applied and any
        /// separate trial file is removed.
        /// </summary>
        internal static void SavePaidLicense(WpfUtils.JsonResponse response)
        {
            if(response == null)
                throw new ArgumentNullException(nameof(response));

            string deviceId = GUID_OS;
            if(string.IsNullOrWhiteSpace(deviceId))
                throw new InvalidOperationException("Device ID is missing.");

            string expectedHash = CalculateMD5Hash(JSON_TE_UNILABEL, deviceId, "");
            if(string.IsNullOrWhiteSpace(response.license) || response.license != expectedHash)
            {
                Log.Write("License activation: response license does not match the device.");
                throw new InvalidDataException("License does not match the device.");
            }

            // Expiry is optional. Without one, the third line is empty and the license never
            // expires by date.
            DateTime? expiry = GetResponseExpiry(response);
            string licenseFile = GetPaidLicenseFile();

            Log.Write("License activation: saving paid license, expiry=" + (expiry.HasValue ? "provided" : "not provided") + ".");

            var validation = WriteVerifiedLicenseFile(
                licenseFile,
                deviceId,
                BuildPaidLicenseLines(deviceId, expiry),
                result => result.HashMatches && !result.IsTrial && result.Code == 1);

            ApplyLicenseState(licenseFile, validation);
            DeleteStaleTrialFile();
            Log.Write("License activation: paid license saved and verified successfully.");
        }

        /// <summary>
        /// Imports a paid license file from elsewhere. It must already validate for this device as
        /// non-trial with code 1, or InvalidDataException is thrown. Only its expiry is carried
        /// over into a rebuilt paid layout, so extra lines in the source are not kept.
        /// </summary>
        internal static void ImportPaidLicense(string sourceFile)
        {
            string deviceId = GUID_OS;
            if (string.IsNullOrWhiteSpace(deviceId))
                throw new InvalidOperationException("Device ID is missing.");

            var sourceResult = ValidateLicenseFile(sourceFile, deviceId);
            if (!sourceResult.HashMatches || sourceResult.IsTrial || sourceResult.Code != 1)
            {
                Log.Write("Offline license import: source rejected (" + (sourceResult.Failure ?? $"result {sourceResult.Code}") + ").");
                throw new InvalidDataException("License does not match this device or is no longer valid.");
            }

            string licenseFile = GetPaidLicenseFile();
            var validation = WriteVerifiedLicenseFile(
                licenseFile,
                deviceId,
                BuildPaidLicenseLines(deviceId, sourceResult.Expiry),
                result => result.HashMatches && !result.IsTrial && result.Code == 1);

            ApplyLicenseState(licenseFile, validation);
            DeleteStaleTrialFile();
            Log.Write("Offline license import: paid license saved and verified successfully.");
        }

        /// <summary>
        /// Skips deletion when the trial path equals the active LICENSE_FILE, which happens when
        /// both device IDs name the same file. Delete errors are logged and swallowed.
        /// </summary>
        private static void DeleteStaleTrialFile()
        {
            string trialFile = GetTrialLicenseFile();
            if (string.IsNullOrWhiteSpace(trialFile) ||
                string.Equals(trialFile, LICENSE_FILE, StringComparison.OrdinalIgnoreCase) ||
                !File.Exists(trialFile))
            {
                return;
            }

            try
            {
                File.Delete(trialFile);
                Log.Write("License activation: stale trial file removed.");
            }
            catch (Exception ex)
            {
                Log.Write($"License activation: stale trial file cleanup failed ({ex.GetType().Name}, HResult={ex.HResult}).");
            }
        }

        /// <summary>
        /// Returns the first of these reply fields that parses as a date, in the order listed, with
        /// error_descr tried last. A null reply or no parsable field gives null.
        /// </summary>
        private static DateTime? GetResponseExpiry(WpfUtils.JsonResponse response)
        {
            foreach (string candidate in new[]
            {
                response?.date_exp,
                response?.expires_at,
                response?.expiresAt,
                response?.expirationDate,
                response?.error_descr
            })
            {
                if (TryParseLicenseDate(candidate, out var parsed)) return parsed;
            }

            return null;
        }

        /// <summary>
        /// Paid layout: the hash, a blank type line that reads as paid, then the encrypted
        /// dd.MM.yyyy expiry, or an empty line that ReadEncryptedExpiry skips when no expiry is
        /// known.
        /// </summary>
        private static string[] BuildPaidLicenseLines(string deviceId, DateTime? expiry)
        {
            string md5 = CalculateMD5Hash(JSON_TE_UNILABEL, deviceId, "");
            string encryptedExpiry = expiry.HasValue
                ? Encrypt(expiry.Value.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture), BuildEncryptionKey(deviceId))
                : "";

            return new[] { md5, "", encryptedExpiry };
        }

        /// <summary>
        /// Writes the lines to a temp file beside the target and checks it with accept. It then
        /// swaps the temp file in, using File.Replace with a backup when the target existed and
        /// File.Move otherwise. The target is validated again and that result is returned. If this
        /// re-check fails, the backup is restored, or the new file is deleted, and the original
        /// exception is rethrown. The temp file is cleaned up on every path, the backup only after
        /// verification.
        /// </summary>
        private static LicenseValidationResult WriteVerifiedLicenseFile(
            string targetFile,
            string deviceId,
            string[] lines,
            Func<LicenseValidationResult, bool> accept)
        {
            if (string.IsNullOrWhiteSpace(targetFile))
                throw new InvalidOperationException("License file path is missing.");

            // Fresh GUID names keep temp and backup files from clashing with the target or with
            // leftovers from earlier runs.
            string tempFile = targetFile + "." + Guid.NewGuid().ToString("N") + ".tmp";
            string backupFile = targetFile + "." + Guid.NewGuid().ToString("N") + ".bak";
            bool targetExisted = File.Exists(targetFile);
            bool committed = false;
            bool verified = false;

            try
            {
                File.WriteAllLines(tempFile, lines, System.Text.Encoding.Default);

                var tempValidation = ValidateLicenseFile(tempFile, deviceId);
                // Checking the temp copy first means a layout that fails accept never touches the
                // existing target.
                if (!accept(tempValidation))
                    throw new InvalidDataException("Written license failed verification.");

                if (targetExisted)
                {
                    // The backup is removed only after the final validation below confirms
                    // that the caller now sees the new license state.
                    File.Replace(tempFile, targetFile, backupFile, true);
                }
                else
                {
                    File.Move(tempFile, targetFile);
                }

                // From here on a failure must undo the swap, because the target already holds the
                // new content.
                committed = true;

                var savedValidation = ValidateLicenseFile(targetFile, deviceId);
                if (!accept(savedValidation))
                    throw new InvalidDataException("Saved license failed verification.");

                verified = true;
                return savedValidation;
            }
            catch
            {
                // Rollback puts the backup back over the target, or removes a target that did not
                // exist before. Rollback errors are only logged, so the rethrow below still
                // reports the original exception.
                if (committed)
                {
                    try
                    {
                        if (targetExisted && File.Exists(backupFile))
                        {
                            if (File.Exists(targetFile))
                                File.Replace(backupFile, targetFile, null, true);
                            else
                                File.Move(backupFile, targetFile);
                        }
                        else if (!targetExisted && File.Exists(targetFile))
                        {
                            File.Delete(targetFile);
                        }
                    }
                    catch (Exception rollbackEx)
                    {
                        Log.Write($"License save: rollback failed ({rollbackEx.GetType().Name}, HResult={rollbackEx.HResult}).");
                    }
                }

                throw;
            }
            finally
            {
                try
                {
                    if (File.Exists(tempFile))
                        File.Delete(tempFile);
                }
                catch
                {
                    Log.Write("License save: temporary file cleanup failed.");
                }

                if (verified)
                {
                    try
                    {
                        if (File.Exists(backupFile))
                            File.Delete(backupFile);
                    }
                    catch
                    {
                        Log.Write("License save: backup file cleanup failed.");
                        // Keep the validated new license.
                    }
                }
            }
        }

        /// <summary>
        /// Writes the trial file for TRIAL_GUID_OS. With no reply, the expiry is date_exp or, when
        /// that is null, now plus TIME_TRIAL days. With a reply, a parsable expiry is required and
        /// its license field must equal the trial hash. The layout is hash, test, encrypted expiry,
        /// then activate or deactivate. The file must validate with code 1, or -14 when
        /// deactivating; because deactivation is checked before expiry, only a non-deactivating
        /// save fails on a past date.
        /// </summary>
        public static void create_demo(bool deactivate, WpfUtils.JsonResponse resp)
        {
            string deviceId = TRIAL_GUID_OS;
            if(string.IsNullOrWhiteSpace(deviceId))
                throw new InvalidOperationException(UiText.Get("trial_device_missing"));

            DateTime expiry;
            if(resp == null)
            {
                // Without a reply, reusing date_exp keeps whatever expiry the shared state
                // currently holds.
                expiry = date_exp ?? DateTime.Now.AddDays(TIME_TRIAL);
            }
            else
            {
                DateTime? responseExpiry = GetResponseExpiry(resp);
                if(!responseExpiry.HasValue)
                    throw new InvalidDataException("Trial expiration date is missing.");
                expiry = responseExpiry.Value;
            }

            string expectedHash = CalculateMD5Hash(JSON_TE_UNILABEL, deviceId, "");
            if(resp != null && resp.license != expectedHash)
                throw new InvalidDataException(UiText.Get("trial_wrong_device"));

            string licenseFile = GetTrialLicenseFile();
            string encryptedExpiry = Encrypt(
                expiry.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture),
                BuildEncryptionKey(deviceId));

            var validation = WriteVerifiedLicenseFile(
                licenseFile,
                deviceId,
                new[] { expectedHash, "test", encryptedExpiry, deactivate ? "deactivate" : "activate" },
                result => result.HashMatches &&
                          result.IsTrial &&
                          result.Code == (deactivate ? -14 : 1));

            ApplyLicenseState(licenseFile, validation);
            Log.Write($"Trial license: saved and verified, deactivated={deactivate}.");
        }
        /// <summary>
        /// Requests a trial for TRIAL_GUID_OS with the same reply handling as req_Click, but
        /// success goes through create_demo and raises onLic with 3. Every other path returns
        /// earlier, so demo_mode is set only after a successful trial when no onLic listener is
        /// attached.
        /// </summary>
        private void demo_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(TRIAL_GUID_OS))
            {
                System.Windows.MessageBox.Show((Application.Current.Resources["msgb_errguid"] as string));
                return;
            }
            WpfUtils.JsonResponse resp = null;
            WlicenseTemp wl = new WlicenseTemp(1, WpfUtils.JSON_TE_UNILABEL, TRIAL_GUID_OS, SOFT_VER, OS_SOFT);
            bool req_get = false;
            wl.onLicEvent += (WpfUtils.JsonResponse m) =>
            {
                req_get = true;
                Application.Current.Dispatcher.Invoke(() => { resp = m; });
            };
            wl.ShowDialog();
            if (resp == null && !req_get)
                return;
            if (resp == null)
            {
                System.Windows.MessageBox.Show((Application.Current.Resources["msgb_errlic4"] as string));
                return;
            }
            if (resp.error == "0")
            {
                try
                {
                    create_demo(false, resp);
                }
                catch (Exception ex)
                {
                    Log.Write(ex);
                    System.Windows.MessageBox.Show(ex.Message);
                    return;
                }

                if (onLic != null)
                {
                    onLic.Invoke(3);
                    this.Close();
                    return;
                }
            }
            else
            {
                System.Windows.MessageBox.Show(string.IsNullOrWhiteSpace(resp.error_descr)
                    ? (Application.Current.Resources["msgb_errlic4"] as string)
                    : resp.error_descr);
                return;
            }
            demo_mode = true;
            
        }

        /// <summary>
        /// Ctrl+Enter starts paid activation, but only while the exit control is enabled. Both keys
        /// are read from the live keyboard state, not from the event arguments.
        /// </summary>
        private void _this_KeyDown(object sender, KeyEventArgs e)
        {

            if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
            {
                if (Keyboard.IsKeyDown(Key.Enter) && exit.IsEnabled)
                {
                        req_Click(null, null);
                }
            }
        }

        private void Window_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
                this.Close();
        }

        /// <summary>
        /// Opens the pricing page in the default browser; UseShellExecute lets the shell resolve
        /// the web address.
        /// </summary>
        private void buyLicenseClick(object sender, RoutedEventArgs e)
        {
            var sInfo = new ProcessStartInfo()
            {
                FileName = $"https://vendor.example/prices/",
                UseShellExecute = true
            };
            Process.Start(sInfo);
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
