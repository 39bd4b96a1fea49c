/*
 * Six-box code entry, one character per box, that keeps its boxes and the bindable Code string in
 * step. Typed input is filtered, uppercased, moves focus forward and rebuilds Code. Setting Code
 * from outside normalizes it and rewrites the boxes. The _settingFromCode flag marks writes the
 * control makes itself, so TextChanged ignores them. Boxes are collected and wired only on Loaded
 * and unwired on Unloaded, so before loading the array is empty and the box methods do nothing.
 */
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SysaVan.Booth.ViewModels;

namespace SysaVan.Booth.Views.Controls;

public partial class OtpInput : UserControl
{
    private const int BoxCount = 6;
    /// <summary>
    /// True while the control writes box text itself. OnBoxTextChanged then skips uppercasing,
    /// focus moves and Code rebuilds.
    /// </summary>
    private bool _settingFromCode;
    private TextBox[] _boxes = Array.Empty<TextBox>();

    public static readonly DependencyProperty CodeProperty =
        DependencyProperty.Register(
            nameof(Code),
            typeof(string),
            typeof(OtpInput),
            new FrameworkPropertyMetadata(
                string.Empty,
                FrameworkPropertyMetadataOptions.BindsTwoWayByDefault | FrameworkPropertyMetadataOptions.Journal,
                OnCodeChanged));

    public static readonly DependencyProperty IsErrorProperty =
        DependencyProperty.Register(
            nameof(IsError),
            typeof(bool),
            typeof(OtpInput),
            new PropertyMetadata(false, OnIsErrorChanged));

    public OtpInput()
    {
        InitializeComponent();
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    public string Code
    {
        get => (string)GetValue(CodeProperty);
        set => SetValue(CodeProperty, value);
    }

    public bool IsError
    {
        get => (bool)GetValue(IsErrorProperty);
        set => SetValue(IsErrorProperty, value);
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // The box references are taken on Loaded rather than in the constructor. A Code set before
        // loading is applied by the sync call below.
        _boxes = new[] { Box0, Box1, Box2, Box3, Box4, Box5 };
        foreach (var box in _boxes)
        {
            box.PreviewTextInput += OnPreviewTextInput;
            box.TextChanged += OnBoxTextChanged;
            box.PreviewKeyDown += OnPreviewKeyDown;
            box.GotFocus += OnBoxGotFocus;
            DataObject.AddPastingHandler(box, OnPaste);
        }

        SyncBoxesFromCode(Code);
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        foreach (var box in _boxes)
        {
            box.PreviewTextInput -= OnPreviewTextInput;
            box.TextChanged -= OnBoxTextChanged;
            box.PreviewKeyDown -= OnPreviewKeyDown;
            box.GotFocus -= OnBoxGotFocus;
            DataObject.RemovePastingHandler(box, OnPaste);
        }

        _boxes = Array.Empty<TextBox>();
    }

    /// <summary>
    /// Focuses the first empty box, or the last box when all are filled. Does nothing before the
    /// control has loaded.
    /// </summary>
    public void FocusFirstEmpty()
    {
        if (_boxes.Length == 0)
        {
            return;
        }

        for (var i = 0; i < _boxes.Length; i++)
        {
            if (string.IsNullOrEmpty(_boxes[i].Text))
            {
                _boxes[i].Focus();
                _boxes[i].SelectAll();
                return;
            }
        }

        var last = _boxes[^1];
        last.Focus();
        last.SelectAll();
    }

    /// <summary>
    /// Marking the event handled blocks the whole input if any one of its characters is disallowed,
    /// so no box receives a partial mix.
    /// </summary>
    private void OnPreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        if (string.IsNullOrEmpty(e.Text))
        {
            return;
        }

        foreach (var ch in e.Text)
        {
            if (!PairingViewModel.IsAllowedChar(ch))
            {
                e.Handled = true;
                return;
            }
        }
    }

    private void OnBoxTextChanged(object sender, TextChangedEventArgs e)
    {
        if (_settingFromCode || sender is not TextBox box)
        {
            return;
        }

        // Keeps only the first character, uppercased: "a" becomes "A" and "Ab" becomes "A". The
        // rewrite runs under the flag so it does not recurse, and the caret moves past the kept
        // character.
        var text = box.Text ?? string.Empty;
        if (!string.IsNullOrEmpty(text))
        {
            var upper = char.ToUpperInvariant(text[0]).ToString();
            if (text != upper)
            {
                _settingFromCode = true;
                try
                {
                    box.Text = upper;
                }
                finally
                {
                    _settingFromCode = false;
                }

                box.CaretIndex = upper.Length;
            }
        }

        // A filled box hands focus to the next box. The last box keeps focus, and a box that was
        // just emptied does not move focus.
        var index = Array.IndexOf(_boxes, box);
        if (!string.IsNullOrEmpty(box.Text) && index >= 0 && index < _boxes.Length - 1)
        {
            var next = _boxes[index + 1];
            next.Focus();
            next.SelectAll();
        }

        UpdateCodeFromBoxes();
    }

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (sender is not TextBox box)
        {
            return;
        }

        var index = Array.IndexOf(_boxes, box);
        if (index < 0)
        {
            return;
        }

