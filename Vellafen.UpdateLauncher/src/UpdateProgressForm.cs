/*
 * Shows the update in a fixed dialog and serves as the view that waits for SolidWorks to close.
 * SetStage, Wait, Ask and MarkFailed may be called from any thread, and OnUiThread moves each
 * change onto the form's thread. They share Show for the title, detail and bar, and _act for the
 * single action button. Ask installs a callback and reveals the button, while SetStage and Wait
 * clear both. Stages keep the dialog topmost, but Wait and Ask turn TopMost off so the dialog
 * stops covering other windows.
 */
using System.Windows.Forms;

namespace Vellafen.UpdateLauncher;

internal sealed class UpdateProgressForm : Form, ISolidWorksWaitView
{
    /// <summary>
    /// Shared by the step label text and the action button background.
    /// </summary>
    private static readonly System.Drawing.Color Accent = System.Drawing.Color.FromArgb(42, 174, 244);
    private readonly LauncherText _text;
    private readonly Label _titleLabel;
    private readonly Label _detailLabel;
    private readonly Label _stepLabel;
    private readonly Label _percentLabel;
    private readonly ProgressBar _progressBar;
    private readonly Button _actionButton;
    /// <summary>
    /// The callback of the visible button. It is null whenever the button is hidden, so clicks do
    /// nothing then.
    /// </summary>
    private Action? _act;

    public UpdateProgressForm(LauncherText text)
    {
        // Wait and Ask read their closing texts from this object.
        _text = text;
        Text = "VELLAFEN Update";
        Icon = LoadBrandIcon();
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = true;
        StartPosition = FormStartPosition.CenterScreen;
        TopMost = true;
        Width = 480;
        Height = 270;
        BackColor = System.Drawing.Color.FromArgb(7, 21, 42);
        ForeColor = System.Drawing.Color.FromArgb(244, 247, 251);
        Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point);

        // The heading is not kept in a field because it never changes.
        Controls.Add(new Label
        {
            AutoSize = false,
            Text = "Updating VELLAFEN",
            Font = new System.Drawing.Font(Font.FontFamily, 14F, System.Drawing.FontStyle.Bold),
            Location = new System.Drawing.Point(24, 22),
            Size = new System.Drawing.Size(420, 28),
            ForeColor = System.Drawing.Color.FromArgb(244, 247, 251)
        });

        _titleLabel = new Label
        {
            AutoSize = false,
            Text = "Preparing update...",
            Font = new System.Drawing.Font(Font.FontFamily, 10F, System.Drawing.FontStyle.Bold),
            Location = new System.Drawing.Point(24, 66),
            Size = new System.Drawing.Size(420, 24),
            ForeColor = System.Drawing.Color.FromArgb(229, 237, 247)
        };

        _detailLabel = new Label
        {
            AutoSize = false,
            Text = "Please keep this window open. SolidWorks will restart automatically.",
            Location = new System.Drawing.Point(24, 92),
            Size = new System.Drawing.Size(420, 38),
            ForeColor = System.Drawing.Color.FromArgb(180, 194, 214)
        };

        // The bar starts animated and indeterminate until a call supplies a percentage.
        _progressBar = new ProgressBar
        {
            Location = new System.Drawing.Point(24, 138),
            Size = new System.Drawing.Size(360, 14),
            Minimum = 0,
            Maximum = 100,
            Style = ProgressBarStyle.Marquee,
            MarqueeAnimationSpeed = 28
        };

        _percentLabel = new Label
        {
            AutoSize = false,
            Text = "",
            TextAlign = System.Drawing.ContentAlignment.MiddleRight,
            Location = new System.Drawing.Point(390, 134),
            Size = new System.Drawing.Size(54, 22),
            ForeColor = System.Drawing.Color.FromArgb(229, 237, 247)
        };

