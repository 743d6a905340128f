/*
 * Shows the current license activation state in a settings dialog and lets the user replace the
 * license. The constructor binds a report title from the global project settings through a small
 * view model, then reads the cached activation record into four text boxes. The change-license
 * handler asks for confirmation and runs the activation dialog with local fingerprint hashes. It
 * saves the result only if activation succeeded, then reloads the same display. Two static helpers
 * read an optional string or UTC date out of a JSON element and return null when the property is
 * absent.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using OBLELIX.Helpers;
using OBLELIX.Models;

namespace OBLELIX
{
    public partial class setLicenseWindow : Window
    {
        #region Member

        List<DrawingItem> AllItems;
        SettingsViewModel viewModel;

        #endregion Member

        #region Constructor

        /// <summary>
        /// View model used as the window's DataContext; setting ReportTitle raises PropertyChanged
        /// so bound controls pick up later changes.
        /// </summary>
        public class SettingsViewModel : INotifyPropertyChanged
        {
            private string _reportTitle;

            public string ReportTitle
            {
                get { return _reportTitle; }
                set
                {
                    _reportTitle = value;
                    OnPropertyChanged(nameof(ReportTitle));
                }
            }

            public event PropertyChangedEventHandler PropertyChanged;

            protected void OnPropertyChanged(string name)
            {
                // The null-conditional call does nothing while there are no subscribers, for
                // example during the object initializer in the constructor.
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
            }
        }

        public setLicenseWindow(List<DrawingItem> AllItems)
        {
            InitializeComponent();
            this.AllItems = AllItems;

            // The initial title comes from slot 350 of the global settings list.
            viewModel = new SettingsViewModel
            {
                ReportTitle = AppSettings.GlobalProjectData.UserSetItem.Data[350]
            };
            // DataContext is assigned after the view model is fully built, so bindings read the
            // title directly rather than through a change notification.
            DataContext = viewModel;

            // Must run after InitializeComponent, because it writes straight into the named text
            // boxes.
            LoadActivationCacheToUI();
        }

        #endregion Constructor

        #region Method

        /// <summary>
        /// A null cache shows placeholders, and any exception from loading is swallowed and shown
        /// as "(error)", so the dialog still opens.
        /// </summary>
        private void LoadActivationCacheToUI()
        {
            try
            {
                ActivationCache cache = LicenseStore.Load();
                if (cache == null)
                {
                    SetLicenseUi("(not activated)", "(none)", null);
                    return;
                }

                SetLicenseUi(cache.CustomerEmail, cache.MaskedKey, cache.ExpiresAtUtc);
            }
            catch (Exception)
            {
                SetLicenseUi("(error)", "(error)", null);
            }
        }

        /// <summary>
        /// A blank email or key becomes "(unknown)"; a missing expiry sets both date boxes to
        /// "(unknown)" and skips the day count.
        /// </summary>
        private void SetLicenseUi(string customerEmail, string maskedKey, DateTime? expiresUtc)
        {
            EmailBox.Text = string.IsNullOrWhiteSpace(customerEmail) ? "(unknown)" : customerEmail;
            LicenseKeyBox.Text = string.IsNullOrWhiteSpace(maskedKey) ? "(unknown)" : maskedKey;

            if (!expiresUtc.HasValue)
            {
                ExpirationDateBox.Text = "(unknown)";
                DaysRemainingBox.Text = "(unknown)";
                return;
            }

            // The value is relabelled as UTC whatever its Kind before conversion, so an
            // Unspecified value is not mistaken for local time.
            DateTime localExpires = DateTime.SpecifyKind(expiresUtc.Value, DateTimeKind.Utc).ToLocalTime();
            // Invariant culture keeps the fixed yyyy-MM-dd HH:mm text the same across user
            // locales.
            ExpirationDateBox.Text = localExpires.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);

            TimeSpan remaining = expiresUtc.Value - DateTime.UtcNow;
            // Ceiling counts any partial day as a whole one: 2.1 days left shows 3, and 0.2 shows
            // 1. An expiry already past gives 0 or a negative count, which is clamped to 0.
            int days = (int)Math.Ceiling(remaining.TotalDays);
            if (days < 0) days = 0;

            DaysRemainingBox.Text = $"{days} day(s)";
        }

        #endregion Method

        #region EventHandler

        private void LicenseChangeButton_Click(object sender, RoutedEventArgs e)
        {
            MessageBoxResult confirm = MessageBox.Show(
                "Do you want to change the current license?\n\nThe current license will remain active unless the new license is successfully activated.",
                "Change License",
                MessageBoxButton.OKCancel,
                MessageBoxImage.Question);
            // Any answer other than OK, including closing the box, leaves the current license
            // untouched.
            if (confirm != MessageBoxResult.OK) return;

            try
            {
                ILicenseApi api = App.CreateLicenseApi();
                // Six local fingerprint hashes. Item1 is handed to the activation window, and all
                // six are saved with the result.
                var local = App.GetLocalLicenseFingerprintHashes();

                var win = new LicenseActivationWindow(
                        api,
                        local.Item1 ?? "",   // fingerprintHash (local)
                        true)
                {
                    Owner = this,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner
                };

                // Any dialog result other than true, including null, returns without saving.
                if (WinHelper.ShowDialogWithShake(win) != true) return;

                // A dialog that returned true but carries no result, or an unsuccessful one, still
                // leaves the cache unchanged.
                if (win.Result == null || !win.Result.Success) return;

                LicenseStore.SaveActivationResult(
                    win.Result,
                    machineGuidHash: local.Item1,
                    windowsSidHash: local.Item2,
                    systemUuidHash: local.Item3,
                    baseBoardSerialHash: local.Item4,
                    biosSerialHash: local.Item5,
                    tpmEkHash: local.Item6);

                // Reloads from the store so the display shows what was actually persisted.
                LoadActivationCacheToUI();

                MessageBox.Show(
                    "License has been changed successfully.",
                    "License Changed",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                // Failures from any step, including creating the API or saving, are reported here,
                // and the display is not refreshed.
                MessageBox.Show(
                    "Failed to change license.\n\n" + ex.Message,
                    "License Change Failed",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        #endregion EventHandler

        #region Helper

        /// <summary>
        /// A missing property gives null. String values come back unquoted via GetString, and other
        /// kinds via ToString. TryGetProperty throws if root is not a JSON object.
        /// </summary>
        private static string TryGetString(JsonElement root, string propertyName)
        {
            if (!root.TryGetProperty(propertyName, out JsonElement element)) return null;

            if (element.ValueKind == JsonValueKind.String)
            {
                return element.GetString();
            }

            return element.ToString();
        }

        private static DateTime? TryGetDateTimeUtc(JsonElement root, string propertyName)
        {
            if (!root.TryGetProperty(propertyName, out JsonElement value)) return null;

            string text;
            if (value.ValueKind == JsonValueKind.String)
            {
                text = value.GetString();
                // An empty or whitespace date string is treated as absent rather than as a parse
                // failure.
                if (string.IsNullOrWhiteSpace(text)) return null;
            }
            else
            {
                text = value.ToString();
            }

            DateTime? parsed = null;
            // AssumeUniversal reads text without an offset as UTC, and AdjustToUniversal converts
            // text with one, so "10:00+02:00" becomes 08:00 with Kind Utc. Unparseable text yields
            // null instead of throwing.
            if (DateTime.TryParse(text, CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out DateTime dt))
            {
                parsed = dt;
            }
            return parsed;
        }

        #endregion Helper
    }
}