        switch (e.Key)
        {
            // Backspace in an empty box clears and focuses the previous box, and handling the key
            // stops a second deletion there. In a filled box the key falls through, and the
            // default edit empties that box.
            case Key.Back:
                if (string.IsNullOrEmpty(box.Text) && index > 0)
                {
                    var prev = _boxes[index - 1];
                    prev.Text = string.Empty;
                    prev.Focus();
                    e.Handled = true;
                }

                break;
            case Key.Left:
                if (index > 0)
                {
                    _boxes[index - 1].Focus();
                    _boxes[index - 1].SelectAll();
                    e.Handled = true;
                }

                break;
            case Key.Right:
                if (index < _boxes.Length - 1)
                {
                    _boxes[index + 1].Focus();
                    _boxes[index + 1].SelectAll();
                    e.Handled = true;
                }

                break;
            case Key.Home:
                _boxes[0].Focus();
                _boxes[0].SelectAll();
                e.Handled = true;
                break;
            case Key.End:
                _boxes[^1].Focus();
                _boxes[^1].SelectAll();
                e.Handled = true;
                break;
        }
    }

    private void OnBoxGotFocus(object sender, RoutedEventArgs e)
    {
        if (sender is TextBox box)
        {
            box.SelectAll();
        }
    }

    /// <summary>
    /// Non-text pastes fall through to the default behavior. For text, the default paste is
    /// cancelled, and the normalized characters are spread across the boxes from the pasted-into
    /// box. Characters past the last box are dropped, and later boxes that are not reached keep
    /// their text.
    /// </summary>
    private void OnPaste(object sender, DataObjectPastingEventArgs e)
    {
        if (!e.SourceDataObject.GetDataPresent(DataFormats.UnicodeText))
        {
            return;
        }

        var raw = e.SourceDataObject.GetData(DataFormats.UnicodeText) as string ?? string.Empty;
        var filtered = PairingViewModel.NormalizeCode(raw);
        e.CancelCommand();

        var startIndex = sender is TextBox senderBox
            ? Math.Max(0, Array.IndexOf(_boxes, senderBox))
            : 0;

        // Pasting into the last box restarts at box 0 when there is something to paste and either
        // box 0 is empty or more than one character arrived. A single character pasted there with
        // box 0 filled stays in the last box.
        if (startIndex == _boxes.Length - 1 && filtered.Length > 0
            && (string.IsNullOrEmpty(_boxes[0].Text) || filtered.Length > 1))
        {
            startIndex = 0;
        }

        ReplaceBoxesStartingAt(startIndex, filtered);
        UpdateCodeFromBoxes();

        // Focus goes one past the last filled box, capped at the last box. Example: three
        // characters pasted from box 0 fill boxes 0 to 2 and focus box 3. With nothing to paste,
        // focus stays on the start box.
        var lastFilledIndex = Math.Min(_boxes.Length - 1, startIndex + Math.Max(filtered.Length - 1, 0));
        var focusIndex = Math.Min(_boxes.Length - 1, lastFilledIndex + (filtered.Length > 0 ? 1 : 0));
        _boxes[focusIndex].Focus();
        _boxes[focusIndex].SelectAll();
    }

    /// <summary>
    /// The writes run under the flag, so the per-box TextChanged logic does not advance focus or
    /// rebuild Code for each character. The caller rebuilds Code once afterward.
    /// </summary>
    private void ReplaceBoxesStartingAt(int startIndex, string filtered)
    {
        _settingFromCode = true;
        try
        {
            for (var i = 0; i < filtered.Length && startIndex + i < _boxes.Length; i++)
            {
                _boxes[startIndex + i].Text = filtered[i].ToString();
            }
        }
        finally
        {
            _settingFromCode = false;
        }
    }

    /// <summary>
    /// Concatenates the first character of each non-empty box and skips empty ones, so boxes A,
    /// empty, C give "AC". Code is assigned only when it differs, which avoids a redundant change
    /// callback.
    /// </summary>
    private void UpdateCodeFromBoxes()
    {
        var sb = new StringBuilder(BoxCount);
        foreach (var box in _boxes)
        {
            if (!string.IsNullOrEmpty(box.Text))
            {
                sb.Append(char.ToUpperInvariant(box.Text[0]));
            }
        }

        var next = sb.ToString();
        if (!string.Equals(Code, next, StringComparison.Ordinal))
        {
            Code = next;
        }
    }

    private static void OnCodeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is OtpInput control)
        {
            var newValue = e.NewValue as string ?? string.Empty;
            control.SyncBoxesFromCode(newValue);
        }
    }

    /// <summary>
    /// Writes the normalized code one character per box and clears the remaining boxes, touching
    /// only boxes whose text differs. The flag keeps these writes from feeding back into Code.
    /// </summary>
    private void SyncBoxesFromCode(string newValue)
    {
        if (_boxes.Length == 0)
        {
            return;
        }

        var normalized = PairingViewModel.NormalizeCode(newValue);

        _settingFromCode = true;
        try
        {
            for (var i = 0; i < _boxes.Length; i++)
            {
                var expected = i < normalized.Length ? normalized[i].ToString() : string.Empty;
                if (!string.Equals(_boxes[i].Text, expected, StringComparison.Ordinal))
                {
                    _boxes[i].Text = expected;
                }
            }
        }
        finally
        {
            _settingFromCode = false;
        }
    }

    /// <summary>
    /// Sets the Tag of each currently loaded box to "error" or null. With no boxes loaded, the loop
    /// does nothing.
    /// </summary>
    private static void OnIsErrorChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is OtpInput control)
        {
            var isError = (bool)e.NewValue;
            foreach (var box in control._boxes)
            {
                box.Tag = isError ? "error" : null;
            }
        }
    }
}
