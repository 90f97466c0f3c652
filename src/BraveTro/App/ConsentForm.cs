/*
 * Shows a topmost modal prompt asking whether the described peer may control this computer, and
 * denies by itself after thirty seconds. The caller reads the dialog result, which is Yes from
 * Permitir, or No from Negar or the timeout. It then reads DontAskAgain, which is copied from the
 * checkbox when the form closes.
 */
namespace BraveTro.App;

public class ConsentForm : Form
{
    private readonly Label _lblTimer;
    private readonly System.Windows.Forms.Timer _timer;
    private readonly CheckBox _chkDontAsk;
    private int _remaining = 30;
    /// <summary>
    /// Set only on close, it holds the checkbox state whatever the answer, so it means nothing
    /// without checking the dialog result.
    /// </summary>
    public bool DontAskAgain { get; private set; }

    public ConsentForm(string peerDesc)
    {
        Text = "BraveTro — Solicitação de acesso";
        Width = 440; Height = 280;
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false; MinimizeBox = false; TopMost = true;
        BackColor = Color.FromArgb(24, 52, 92);
        Font = new Font("Segoe UI", 10f);

        var lblTitle = new Label
        {
            Text = "Solicitação de acesso remoto",
            ForeColor = Color.White,
            Font = new Font("Segoe UI", 14f, FontStyle.Bold),
            Dock = DockStyle.Top, Height = 46,
            TextAlign = ContentAlignment.MiddleCenter
        };
        var lblBody = new Label
        {
            Text = peerDesc + "\ndeseja controlar este computador.",
            ForeColor = Color.FromArgb(200, 215, 240),
            Dock = DockStyle.Top, Height = 60,
            TextAlign = ContentAlignment.MiddleCenter
        };
        _chkDontAsk = new CheckBox
        {
            Text = "Permitir acesso sem solicitar novamente",
            ForeColor = Color.FromArgb(180, 200, 225),
            Dock = DockStyle.Top, Height = 30,
            TextAlign = ContentAlignment.MiddleCenter
        };

        var panelBtns = new Panel { Dock = DockStyle.Top, Height = 70 };
        // A button's DialogResult closes a modal form with that value when the button is clicked.
        var btnNegar = new Button
        {
            Text = "Negar", DialogResult = DialogResult.No,
            Width = 140, Height = 44, Left = 220, Top = 10,
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(220, 70, 60), ForeColor = Color.White,
            Font = new Font("Segoe UI", 11f, FontStyle.Bold)
        };
        var btnPermitir = new Button
        {
            Text = "Permitir", DialogResult = DialogResult.Yes,
            Width = 140, Height = 44, Left = 60, Top = 10,
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(46, 175, 110), ForeColor = Color.White,
            Font = new Font("Segoe UI", 11f, FontStyle.Bold)
        };
        panelBtns.Controls.Add(btnPermitir);
        panelBtns.Controls.Add(btnNegar);

        _lblTimer = new Label
        {
            Text = "",
            ForeColor = Color.FromArgb(150, 170, 200),
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleCenter
        };

        // WinForms docks the last added control first, so the title lands at the top, followed by
        // the body, the checkbox and the buttons, and the Fill timer label takes the remaining
        // space.
        Controls.Add(_lblTimer);
        Controls.Add(panelBtns);
        Controls.Add(_chkDontAsk);
        Controls.Add(lblBody);
        Controls.Add(lblTitle);

        _timer = new System.Windows.Forms.Timer { Interval = 1000 };
        _timer.Tick += (_, _) =>
        {
            _remaining--;
            _lblTimer.Text = $"Negando automaticamente em {_remaining}s…";
            // The first tick shows 29; the thirtieth tick, thirty seconds after opening, brings
            // the count to zero and closes the form as No.
            if (_remaining <= 0)
            {
                _timer.Stop();
                DialogResult = DialogResult.No;
                Close();
            }
        };
        _lblTimer.Text = $"Negando automaticamente em {_remaining}s…";
        _timer.Start();

        // A failure to play the sound is ignored, so it cannot stop the dialog from showing.
        try { System.Media.SystemSounds.Exclamation.Play(); } catch { }
        Activate();
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        // Stops the timer so that no tick fires after the form has closed.
        _timer.Stop();
        DontAskAgain = _chkDontAsk.Checked;
        base.OnFormClosed(e);
    }
}
