/*
 * Collects a six-digit code through six single-character boxes. Focus moves forward as each digit
 * is typed, and back when Backspace is pressed in an empty box. A paste carrying exactly six
 * digits fills all the boxes at once. After every change the box texts are joined into the view
 * model's Code, and the view model's Verified event is relayed outward.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using IdleHub.ViewModels.Auth;

namespace IdleHub.Views.Auth;

public partial class VerifyEmailWindow : Window
{
    private readonly TextBox[] _digitBoxes;

    public VerifyEmailWindow(VerifyEmailViewModel viewModel)
    {
        ViewModel = viewModel;
        DataContext = viewModel;
        InitializeComponent();

        _digitBoxes = new[] { Digit1, Digit2, Digit3, Digit4, Digit5, Digit6 };
        foreach (var box in _digitBoxes)
        {
            box.PreviewTextInput += OnDigitPreviewTextInput;
            box.TextChanged += OnDigitTextChanged;
            box.PreviewKeyDown += OnDigitPreviewKeyDown;
            DataObject.AddPastingHandler(box, OnDigitPaste);
        }

        viewModel.Verified += (_, _) => Verified?.Invoke(this, EventArgs.Empty);
        Loaded += (_, _) => Digit1.Focus();
    }

    public VerifyEmailViewModel ViewModel { get; }

    public event EventHandler? Verified;

    private void OnDigitPreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        // Input longer than one character is tested as a space, so it is rejected along with any
        // non-digit.
        e.Handled = !char.IsDigit(e.Text.Length == 1 ? e.Text[0] : ' ');
    }

    private void OnDigitTextChanged(object sender, TextChangedEventArgs e)
    {
        var box = (TextBox)sender;
        if (box.Text.Length == 1)
        {
            var index = Array.IndexOf(_digitBoxes, box);
            // The last box has no next box, so typing there keeps focus in place.
            if (index >= 0 && index < _digitBoxes.Length - 1)
            {
                _digitBoxes[index + 1].Focus();
                _digitBoxes[index + 1].SelectAll();
            }
        }

        UpdateCode();
    }

    private void OnDigitPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Back) return;

        var box = (TextBox)sender;
        if (box.Text.Length == 0)
        {
            var index = Array.IndexOf(_digitBoxes, box);
            if (index > 0)
            {
                _digitBoxes[index - 1].Focus();
                _digitBoxes[index - 1].SelectAll();
                e.Handled = true;
            }
        }
    }

    private void OnDigitPaste(object sender, DataObjectPastingEventArgs e)
    {
        if (!e.DataObject.GetDataPresent(DataFormats.Text)) return;

        // Only the digits are picked out of the pasted text, so "123-456" becomes "123456" and is
        // accepted. Five or seven digits fall through and the paste proceeds as usual.
        var pasted = new string(((string)e.DataObject.GetData(DataFormats.Text)).Where(char.IsDigit).ToArray());
        if (pasted.Length != 6) return;

        e.CancelCommand();
        for (var i = 0; i < _digitBoxes.Length; i++)
            _digitBoxes[i].Text = pasted[i].ToString();

        _digitBoxes[^1].Focus();
        UpdateCode();
    }

    private void UpdateCode()
    {
        ViewModel.Code = string.Concat(_digitBoxes.Select(box => box.Text));
    }
}
