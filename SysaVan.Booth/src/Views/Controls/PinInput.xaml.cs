using System;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace SysaVan.Booth.Views.Controls
{
    /// <summary>
    /// 4-digit PIN entry: four single-digit boxes bound to the <see cref="Pin"/>
    /// dependency property (TwoWay by default).
    ///
    /// Behaviour:
    /// - Typing a digit advances focus to the next box; Backspace in an empty
    ///   box clears the previous one and moves there.
    /// - Non-digit input is rejected.
    /// - Paste into any box normalizes the pasted text and fills the boxes
    ///   from the first one.
    /// - Left/Right move focus between boxes; Home/End jump to the first/last.
    /// - Each digit box selects its whole content on focus so typing replaces
    ///   instead of appending (see <see cref="OnBoxGotFocus"/>).
    /// </summary>
    public partial class PinInput : UserControl
    {
        /// <summary>
        /// Journal lets navigation keep the value; two-way binding makes edits flow back to the
        /// bound source.
        /// </summary>
        public static readonly DependencyProperty PinProperty =
            DependencyProperty.Register(
                nameof(Pin), typeof(string), typeof(PinInput),
                new FrameworkPropertyMetadata(
                    string.Empty,
                    FrameworkPropertyMetadataOptions.BindsTwoWayByDefault
                    | FrameworkPropertyMetadataOptions.Journal,
                    OnPinChanged));

        public string Pin
        {
            get => (string)GetValue(PinProperty);
            set => SetValue(PinProperty, value);
        }

        private const int BoxCount = 4;

        // The digit boxes, gathered in OnLoaded and released in OnUnloaded.
        private TextBox[] _boxes = Array.Empty<TextBox>();

        /// <summary>
        /// True while the control is writing the boxes itself (Pin sync,
        /// pastes); keeps the box handlers from echoing changes back.
        /// </summary>
        private bool _settingFromPin;

        public PinInput()
        {
            InitializeComponent();
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
        }

        /// <summary>True for ASCII <c>0</c>–<c>9</c>.</summary>
        public static bool IsDigit(char c) => c is >= '0' and <= '9';

        /// <summary>The ASCII digits of <paramref name="text"/>, at most four; anything else is dropped.</summary>
        public static string NormalizePin(string? text) =>
            new((text ?? string.Empty).Where(IsDigit).Take(BoxCount).ToArray());

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Loaded can fire more than once; the non-empty array marks that handlers are already
            // attached.
            if (_boxes.Length != 0)
                return;

            _boxes = new[] { Box0, Box1, Box2, Box3 };

            foreach (var box in _boxes)
            {
                box.PreviewTextInput += OnPreviewTextInput;
                box.TextChanged += OnBoxTextChanged;
                box.PreviewKeyDown += OnPreviewKeyDown;
                box.GotFocus += OnBoxGotFocus;
                DataObject.AddPastingHandler(box, OnPaste);
            }

            // Applies any Pin set before load, when SyncBoxesFromPin returned early.
            SyncBoxesFromPin(Pin);
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            if (_boxes.Length == 0)
                return;

            foreach (var box in _boxes)
            {
                box.PreviewTextInput -= OnPreviewTextInput;
                box.TextChanged -= OnBoxTextChanged;
                box.PreviewKeyDown -= OnPreviewKeyDown;
                box.GotFocus -= OnBoxGotFocus;
                DataObject.RemovePastingHandler(box, OnPaste);
            }

            // Empty array marks the control as unloaded so a later Loaded re-attaches handlers.
            _boxes = Array.Empty<TextBox>();
        }

        private void OnPreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Drop anything non-numeric before it reaches the text box.
            if (string.IsNullOrEmpty(e.Text))
                return;

            foreach (var c in e.Text)
            {
                // One non-digit rejects the whole composition, not just that character.
                if (!IsDigit(c))
                {
                    e.Handled = true;
                    return;
                }
            }
        }

        private void OnBoxTextChanged(object sender, TextChangedEventArgs e)
        {
            // Skips the control's own writes, so syncing from Pin neither moves focus nor writes
            // Pin back.
            if (_settingFromPin || sender is not TextBox box)
                return;

            var index = Array.IndexOf(_boxes, box);

            // Only a non-empty box advances, and the last box keeps focus.
            if (!string.IsNullOrEmpty(box.Text) && index >= 0 && index < _boxes.Length - 1)
            {
                var next = _boxes[index + 1];
                next.Focus();
                next.SelectAll();
            }

            UpdatePinFromBoxes();
        }

        private void OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (sender is not TextBox box)
                return;

            var index = Array.IndexOf(_boxes, box);
            if (index < 0)
                return;

            switch (e.Key)
            {
                case Key.Back when string.IsNullOrEmpty(box.Text) && index > 0:
                    // Backspace in an empty box clears the previous one and moves
                    // there; Backspace inside a box keeps the box's own behaviour.
                    var previous = _boxes[index - 1];
                    // This raises TextChanged, which updates Pin; focus does not advance because
                    // the box is empty.
                    previous.Text = string.Empty;
                    previous.Focus();
                    e.Handled = true;
                    break;

                case Key.Left when index > 0:
                    _boxes[index - 1].Focus();
                    _boxes[index - 1].SelectAll();
                    e.Handled = true;
                    break;

                case Key.Right when index < _boxes.Length - 1:
                    _boxes[index + 1].Focus();
                    _boxes[index + 1].SelectAll();
                    e.Handled = true;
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

        /// <summary>
        /// Selects the whole content of a box when it gets focus, so typing
        /// replaces the digit instead of appending.
        /// </summary>
        private void OnBoxGotFocus(object sender, RoutedEventArgs e)
        {
            if (sender is TextBox box)
                box.SelectAll();
        }

        private void OnPaste(object sender, DataObjectPastingEventArgs e)
        {
            // Non-text pastes fall through to the default paste, which MaxLength 1 and
            // PreviewTextInput still limit.
            if (!e.SourceDataObject.GetDataPresent(DataFormats.UnicodeText))
                return;

            var filtered = NormalizePin((string)e.SourceDataObject.GetData(DataFormats.UnicodeText));

            // The pasted value replaces all four boxes, starting at the first
            // one; a shorter value leaves the remaining boxes empty.
            e.CancelCommand();
            ReplaceBoxesStartingAt(0, filtered);
            UpdatePinFromBoxes();

            // Focus the box after the pasted run, or the last box when full.
            var focusIndex = Math.Min(BoxCount - 1, filtered.Length);
            _boxes[focusIndex].Focus();
            _boxes[focusIndex].SelectAll();
        }

        /// <summary>
        /// Sets the box texts from <paramref name="filtered"/> starting at box
        /// <paramref name="startIndex"/>. The boxes from
        /// <paramref name="startIndex"/> onward are always cleared, so a short
        /// (or empty) value wipes whatever was there. The
        /// <see cref="_settingFromPin"/> guard suppresses the echo; the caller
        /// pushes the result onto Pin with <see cref="UpdatePinFromBoxes"/>
        /// afterwards.
        /// </summary>
        private void ReplaceBoxesStartingAt(int startIndex, string filtered)
        {
            _settingFromPin = true;
            try
            {
                // All boxes are cleared before writing, so a shorter paste leaves none of the old
                // digits.
                for (var i = startIndex; i < _boxes.Length; i++)
                    _boxes[i].Text = string.Empty;

                // Extra characters beyond the last box are dropped.
                for (var i = 0; i < filtered.Length && startIndex + i < _boxes.Length; i++)
                    _boxes[startIndex + i].Text = filtered[i].ToString();
            }
            finally
            {
                _settingFromPin = false;
            }
        }

        private void UpdatePinFromBoxes()
        {
            var value = new StringBuilder(BoxCount);

            foreach (var box in _boxes)
            {
                // Empty boxes are skipped, so a gap closes up: digits in boxes 0 and 2 give a
                // two-digit Pin.
                if (!string.IsNullOrEmpty(box.Text) && IsDigit(box.Text[0]))
                    value.Append(box.Text[0]);
            }

            var newPin = value.ToString();

            // Writing only on change avoids a redundant OnPinChanged round trip.
            if (!string.Equals(Pin, newPin, StringComparison.Ordinal))
                Pin = newPin;
        }

        private static void OnPinChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is PinInput pinInput)
            {
                // A null Pin is treated as empty, clearing all boxes.
                var newValue = e.NewValue as string ?? string.Empty;
                pinInput.SyncBoxesFromPin(newValue);
            }
        }

        // Pin can be set before the boxes are gathered; those calls return
        // early and OnLoaded picks the value up from the Pin property.
        private void SyncBoxesFromPin(string newValue)
        {
            if (_boxes.Length == 0)
                return; // OnLoaded syncs once the boxes exist.

            var filtered = NormalizePin(newValue);

            _settingFromPin = true;
            try
            {
                for (var i = 0; i < _boxes.Length; i++)
                {
                    var charAt = i < filtered.Length ? filtered[i].ToString() : string.Empty;

                    // Unchanged boxes are left alone so their caret and selection stay put.
                    if (!string.Equals(_boxes[i].Text, charAt, StringComparison.Ordinal))
                        _boxes[i].Text = charAt;
                }
            }
            finally
            {
                _settingFromPin = false;
            }
        }
    }
}
