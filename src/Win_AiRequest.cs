/*
 * A dialog with two modes, chosen by constructor. The first is an AI decision prompt that lists
 * options with the recommended one preselected and reports the choice through a callback. The
 * second asks to grant the AI mouse and keyboard control and awaits an async grant callback when
 * the user chooses Allow. Both modes show a countdown that the caller refreshes through
 * UpdateRemaining. The _busy and _closed flags block clicks while a grant is pending or after
 * closing, and after a failed grant Confirm becomes a Close button.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using Fluent;

namespace OBLELIX;

public partial class Win_AiRequest : RibbonWindow
{
    /// <summary>
    /// A row bound to the options list; OptionSelectionChanged keeps IsSelected exclusive across
    /// rows.
    /// </summary>
    private sealed class RequestOption
    {
        public string Id { get; init; } = "";
        public string DisplayLabel { get; init; } = "";
        public bool IsSelected { get; set; }
    }

    [DllImport("user32.dll")] private static extern bool FlashWindowEx(ref FlashInfo info);
    private struct FlashInfo { public uint Size; public IntPtr Window; public uint Flags; public uint Count; public uint Timeout; }

    private readonly List<RequestOption> _options = new();
    /// <summary>
    /// Set only by the decision constructor. Its presence makes Confirm report the chosen id, the
    /// trimmed custom text and false instead of handling allow or decline.
    /// </summary>
    private readonly Action<string, string, bool>? _answer;
    private readonly Func<Task>? _allow;
    private readonly Action? _decline;
    private readonly Action? _acquisitionFailed;
    private readonly string _recommendedId = "";
    private bool _busy;
    private bool _closed;
    private bool _closeOnly;

    private Win_AiRequest(MainWindow mainWindow)
    {
        InitializeComponent();
        SetBinding(BackgroundProperty, new System.Windows.Data.Binding("Background") { Source = mainWindow, Mode = System.Windows.Data.BindingMode.OneWay });
        // Height is capped at the work area minus 60, with a floor of 240; for example, a
        // 1040-pixel work area gives a cap of 980.
        MaxHeight = Math.Max(240, SystemParameters.WorkArea.Height - 60);
        // Set on any close, including the title bar close button, so later clicks and the end of a
        // pending grant no longer touch the window.
        Closed += (_, _) => _closed = true;
    }
    internal Win_AiRequest(MainWindow mainWindow, PesAiDecision decision, Action<string, string, bool> answer) : this(mainWindow)
    {
        _answer = answer; _recommendedId = decision.RecommendedId;
        SubjectText.Text = "Subject: " + decision.Target;
        QuestionText.Text = "Question: " + decision.Question;
        // Labels are numbered from 1 in list order; the recommended option gets a suffix and
        // starts selected.
        foreach (var option in decision.Options)
            _options.Add(new RequestOption()
            {
                Id = option.Id,
                DisplayLabel = $"{_options.Count + 1}. {option.Label}" + (option.Id == decision.RecommendedId ? " — AI recommended" : "")
            , IsSelected = option.Id == decision.RecommendedId });
        // The custom choice is appended as the last numbered entry with id custom and is labelled
        // Other when CustomLabel is empty; its text box is shown, but OptionSelectionChanged
        // enables it only once custom is selected.
        if (decision.AllowCustom)
        {
            _options.Add(new RequestOption()
            {
                Id = "custom"
            , DisplayLabel = $"{_options.Count + 1}. " + (decision.CustomLabel.Length == 0 ? "Other" : decision.CustomLabel)
            });
            CustomValue.Visibility = Visibility.Visible;
        }
        OptionsList.ItemsSource = _options;
        ExplanationText.Text = "AI Recommendation: " + decision.Reason;
        // Single throws unless exactly one option carries the recommended id.
        var recommended = decision.Options.Single(x => x.Id == decision.RecommendedId);
        TimeoutText.Text = $"If no response, {recommended.Label} will be used automatically.\nClosing this window keeps the countdown running. Select an option and click Confirm, or use the AI recommendation.";
        UpdateRemaining(decision.Deadline);
    }
    internal Win_AiRequest(MainWindow mainWindow, string reason, int leaseSeconds, long responseDeadline, Func<Task> allow, Action decline, Action acquisitionFailed) : this(mainWindow)
    {
        _allow = allow; _decline = decline; _acquisitionFailed = acquisitionFailed;
        SubjectText.Text = "Subject: Mouse & keyboard control";
        QuestionText.Text = "Question: Allow AI to use your mouse and keyboard in PES?\n" + reason;
        _options.Add(new RequestOption() { Id = "allow", DisplayLabel = "1. Allow" });
        _options.Add(new RequestOption() { Id = "decline", DisplayLabel = "2. Not now" });
        OptionsList.ItemsSource = _options;
        // Exactly 60 seconds reads as 1 minute; other values use whole minutes by integer
        // division, so 120 seconds shows 2 minutes.
        var limit = leaseSeconds == 60 ? "1 minute" : $"{leaseSeconds / 60} minutes";
        ExplanationText.Text = "Control Details: Other applications cannot receive input while AI has mouse and keyboard control. Control returns when the UI work ends, or after " + limit + ". Ctrl+Alt+F10 cancels the task.";
        TimeoutText.Text = "If no response, no control will be granted. Closing this window declines the request.";
        RecommendationButton.Visibility = Visibility.Collapsed;
        ConfirmButton.Margin = new Thickness(0);
        UpdateRemaining(responseDeadline);
    }
    internal void UpdateRemaining(long deadline)
    {
        // The deadline is in Environment.TickCount64 milliseconds. Adding 999 rounds up to whole
        // seconds, so 1500 ms left shows 00:02 and anything at or past the deadline shows 00:00.
        var remaining = (int) Math.Max(0, (deadline - Environment.TickCount64 + 999) / 1000);
        RemainingText.Text = $"Response Time Remaining: {remaining / 60:00}:{remaining % 60:00}";
    }
    /// <summary>
    /// An unchecked event only clears that row. A checked one clears all other rows, enables the
    /// custom box only for the custom option and hides any earlier status message.
    /// </summary>
    private void OptionSelectionChanged(object sender, RoutedEventArgs e)
    {
        if (sender is System.Windows.Controls.RadioButton { Tag: RequestOption option } button)
        {
            option.IsSelected = button.IsChecked == true;
            if (!option.IsSelected)
                return;
            foreach (var other in _options.Where(x => x != option))
                other.IsSelected = false;
            CustomValue.IsEnabled = option.Id == "custom";
            StatusText.Visibility = Visibility.Collapsed;
        }
    }
    /// <summary>
    /// In decision mode the answer is reported and the window stays open for the caller to manage.
    /// In control mode, Not now runs its callback and closes, while Allow awaits the grant and
    /// closes on success.
    /// </summary>
    private async void Confirm_Click(object sender, RoutedEventArgs e)
    {
        if (_busy || _closed) return;
        if (_closeOnly) { Close(); return; }
        var selected = _options.FirstOrDefault(x => x.IsSelected)?.Id ?? "";
        if (selected.Length == 0) { ShowStatus("Select an option, then click Confirm."); return; }
        if (_answer is not null)
        {
            if (selected == "custom" && string.IsNullOrWhiteSpace(CustomValue.Text)) { ShowStatus("Enter a value or select an option."); return; }
            _answer(selected, CustomValue.Text.Trim(), false);
            return;
        }
        if (selected == "decline") { _decline?.Invoke(); Close(); return; }
        if (selected != "allow" || _allow is null) return;
        _busy = true; OptionsList.IsEnabled = ConfirmButton.IsEnabled = false;
        // The options and Confirm stay disabled after a successful grant because the window
        // closes; on failure only Confirm is re-enabled, as a Close button.
        try { await _allow(); if (!_closed) Close(); }
        catch (Exception ex)
        {
            // The failure callback runs even if the window was closed while waiting; the status
            // then tells cancellation apart from other failures.
            _acquisitionFailed?.Invoke();
            if (_closed) return;
            ShowStatus(ex is OperationCanceledException ? "The request was cancelled." : "Could not acquire input control. Release held keys/buttons and request again.");
            _closeOnly = true; ConfirmButton.Content = "Close"; ConfirmButton.IsEnabled = true;
        }
        finally { _busy = false; }
    }
    /// <summary>
    /// Reports the recommended id with empty custom text and true; does nothing in control mode,
    /// where _answer is null.
    /// </summary>
    private void Recommendation_Click(object sender, RoutedEventArgs e)
    {
        if (!_busy && !_closed && _answer is not null)
            _answer(_recommendedId, "", true);
    }
    private void ShowStatus(string message)
    {
        StatusText.Text = message;
        StatusText.Visibility = Visibility.Visible;
    }

    internal void NotifyWithoutActivation() => NotifyWithoutActivation(this);
    /// <summary>
    /// Flashes the window through user32 without activating it, with Count set to three flashes;
    /// the static overload lets other windows use it.
    /// </summary>
    internal static void NotifyWithoutActivation(Window window)
    {
        var info = new FlashInfo { Size = (uint)Marshal.SizeOf<FlashInfo>(), Window = new WindowInteropHelper(window).Handle, Flags = 3, Count = 3, Timeout = 0 };
        FlashWindowEx(ref info);
    }
}
