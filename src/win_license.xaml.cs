/*
 * Lets the user bind a license key to this PC or start a trial, sending device fingerprints to the
 * server through ILicenseApi and reporting the outcome. Activation asks for confirmation and calls
 * the API once. On a 409 reply with action confirm_device_change it asks again and repeats the
 * call with forceDeviceChange set. A successful activation stores Result, a successful trial
 * stores TrialResult, and both set DialogResult to true and close. Failures keep the dialog open
 * and show a short text from BuildFriendlyActivationError or BuildFriendlyTrialError.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using OBLELIX.Helpers;

namespace OBLELIX
{
    public partial class LicenseActivationWindow : Window
    {
        private readonly ILicenseApi _api;
        private readonly string _mgHash;
        private readonly bool _manualChangeMode;
        public LicenseActivationWindow(ILicenseApi api, string mg, bool manualChangeMode = false)
        {
            InitializeComponent();
            _api = api;
            _mgHash = mg;
            _manualChangeMode = manualChangeMode;

            // Manual change mode hides the trial path, so only a key can be entered; the flag is
            // not read again after construction.
            if (_manualChangeMode)
            {
                Title = "Change License";
                StartTrialButton.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Set only after a successful activation, first or forced attempt; stays null when the
        /// dialog is cancelled or fails.
        /// </summary>
        public ActivationResult Result { get; private set; }
        public TrialResult TrialResult { get; private set; }
        /// <summary>
        /// Lets a caller tell a trial apart from a key activation once the dialog returns true,
        /// since each successful path sets only one of Result and TrialResult before closing.
        /// </summary>
        public bool IsTrialSelected => TrialResult != null && TrialResult.Success;

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private async void Activate_Click(object sender, RoutedEventArgs e)
        {
            // Cleared first so text from an earlier attempt never sits next to a new outcome.
            ErrorText.Text = "";

            // Trimmed so stray spaces around a pasted key are not sent; a null Text stays null and
            // is caught by the whitespace check.
            var key = LicenseKeyBox.Text?.Trim();
            if (string.IsNullOrWhiteSpace(key))
            {
                ErrorText.Text = "Please enter a license key.";
                return;
            }

            // Asked before any fingerprint is read or request sent; anything but OK leaves the
            // dialog as it was.
            var confirm = MessageBox.Show(
                "This license will be bound to this PC after activation.\n\n" +
                "• One license = one PC\n" +
                "• After changing device, you can move the license again one month later.\n\n" +
                "Do you want to continue?",
                "Confirm activation",
                MessageBoxButton.OKCancel,
                MessageBoxImage.Warning);

            if (confirm != MessageBoxResult.OK)
                return;

            try
            {
                // ① Raw値をここで取る（GUID形式でもOK）
                string mgRaw = DeviceFingerprintCollector.GetMachineGuid();
                // The same six raw values feed both the first and any forced attempt, so the retry
                // describes the identical machine.
                string sidRaw = DeviceFingerprintCollector.GetWindowsInstallationId();
                string uuidRaw = DeviceFingerprintCollector.GetSystemUuid();
                string bbRaw = DeviceFingerprintCollector.GetBaseBoardSerial();
                string biosRaw = DeviceFingerprintCollector.GetBiosSerial();
                string tpmRaw = DeviceFingerprintCollector.GetTpmEkIdOrNull();

                // ② 1回目：通常アクティベート（forceDeviceChange=false）
                var res = await _api.ActivateAsync(key, mgRaw, sidRaw, uuidRaw, bbRaw, biosRaw, tpmRaw);

                // ③ サーバーが「別PCにいる」系のHTTP(409)を返した場合のUX
                //    （現状の実装では HTTP エラーは Success=false として戻る）
                if (!res.Success)
                {
                    // Only this status and action pair opens the move prompt; any other failure,
                    // including a 409 with a different action, drops to the error check below.
                    if (res.HttpStatus == 409 &&
                        string.Equals(res.Action, "confirm_device_change", StringComparison.OrdinalIgnoreCase))
                    {
                        // A known next-move time is shown in local time as year-month-day
                        // hour:minute; without one the text falls back to the one-month rule.
                        var nextMove =
                            res.NextDeviceChangeAllowedAtUtc == null
                                ? "\n\nIf you move it now, the next move will be available one month later."
                                : $"\n\nIf you move it now, the next move will be available after {res.NextDeviceChangeAllowedAtUtc.Value.ToLocalTime():yyyy-MM-dd HH:mm}.";

                        var confirmMove = MessageBox.Show(
                            "This license is already activated on another PC.\n\n" +
                            "You can move this license to this PC now.\n" +
                            "After changing device, you can move the license again one month later." +
                            nextMove + "\n\n" +
                            "Do you want to move this license to this PC?",
                            "Move license to this PC",
                            MessageBoxButton.OKCancel,
                            MessageBoxImage.Warning);

                        // Declining the move returns with no error text, leaving the key in the
                        // box for another try.
                        if (confirmMove != MessageBoxResult.OK)
                            return;

                        // ④ 2回目：forceDeviceChange=true で再送（switch 条件に入る）
                        var res2 = await _api.ActivateAsync(key, mgRaw, sidRaw, uuidRaw, bbRaw, biosRaw, tpmRaw, forceDeviceChange: true);

                        // A failed forced attempt goes through the same mapping, which covers the
                        // 403 device_change_limit_reached reply with its next allowed time.
                        if (!res2.Success)
                        {
                            ErrorText.Text = BuildFriendlyActivationError(res2);
                            return;
                        }

                        MessageBox.Show(
                            "Activation successful.\nThis license has been moved to this PC.",
                            "Activation complete",
                            MessageBoxButton.OK,
                            MessageBoxImage.Information);

                        // The second response is kept, not the 409 one, so the caller sees the
                        // moved activation.
                        Result = res2;
                        DialogResult = true;
                        Close();
                        return;
                    }
                }

                // Reached by a first-call failure that was not the move case.
                if (!res.Success)
                {
                    ErrorText.Text = BuildFriendlyActivationError(res);
                    return;
                }

                // success UI（サーバは action を返している）
                var msg =
                    string.Equals(res.Action, "ok_same_device", StringComparison.OrdinalIgnoreCase)
                        ? "This license is already activated on this PC."
                        : string.Equals(res.Action, "device_switched", StringComparison.OrdinalIgnoreCase)
                            ? "Activation successful.\nThis license has been moved to this PC."
                            : "Activation successful.\nThis license is now bound to this PC.";

                // The message follows the server action: ok_same_device means already active here,
                // device_switched means moved, and any other value, null included, is treated as a
                // fresh binding.
                MessageBox.Show(
                    msg,
                    "Activation complete",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                Result = res;
                DialogResult = true;
                Close();
            }
            catch (HttpRequestException)
            {
                // An HttpRequestException from fingerprint reading or either API call gets the
                // connection message, and any other exception gets the generic one. Both keep the
                // dialog open so the user can retry.
                ErrorText.Text =
                    "Unable to reach the license server.\n" +
                    "Please check your internet connection (or firewall/proxy settings) and try again.";
            }
            catch (Exception)
            {
                ErrorText.Text =
                    "Activation failed due to an unexpected error.\n" +
                    "Please try again. If the issue persists, contact support.";
            }
        }

        private async void StartTrial_Click(object sender, RoutedEventArgs e)
        {
            ErrorText.Text = "";

            var confirm = MessageBox.Show(
                "A free trial will be started for this PC.\n\n" +
                "• Trial period: 5 days\n" +
                "• Maximum launches: 10\n" +
                "• Online verification is required\n\n" +
                "Do you want to continue?",
                "Start trial",
                MessageBoxButton.OKCancel,
                MessageBoxImage.Information);

            if (confirm != MessageBoxResult.OK)
                return;

            // Disabled so repeat clicks can't start a second request; the finally block re-enables
            // it on every path, early returns included.
            StartTrialButton.IsEnabled = false;

            try
            {
                // Assigned inside the lambda and checked for null after the helper returns, so a
                // run that never sets it ends in the generic failure text.
                TrialResult? res = null;

                await AppProgressTracker.RunWithDelayedBusyPopupAsync(
                    this,
                    async () =>
                    {
                        // Fingerprints are read inside Task.Run, off the UI thread, and returned
                        // as one named tuple whose fields feed StartTrialAsync in order.
                        var fingerprints = await Task.Run(() =>
                        (
                            MachineGuid: DeviceFingerprintCollector.GetMachineGuid(),
                            WindowsInstallationId: DeviceFingerprintCollector.GetWindowsInstallationId(),
                            SystemUuid: DeviceFingerprintCollector.GetSystemUuid(),
                            BaseBoardSerial: DeviceFingerprintCollector.GetBaseBoardSerial(),
                            BiosSerial: DeviceFingerprintCollector.GetBiosSerial(),
                            TpmEkHash: DeviceFingerprintCollector.GetTpmEkIdOrNull()
                        ));

                        res = await _api.StartTrialAsync(
                            fingerprints.MachineGuid,
                            fingerprints.WindowsInstallationId,
                            fingerprints.SystemUuid,
                            fingerprints.BaseBoardSerial,
                            fingerprints.BiosSerial,
                            fingerprints.TpmEkHash);
                    },
                    "Starting Trial",
                    "Checking this PC and contacting the trial server...",
                    delayMs: 200,
                    estimatedDurationMs: 60000);

                // ここから完了後処理
                if (res == null)
                {
                    ErrorText.Text = "Trial activation failed due to an unexpected error.";
                    return;
                }

                if (!res.Success)
                {
                    ErrorText.Text = BuildFriendlyTrialError(res);
                    return;
                }

                // Both counts are worked out before the result is stored and are used only in the
                // success message.
                int remainingDays = GetRemainingDays(res.ExpiresAtUtc);
                int remainingLaunches = GetTrialRemainingLaunches(res.LaunchCount, res.MaxLaunchCount);

                // メインウィンドウ側の描画もここで掃けるようにする
                await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ApplicationIdle);

                // Brings this dialog forward so the message box, owned by it, opens on top once
                // the idle wait has let pending rendering finish.
                this.Activate();

                MessageBox.Show(
                    this,
                    "Trial started successfully.\n\n" +
                    $"Remaining trial period: {remainingDays} day(s)\n" +
                    $"Remaining launches: {remainingLaunches}",
                    "Trial started",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                // Stored only after the user dismisses the message, right before the dialog closes
                // with true.
                TrialResult = res;
                DialogResult = true;
                Close();
            }
            catch (HttpRequestException)
            {
                ErrorText.Text =
                    "Unable to reach the trial server.\n" +
                    "Please check your internet connection (or firewall/proxy settings) and try again.";
            }
            catch (Exception)
            {
                ErrorText.Text =
                    "Trial activation failed due to an unexpected error.\n" +
                    "Please try again. If the issue persists, contact support.";
            }
            finally
            {
                // Runs on success too; the window is already closing then, so this matters only
                // for failures and the early returns.
                StartTrialButton.IsEnabled = true;
            }
        }

        // 画面用の短いメッセージに寄せる（内部理由は出さない）
        private static string BuildFriendlyActivationError(ActivationResult res)
        {
            // Checks run in a fixed order: network failure, then the two named 403 errors, then
            // the status table, then the server message, then a default. A 403 with any other
            // error code therefore lands in the table's default arm, showing Message or the
            // generic text.
            if (res.IsNetworkFailure)
            {
                return
                    "Activation failed because we couldn't verify your license online.\n" +
                    "Please check your internet connection and try again.";
            }

            if (res.HttpStatus == 403 &&
                string.Equals(res.Error, "device_change_limit_reached", StringComparison.OrdinalIgnoreCase))
            {
                // A missing time stays null through the conditional access and picks the fallback
                // wording; otherwise it prints as year-month-day hour:minute.
                var local = res.NextDeviceChangeAllowedAtUtc?.ToLocalTime();
                var next =
                    local == null
                        ? "one month after the last device change"
                        : local.Value.ToString("yyyy-MM-dd HH:mm");

                return
                    "This license is already activated on another PC.\n" +
                    "After changing device, you can move the license again one month later.\n" +
                    $"Please wait until {next} before moving this license again.";
            }

            if (res.HttpStatus == 403 &&
                string.Equals(res.Error, "activation_revoked", StringComparison.OrdinalIgnoreCase))
            {
                return
                    "This license activation has been revoked.\n" +
                    "Please contact support.";
            }

            // Once a status exists the checks after this block are skipped: 400 and 422 share the
            // format text, 500, 502, 503 and 504 share the unavailable text, and unlisted codes
            // return Message when present.
            if (res.HttpStatus.HasValue)
            {
                return res.HttpStatus.Value switch
                {
                    400 or 422 =>
                        "The license key format looks invalid.\n" +
                        "Please check the key and enter it in the correct format (including hyphens).",

                    401 =>
                        "Activation was rejected by the server.\n" +
                        "Please make sure you are using a valid license key and try again.",

                    404 =>
                        "We couldn't find this license key.\n" +
                        "Please double-check the key and try again.",

                    409 =>
                        "This license is already activated on another PC.\n" +
                        "You can move it to this PC after confirmation.",

                    410 =>
                        "This license key is no longer valid (expired or deactivated).\n" +
                        "Please renew your license or contact support.",

                    429 =>
                        "Too many activation attempts were detected.\n" +
                        "Please wait a moment and try again.",

                    500 or 502 or 503 or 504 =>
                        "The license server is temporarily unavailable.\n" +
                        "Please try again later.",

                    _ =>
                        string.IsNullOrWhiteSpace(res.Message)
                            ? "Activation failed.\nPlease check your license key and try again."
                            : res.Message
                };
            }

            // Reached only when no status came back and the failure was not marked as a network
            // failure.
            if (!string.IsNullOrWhiteSpace(res.Message))
                return res.Message;

            return "Activation failed.\nPlease check your license key and try again.";
        }

        // TrialResult用（StartTrialAsyncは HTTP/Ex / network で Success=false を返す）
        private static string BuildFriendlyTrialError(TrialResult res)
        {
            // Same order as the activation mapping, except that unmapped statuses yield null and
            // fall through to the Reason checks; a 401 with Reason expired, for example, returns
            // the expired text.
            if (res.IsNetworkFailure)
            {
                return
                    "Trial could not be started because we couldn't verify online.\n" +
                    "Please check your internet connection and try again.";
            }

            if (res.HttpStatus.HasValue)
            {
                var statusMessage = res.HttpStatus.Value switch
                {
                    400 or 422 =>
                        "The trial request was invalid.\n" +
                        "Please try again.",

                    403 =>
                        "This PC is not eligible for a trial.\n" +
                        "Please contact support if you believe this is a mistake.",

                    404 =>
                        "The trial service could not be found.\n" +
                        "Please try again later.",

                    409 =>
                        "A trial has already been used on this PC.\n" +
                        "Please activate a purchased license to continue.",

                    429 =>
                        "Too many trial attempts were detected.\n" +
                        "Please wait a moment and try again.",

                    500 or 502 or 503 or 504 =>
                        "The trial server is temporarily unavailable.\n" +
                        "Please try again later.",

                    _ => null
                };

                if (statusMessage != null)
                    return statusMessage;
            }

            // Reason が理由コードを含む運用はまだ残ってる前提なので、可能なら人間文に変換
            if (string.Equals(res.Reason, "expired", StringComparison.OrdinalIgnoreCase))
                return "This PC has already used a trial and the trial period has expired.";

            if (string.Equals(res.Reason, "launch_limit_reached", StringComparison.OrdinalIgnoreCase))
                return "This trial has already reached the maximum number of launches.";

            if (string.Equals(res.Reason, "blocked", StringComparison.OrdinalIgnoreCase))
                return "Trial use is blocked for this device.";

            // A Reason that matches none of the known codes is shown as sent.
            if (!string.IsNullOrWhiteSpace(res.Reason))
                return res.Reason!;

            // Reached when no status mapped and Reason is empty or whitespace.
            return "Trial could not be started.\nPlease try again later.";
        }

        /// <summary>
        /// Rounds partial days up and clamps at zero: 4.2 days left shows 5, 0.1 shows 1, and a
        /// past expiry gives a negative value clamped to 0. A missing expiry also gives 0.
        /// </summary>
        private static int GetRemainingDays(DateTime? expiresAtUtc)
        {
            if (!expiresAtUtc.HasValue)
                return 0;

            var remaining = expiresAtUtc.Value - DateTime.UtcNow;
            return Math.Max(0, (int)Math.Ceiling(remaining.TotalDays));
        }

        /// <summary>
        /// Missing counts default to 0 used and 10 allowed, matching the limit named in the
        /// confirmation text; 3 of 10 leaves 7, and a count over the maximum clamps to 0.
        /// </summary>
        private static int GetTrialRemainingLaunches(int? launchCount, int? maxLaunchCount)
        {
            var current = launchCount ?? 0;
            var max = maxLaunchCount ?? 10;
            return Math.Max(0, max - current);
        }

        private void LicenseActWindowDrag_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove requires the left button to be down, so the check keeps it from being
            // called otherwise.
            if (e.ButtonState == MouseButtonState.Pressed)
                DragMove();
        }
    }
}
