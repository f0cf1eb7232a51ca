/*
 * A row of six one-character boxes for entering a numeric one-time code. Typed ASCII digits fill
 * the current box and move focus to the next one. Backspace in an empty box clears the previous
 * box and steps back to it. Pasting six digits fills every box at once. Code joins the box texts
 * in order.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace SyroTro.Native.Controls;

public sealed class TotpCodeInput : UniformGrid
{
    /// <summary>
    /// The box count fixes the grid's column count and the exact length a paste must have.
    /// </summary>
    private readonly TextBox[] _digits = new TextBox[6];

    public TotpCodeInput()
    {
        Rows = 1;
        Columns = _digits.Length;

        for (var index = 0; index < _digits.Length; index++)
        {
            var digit = new TextBox
            {
                MaxLength = 1,
                FontSize = 22,
                TextAlignment = TextAlignment.Center,
                Padding = new Thickness(0, 6, 0, 6),
                Margin = new Thickness(3, 0, 3, 0)
            };

            System.Windows.Automation.AutomationProperties.SetName(digit, $"Цифра кода {index + 1}");
            digit.GotKeyboardFocus += (_, _) => digit.SelectAll();
            digit.PreviewTextInput += Digit_PreviewTextInput;
            digit.PreviewKeyDown += Digit_PreviewKeyDown;
            DataObject.AddPastingHandler(digit, PasteDigits);

            _digits[index] = digit;
            Children.Add(digit);
        }
    }

    /// <summary>
    /// Empty boxes add nothing, so a partly filled entry yields a shorter string, not one with
    /// gaps.
    /// </summary>
    public string Code =>
        string.Concat(_digits.Select(static digit => digit.Text));

    public void Clear()
    {
        foreach (var digit in _digits)
            digit.Clear();
    }

    public void FocusEntry()
    {
        // Falls back to the first box when all six are filled.
        var entry = _digits.FirstOrDefault(static input => input.Text.Length == 0) ?? _digits[0];
        entry.Focus();
        entry.SelectAll();
    }

    private void Digit_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        var current = (TextBox)sender;
        var index = Array.IndexOf(_digits, current);
        // Marking every input handled stops the TextBox from inserting text itself, so only the
        // digit branch below ever writes a value and anything else is dropped.
        e.Handled = true;

        if (e.Text.Length != 1 || !char.IsAsciiDigit(e.Text[0]))
        {
            return;
        }

        current.Text = e.Text;
        // Math.Min keeps focus on the last box after the sixth digit: index 5 gives min(6, 5) = 5.
        _digits[Math.Min(index + 1, _digits.Length - 1)].Focus();
    }

    private void Digit_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        var current = (TextBox)sender;
        var index = Array.IndexOf(_digits, current);
        // Backspace in a non-empty box, or in the first box, falls through to normal TextBox
        // deletion.
        if (e.Key != Key.Back || current.Text.Length != 0 || index == 0)
        {
            return;
        }

        _digits[index - 1].Clear();
        _digits[index - 1].Focus();
        e.Handled = true;
    }

    private void PasteDigits(object sender, DataObjectPastingEventArgs e)
    {
        // The default paste is always cancelled, so boxes change only through the loop below.
        e.CancelCommand();

        if (e.DataObject.GetData(DataFormats.UnicodeText) is not string text)
        {
            return;
        }

        // Spaces and hyphens are removed, so "123 456" or "123-456" become "123456". Any other
        // length or a non-digit leaves the boxes unchanged.
        var normalized = string.Concat(text.Where(static value => !char.IsWhiteSpace(value) && value != '-'));
        if (normalized.Length != _digits.Length || !normalized.All(char.IsAsciiDigit))
        {
            return;
        }

        for (var index = 0; index < _digits.Length; index++)
            _digits[index].Text = normalized[index].ToString();

        _digits[^1].Focus();
    }
}
