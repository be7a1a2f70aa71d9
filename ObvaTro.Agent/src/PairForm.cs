/*
 * A fixed-size dialog where the pairing key is pasted. The caller reads Key, the box's raw text,
 * once the dialog closes, and the DialogResult set on the two buttons tells Pair from Cancel.
 */
namespace ObvaTro.Agent;

public sealed class PairForm : Form
{
    private readonly TextBox _box;
    public string Key => _box.Text;

    public PairForm()
    {
        Text = "ObvaTro - pair this machine";
        Width = 460; Height = 260;
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;

        var hint = new Label { Text = "Paste the pairing key shown on the controller. It works once and expires in a few minutes.",
                               Left = 12, Top = 12, Width = 420, Height = 40 };
        _box = new TextBox { Left = 12, Top = 56, Width = 420, Height = 90, Multiline = true, ScrollBars = ScrollBars.Vertical };
        var ok = new Button { Text = "Pair", Left = 256, Top = 160, Width = 80, DialogResult = DialogResult.OK };
        var cancel = new Button { Text = "Cancel", Left = 344, Top = 160, Width = 80, DialogResult = DialogResult.Cancel };
        // Enter presses Pair and Escape presses Cancel, each closing the dialog with its button's
        // result.
        AcceptButton = ok; CancelButton = cancel;
        Controls.AddRange(new Control[] { hint, _box, ok, cancel });
    }
}
