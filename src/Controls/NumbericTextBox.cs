/*
 * A text box that accepts only digits, a leading minus sign and, when Precision is above zero, a
 * single decimal point. When it loses focus it parses the text in invariant culture, rounds it to
 * Precision places, clamps it between MinValue and MaxValue and writes it back. The three limits
 * are dependency properties, so they can be bound or styled. Because they are read only when focus
 * is lost, changing them does not reformat text already shown.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace CyviRio.Controls
{
    public class NumbericTextBox : TextBox
    {
        static NumbericTextBox()
        {
            // Makes the plain TextBox style this type's style key, so the control looks like an
            // ordinary TextBox without a theme entry of its own.
            DefaultStyleKeyProperty.OverrideMetadata(
                typeof(NumbericTextBox),
                new FrameworkPropertyMetadata(typeof(TextBox)));
        }

        /// <summary>
        /// Upper bound used by ValidateValue; the default double.MaxValue leaves values effectively
        /// unlimited.
        /// </summary>
        public static readonly DependencyProperty MaxValueProperty =
            DependencyProperty.Register("MaxValue", typeof(double), typeof(NumbericTextBox), new FrameworkPropertyMetadata(double.MaxValue));

        public double MaxValue
        {
            get => (double)GetValue(MaxValueProperty);
            set => SetValue(MaxValueProperty, value);
        }

        public static readonly DependencyProperty MinValueProperty =
            DependencyProperty.Register("MinValue", typeof(double), typeof(NumbericTextBox), new FrameworkPropertyMetadata(double.MinValue));

        public double MinValue
        {
            get => (double)GetValue(MinValueProperty);
            set => SetValue(MinValueProperty, value);
        }

        /// <summary>
        /// Number of decimal places kept and written; the default 0 also makes the input filter
        /// reject the dot.
        /// </summary>
        public static readonly DependencyProperty PrecisionProperty =
            DependencyProperty.Register("Precision", typeof(ushort), typeof(NumbericTextBox), new FrameworkPropertyMetadata((ushort)0));

        public ushort Precision
        {
            get => (ushort)GetValue(PrecisionProperty);
            set => SetValue(PrecisionProperty, value);
        }

        /// <summary>
        /// Input reaches the base class only as a minus sign at the start, a first dot when
        /// decimals are allowed, or text whose first character is a digit. Anything else is marked
        /// handled and dropped, and only the first character is checked.
        /// </summary>
        protected override void OnPreviewTextInput(TextCompositionEventArgs e)
        {
            // A minus is accepted when the box is empty or the caret sits at position 0; for
            // example, typing '-' in front of '12' gives '-12'.
            if (e.Text == "-" && (Text.Length == 0 || SelectionStart == 0))
            {
                base.OnPreviewTextInput(e);
            }
            else if (e.Text == "." && Precision > 0 && !Text.Contains("."))
            {
                base.OnPreviewTextInput(e);
            }
            else if (!char.IsDigit(e.Text, 0))
            {
                e.Handled = true;
            }
            else
                base.OnPreviewTextInput(e);
        }

        /// <summary>
        /// Reformats the text every time focus leaves, before the base focus handling runs.
        /// </summary>
        protected override void OnLostFocus(RoutedEventArgs e)
        {
            ValidateValue();
            base.OnLostFocus(e);
        }

        private void ValidateValue()
        {
            // Text that does not parse, such as "" or "-", is left as it is. Math.Round rounds
            // halves to even, so "2.5" becomes "2" when Precision is 0. With Precision 2 and
            // MaxValue 10, "12.345" becomes "10.00". The dot that the input filter allows is read
            // and written as the decimal mark whatever the culture.
            if (double.TryParse(Text, NumberStyles.Float, CultureInfo.InvariantCulture, out double value))
            {
                if (Precision == 0)
                    value = System.Math.Round(value);
                else
                    value = System.Math.Round(value,Precision);
                // Clamping comes after rounding, so a bound is stored as given and then shortened
                // only by the F format when written.
                if (value > MaxValue)
                    value = MaxValue;
                if (value < MinValue)
                    value = MinValue;

                // The F format pads to exactly Precision decimals; for example, '3' with Precision
                // 2 becomes '3.00'.
                Text = value.ToString(Precision == 0 ? "F0" : $"F{Precision}", CultureInfo.InvariantCulture);
            }
        }
    }
}
