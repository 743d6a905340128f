/*
 * A WPF panel that lets a developer send a request, with an optional PDF, to PesComputerUseAgent,
 * which then acts on the desktop through PesDesktopBridge. The panel only appears when
 * PES_AI_FEATURE equals "api" and developer mode is on. On first load it restores the user's chat
 * from PesConversationStore and a DPAPI-protected API key. RunAsync marks the panel as preparing,
 * and RunPreparedAsync then validates input, saves the key and reads the PDF. Next it reloads the
 * chat under the store's run lock, registers a stop hotkey and runs with a five-minute
 * cancellation. While a run owns the conversation, AppendMessage saves every chat line back to the
 * store.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using OBLELIX.Models;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using OpenFileDialog = Microsoft.Win32.OpenFileDialog;
using RawKey = System.Windows.Input.Key;

namespace OBLELIX;

public partial class AiApiChatPanel
{
    /// <summary>
    /// Non-null exactly while a run is in progress. IsBusy and the stop paths rely on this.
    /// </summary>
    private CancellationTokenSource? _runCancellation;
    private HwndSource? _source;
    private const int StopHotkeyId = 0x5042;
    internal static readonly bool ApiModeEnabled = string.Equals(
        Environment.GetEnvironmentVariable("PES_AI_FEATURE"), "api", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// 35 × 1024 × 1024 bytes, matching the "35 MB" limit in the messages.
    /// </summary>
    private const long MaxPdfBytes = 36_700_160;
    private string? _attachedPdfPath;
    private PesConversationStore? _conversationStore;
    /// <summary>
    /// Covers the gap before _runCancellation exists, so IsBusy blocks a second run during
    /// preparation.
    /// </summary>
    private bool _preparingRun;
    /// <summary>
    /// True only during a non-local run. It makes AppendMessage persist the chat text.
    /// </summary>
    private bool _ownsConversation;

    public AiApiChatPanel()
    {
        InitializeComponent();
        Visibility = Visibility.Collapsed;
        IsEnabled = false;
        ModelInput.SelectionChanged += (_, _) => UpdateReasoningOptions();
        // Set after the SelectionChanged subscription so the reasoning list is filled for the
        // initial model.
        ModelInput.SelectedIndex = 1;
        // Loaded can fire again after the panel is re-parented. The captured flag limits setup to
        // the first time it succeeds the checks.
        var initialized = false;
        Loaded += (_, _) =>
        {
            if (!ApiModeEnabled || !AppSettings.DeveloperMode || initialized) return;
            initialized = true;
            Visibility = Visibility.Visible;
            IsEnabled = true;
            try { LoadUserConversation(); }
            catch (Exception ex) { AppendMessage("PES", "Could not load chat: " + ex.Message); }
            LoadSavedApiKey();
        };
        // Cancels a live run when the panel leaves the visual tree.
        Unloaded += (_, _) => _runCancellation?.Cancel();
    }

    internal bool IsBusy => _runCancellation != null || _preparingRun;
    private MainWindow? MainOwner => Window.GetWindow(this) as MainWindow;
    /// <summary>
    /// Also requires the main window to allow API chat, so a panel outside a MainWindow can't run.
    /// </summary>
    private bool CanRun => ApiModeEnabled && IsEnabled && MainOwner?.CanStartApiChat == true;

    /// <summary>
    /// What the activity log records beside each entry: the Windows account, the panel's current
    /// status line, and whether the stored licence has not expired. Reading it changes nothing.
    /// </summary>
    internal (string Source, (string WindowsUser, string Note, bool IsLicensed) details) GetRuntimeLogEntry()
    {
        // A missing licence, or one without ExpiresAtUtc, counts as unlicensed.
        var licence = OBLELIX.Helpers.LicenseStore.Load();
        return (ApiModeEnabled ? "API chat" : "PES",
            (Environment.UserDomainName + "\\" + Environment.UserName, StatusText?.Text ?? "",
                licence?.ExpiresAtUtc is { } expires && expires > DateTime.UtcNow));
    }

    private static string SavedApiKeyPath =>
        Path.Combine(AppSettings.Paths.ApiChatCredentialsDirectory, "openai-key.dat");

    /// <summary>
    /// A missing file returns quietly. Any decryption or read failure keeps the field as it is and
    /// asks the user to re-enter the key.
    /// </summary>
    private void LoadSavedApiKey()
    {
        byte[]? decryptedData = null;
        try
        {
            if (!File.Exists(SavedApiKeyPath)) return;
            // CurrentUser scope means only the same Windows account can decrypt the file.
            decryptedData = ProtectedData.Unprotect(File.ReadAllBytes(SavedApiKeyPath), null, DataProtectionScope.CurrentUser);
            ApiKeyInput.Password = Encoding.UTF8.GetString(decryptedData);
        }
        catch (Exception)
        {
            StatusText.Text = "Could not load the saved API key. Enter it again before running.";
        }
        finally { if (decryptedData != null) CryptographicOperations.ZeroMemory(decryptedData); }
    }

    /// <summary>
    /// Returns false on failure, and RunPreparedAsync then aborts the run.
    /// </summary>
    private bool SaveApiKey(string key)
    {
        var plaintextData = Encoding.UTF8.GetBytes(key);
        string? temporaryPath = null;
        try
        {
            var encryptedData = ProtectedData.Protect(plaintextData, null, DataProtectionScope.CurrentUser);
            var path = SavedApiKeyPath;
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // A unique temporary name lets the encrypted bytes be written in full before they
            // replace the saved file.
            temporaryPath = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            File.WriteAllBytes(temporaryPath, encryptedData);
            // The replace happens only after a complete write, so a failed write leaves any
            // earlier key file in place.
            File.Move(temporaryPath, path, overwrite: true);
            return true;
        }
        catch (Exception)
        {
            StatusText.Text = "Could not save the API key. Check storage and permissions before running.";
            return false;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(plaintextData);
            // After a successful move the temporary file no longer exists. Deleting a missing file
            // does not throw, so this only removes leftovers from a failed write.
            if (temporaryPath != null)
                try { File.Delete(temporaryPath); } catch (Exception) { }
        }
    }

    private void DeleteApiKeyButton_Click(object sender, RoutedEventArgs e)
    {
        if (!CanRun || IsBusy) return;
        try
        {
            // Deleting a file that does not exist does not throw. The environment variable can
            // still supply a key afterwards.
            File.Delete(SavedApiKeyPath);
            ApiKeyInput.Clear();
            StatusText.Text = "Saved API key deleted. PES_OPENAI_API_KEY is unchanged.";
        }
        catch (Exception)
        {
            StatusText.Text = "Could not delete the saved API key. Check file permissions.";
        }
    }

    private void LoadUserConversation()
    {
        var userKey = PesConversationStore.CurrentUserKey();
        // A different Windows user key gets a fresh store. Otherwise the current one is re-read
        // from storage.
        if (_conversationStore == null || _conversationStore.UserKey != userKey)
            _conversationStore = new PesConversationStore(userKey, load: true);
        else _conversationStore.Reload();
        ChatHistory.Text = _conversationStore.State.ChatText;
        ChatHistory.ScrollToEnd();
    }

    private void NewConversationButton_Click(object sender, RoutedEventArgs e)
    {
        if (!CanRun || IsBusy) return;
        try
        {
            // load: false followed by Reset starts an empty conversation and replaces the previous
            // store object.
            _conversationStore = new PesConversationStore(PesConversationStore.CurrentUserKey(), load: false);
            _conversationStore.Reset();
            ChatHistory.Clear();
            MessageInput.Clear();
            ClearAttachment();
            StatusText.Text = "New chat ready. The current drawing is unchanged.";
        }
        catch (Exception ex) { AppendMessage("PES", "Could not start a new chat: " + ex.Message); }
    }

    private async void RunButton_Click(object sender, RoutedEventArgs e) => await RunAsync();
    private void StopButton_Click(object sender, RoutedEventArgs e) => _runCancellation?.Cancel();

    private void AttachPdfButton_Click(object sender, RoutedEventArgs e)
    {
        if (!CanRun || IsBusy) return;
        var dialog = new OpenFileDialog
        {
            Title = "Attach PFD PDF",
            Filter = "PDF files (*.pdf)|*.pdf",
            CheckFileExists = true,
            Multiselect = false
        };
        if (dialog.ShowDialog(MainOwner) != true) return;
        var fileInfo = new FileInfo(dialog.FileName);
        // Checked again in RunPreparedAsync, because the file can change between attaching and
        // running.
        if (fileInfo.Length <= 0 || fileInfo.Length > MaxPdfBytes)
        {
            AppendMessage("PES", "PDF size must be between 1 byte and 35 MB.");
            return;
        }
        _attachedPdfPath = fileInfo.FullName;
        AttachmentNameText.Text = fileInfo.Name;
        AttachmentNameText.ToolTip = fileInfo.FullName;
        AttachmentInfoText.Text = "PDF · " + FormatFileSize(fileInfo.Length);
        RemoveAttachmentButton.Visibility = Visibility.Visible;
    }

    private void RemoveAttachmentButton_Click(object sender, RoutedEventArgs e) => ClearAttachment();

    private void ClearAttachment()
    {
        _attachedPdfPath = null;
        AttachmentNameText.Text = "No PFD attached";
        AttachmentNameText.ToolTip = null;
        AttachmentInfoText.Text = "One PDF · Up to 35 MB";
        RemoveAttachmentButton.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Example: 512,000 bytes gives "500.0 KB" and 2,097,152 bytes gives "2.0 MB".
    /// </summary>
    private static string FormatFileSize(long bytes) =>
        bytes < 1024 * 1024 ? $"{bytes / 1024.0:0.0} KB" : $"{bytes / 1024.0 / 1024.0:0.0} MB";

    private async void MessageInput_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Only plain Enter sends. Enter with any modifier key passes through to the text box.
        if (e.Key != RawKey.Enter || Keyboard.Modifiers != ModifierKeys.None) return;
        // Marked handled even for auto-repeat, so holding Enter neither inserts newlines nor
        // starts extra runs.
        e.Handled = true;
        if (!e.IsRepeat) await RunAsync();
    }

    private void UpdateReasoningOptions()
    {
        var model = (ModelInput.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag as string ?? "";
        if (model.Length == 0) return;
        // Keeps the previous effort when the new model allows it. Otherwise it falls back to
        // "medium".
        var current = ReasoningInput.SelectedItem as string ?? "medium";
        var values = PesComputerUseAgent.GetAllowedReasoningEfforts(model);
        ReasoningInput.ItemsSource = values;
        ReasoningInput.SelectedItem = Array.IndexOf(values, current) >= 0 ? current : "medium";
    }

    private async Task RunAsync()
    {
        // IsBusy is checked before _preparingRun is set, so a second click or Enter during
        // preparation returns here.
        if (!CanRun || IsBusy) return;
        _preparingRun = true;
        NewConversationButton.IsEnabled = false;
        DeleteApiKeyButton.IsEnabled = false;
        try { await RunPreparedAsync(); }
        catch (Exception ex) { AppendMessage("PES", "Could not prepare the run: " + ex.Message); }
        finally
        {
            _preparingRun = false;
            NewConversationButton.IsEnabled = true;
            DeleteApiKeyButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Re-checks the run conditions because it can also be reached after RunAsync's await.
    /// </summary>
    private async Task RunPreparedAsync()
    {
        if (!CanRun || _runCancellation != null || !AppSettings.DeveloperMode) return;
        if (MainOwner is not { } owner) return;
        // The lease is held until the method ends, which includes the whole agent run.
        using var aiExecutionLease = PesAiExecutionGate.Acquire();
        var localDebug = LocalTest.IsChecked == true;
        var task = MessageInput.Text.Trim();
        var model = (ModelInput.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag as string ?? "";
        var reasoningEffort = ReasoningInput.SelectedItem as string ?? "medium";
        var enteredApiKey = ApiKeyInput.Password.Trim();
        // A typed key takes precedence over PES_OPENAI_API_KEY.
        var key = enteredApiKey;
        if (key.Length == 0)
            key = Environment.GetEnvironmentVariable("PES_OPENAI_API_KEY")?.Trim() ?? "";
        // A local test needs no key, model or request, since it only sends F4 and captures the
        // screen.
        if (!localDebug && (key.Length == 0 || model.Length == 0 || task.Length == 0))
        { AppendMessage("PES", "Enter an API key, model and request."); return; }
        // Only a typed key is saved. A key taken from the environment variable is never written to
        // disk.
        if (!localDebug && enteredApiKey.Length != 0 && !SaveApiKey(enteredApiKey)) return;
        IReadOnlyList<AiInputDocument> documents = Array.Empty<AiInputDocument>();
        if (!localDebug && _attachedPdfPath != null)
        {
            try
            {
                var fileInfo = new FileInfo(_attachedPdfPath);
                if (!fileInfo.Exists || !string.Equals(fileInfo.Extension, ".pdf", StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("The attached PDF could not be found.");
                if (fileInfo.Length <= 0 || fileInfo.Length > MaxPdfBytes)
                    throw new InvalidOperationException("PDF size must be between 1 byte and 35 MB.");
                var bytes = await File.ReadAllBytesAsync(fileInfo.FullName);
                documents = new[] {
                    new AiInputDocument(fileInfo.Name, "application/pdf", bytes,
                        AiDocumentSource.ChatAttachment)
                };
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
            {
                AppendMessage("PES", "Attachment failed: " + ex.Message);
                return;
            }
        }
        if (!localDebug) LoadUserConversation();
        // No lock is taken in local test mode, and using accepts the null.
        using var conversationLease = localDebug ? null : _conversationStore!.AcquireRunLock();
        if (!localDebug)
        {
            // Reloads after taking the lock so the run starts from whatever was saved before the
            // lock was granted.
            _conversationStore!.Reload();
            ChatHistory.Text = _conversationStore.State.ChatText;
        }
        var source = new WindowInteropHelper(owner).Handle;
        // The hotkey is registered on the main window's handle, and a failure ends the run before
        // any cancellation source exists.
        if (!PesDesktopBridge.RegisterHotKey(source, StopHotkeyId, 0x4003, 0x79))
        { AppendMessage("PES", "Could not register Ctrl+Alt+F10. Check whether another application uses this shortcut."); return; }
        _source = HwndSource.FromHwnd(source);
        _source?.AddHook(HotkeyHook);
        // This timeout produces the "five-minute limit" message in the OperationCanceledException
        // handler.
        _runCancellation = new CancellationTokenSource(TimeSpan.FromMinutes(5));
        var token = _runCancellation.Token;
        SettingsPanel.IsEnabled = AttachmentPanel.IsEnabled = MessageInput.IsEnabled = RunButton.IsEnabled = false;
        // From here on, AppendMessage saves the chat for non-local runs.
        StopButton.IsEnabled = true; _ownsConversation = !localDebug;
        AppendMessage(localDebug ? "Local test" : "You", localDebug ? "Press F4 once (request text is not processed)" : task);
        StatusText.Text = "Running · Stop: Ctrl+Alt+F10";
        var progress = new Progress<string>(text =>
        {
            // Only progress strings with this prefix reach the chat, with the prefix removed.
            // Other progress text is ignored.
            if (text.StartsWith("AI_COMMENTARY:", StringComparison.Ordinal))
                AppendMessage("AI", text["AI_COMMENTARY:".Length..]);
        });
        PesComputerUseAgent? runAgent = null;
        try
        {
            owner.Activate();
            // Gives the main window time to come to the front before the desktop is captured or
            // driven.
            await Task.Delay(600, token);
            var desktop = new PesDesktopBridge(source);
            if (localDebug)
            {
                var screen = desktop.Capture(token);
                AppendMessage("Local test", $"Screenshot captured: {screen.Width} × {screen.Height} (not sent externally)");
                await desktop.PressKeysAsync(new[] { "F4" }, token);
                await Task.Delay(600, token);
                var afterKey = desktop.Capture(token);
                AppendMessage("Local test", $"F4 sent and screenshot captured: {afterKey.Width} × {afterKey.Height}. Check whether the palette opened or closed.");
            }
            else
            {
                runAgent = new PesComputerUseAgent(key, model,
                    reasoningEffort: reasoningEffort, conversation: _conversationStore);
                AppendMessage("AI", await runAgent.RunAsync(task, documents, desktop, progress, token));
            }
        }
        catch (OperationCanceledException) { AppendMessage("PES", "The run stopped or reached the five-minute limit. Completed changes are retained."); }
        catch (Exception ex) { AppendMessage("PES", "Stopped: " + ex.Message); }
        finally
        {
            PesDesktopBridge.UnregisterHotKey(source, StopHotkeyId);
            _source?.RemoveHook(HotkeyHook); _source = null;
            // Written while _ownsConversation is still true, so the usage line is saved with the
            // chat. A run that never created an agent reports zero usage.
            if (!localDebug) AppendMessage("Usage", runAgent?.FormatRunUsage()
                ?? "Input 0 · Output 0 tokens | Estimated $0.0000");
            // Clearing this field is what makes IsBusy false again for the run phase.
            _runCancellation.Dispose(); _runCancellation = null;
            SettingsPanel.IsEnabled = AttachmentPanel.IsEnabled = MessageInput.IsEnabled = RunButton.IsEnabled = true;
            StopButton.IsEnabled = false; _ownsConversation = false;
            StatusText.Text = "Finished/stopped. The next run continues this chat. Use New Chat to reset.";
            if (IsVisible) MessageInput.Focus();
        }
    }

    /// <summary>
    /// A message with code 0x312 whose wParam equals StopHotkeyId cancels the run. Other messages
    /// are left unhandled.
    /// </summary>
    private IntPtr HotkeyHook(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg == 0x312 && wParam.ToInt32() == StopHotkeyId)
        {
            _runCancellation?.Cancel();
            handled = true;
        }
        return IntPtr.Zero;
    }

    private void AppendMessage(string senderName, string message)
    {
        // Messages after the first are separated by a blank line.
        var separator = ChatHistory.Text.Length == 0 ? "" : Environment.NewLine + Environment.NewLine;
        ChatHistory.AppendText($"{separator}[{senderName}]{Environment.NewLine}{message}");
        ChatHistory.ScrollToEnd();
        if (_ownsConversation && _conversationStore != null)
        {
            _conversationStore.State.ChatText = ChatHistory.Text;
            try { _conversationStore.Save(); }
            catch (Exception)
            {
                // A failed save stops the current run rather than continuing with an unsaved chat.
                _runCancellation?.Cancel();
                StatusText.Text = "Could not save the chat. Stopping the run; check storage and permissions.";
            }
        }
    }
}