        _stepLabel = new Label
        {
            AutoSize = false,
            Text = "",
            Location = new System.Drawing.Point(24, 164),
            Size = new System.Drawing.Size(420, 20),
            ForeColor = Accent
        };
        // Hidden until Ask sets an action.
        _actionButton = new Button { AutoSize = false, Location = new System.Drawing.Point(284, 190), Size = new System.Drawing.Size(160, 30), FlatStyle = FlatStyle.Flat, BackColor = Accent, ForeColor = System.Drawing.Color.FromArgb(7, 21, 42), Font = new System.Drawing.Font(Font.FontFamily, 9F, System.Drawing.FontStyle.Bold), Visible = false };
        _actionButton.FlatAppearance.BorderSize = 0;
        // Reads _act when clicked, so the callback from the most recent Ask runs.
        _actionButton.Click += delegate { _act?.Invoke(); };

        Controls.Add(_titleLabel);
        Controls.Add(_detailLabel);
        Controls.Add(_progressBar);
        Controls.Add(_percentLabel);
        Controls.Add(_stepLabel);
        Controls.Add(_actionButton);
    }

    /// <summary>The running executable's own icon, or none when it cannot be read.</summary>
    private static System.Drawing.Icon? LoadBrandIcon()
    {
        // With no executable path, no icon is set and the form keeps its default.
        var path = Environment.ProcessPath;
        if (string.IsNullOrEmpty(path))
            return null;
        try { return System.Drawing.Icon.ExtractAssociatedIcon(path); }
        catch (Exception) { return null; }
    }

    /// <summary>Shows one step of the update; a number makes the bar determinate, otherwise it stays indeterminate.</summary>
    public void SetStage(string title, string detail, int? progressPercent = null, string? activeStep = null)
        => OnUiThread(() =>
    {
        // Stages pass onTop true, which restores topmost after Wait or Ask turned it off.
        Show(title, detail, progressPercent, onTop: true);
        _stepLabel.Text = activeStep ?? "";
        HideAction();
    });

    public void Wait(string stage, int percent) => OnUiThread(() =>
    {
        // Waiting always shows a determinate bar with the given percent.
        Show(stage, _text.ClosingDetail, percent, onTop: false);
        HideAction();
    });

    public void Ask(string reason, string action, Action act) => OnUiThread(() =>
    {
        // A null percent sets the bar back to indeterminate. The button stays until the next
        // SetStage or Wait.
        Show(_text.Closing, reason, null, onTop: false);
        _act = act;
        _actionButton.Text = action;
        _actionButton.Visible = true;
    });

    /// <summary>
    /// Passing 100 fills the bar completely.
    /// </summary>
    public void MarkFailed(string detail) => SetStage(
        "Update could not be installed", detail, 100,
        "SolidWorks will reopen with the current VELLAFEN version.");

    private void Show(string title, string detail, int? percent, bool onTop)
    {
        TopMost = onTop;
        _titleLabel.Text = title;
        _detailLabel.Text = detail;
        if (percent is { } value)
        {
            _progressBar.Style = ProgressBarStyle.Continuous;
            // A zero speed stops the marquee animation that the indeterminate state started.
            _progressBar.MarqueeAnimationSpeed = 0;
            // Out-of-range input is clamped to the bar's 0 to 100 range: 130 shows 100%, and -5
            // shows 0%.
            var clamped = Math.Max(_progressBar.Minimum, Math.Min(_progressBar.Maximum, value));
            _progressBar.Value = clamped;
            _percentLabel.Text = clamped + "%";
        }
        else
        {
            _progressBar.Style = ProgressBarStyle.Marquee;
            // Restores the same speed the constructor sets.
            _progressBar.MarqueeAnimationSpeed = 28;
            _percentLabel.Text = "";
        }
    }

    private void HideAction()
    {
        _act = null;
        _actionButton.Visible = false;
    }

    private void OnUiThread(Action change)
    {
        // Calls that arrive after the form is disposed are dropped.
        if (IsDisposed)
            return;
        if (InvokeRequired)
        {
            // BeginInvoke posts the change without waiting, so the caller continues before the
            // change is applied.
            BeginInvoke(change);
            return;
        }
        change();
    }
}
