/*
 * Lets the user pick an RGB colour through three inputs that mirror each other: sliders, decimal
 * boxes and a hex box. Each change handler copies a valid new value into the other two inputs. The
 * _updating flag makes the change events raised by those copies return early, so the handlers do
 * not feed back into one another. The sliders hold the working value, since both the preview and
 * OK read from them. Reset reloads the default colour, and OK stores SelectedColor and closes with
 * a true result.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;

namespace brimeVel.Client.UI.Settings
{
    public partial class ColorPickerDialog : ThemedWindow
    {
        public Color SelectedColor { get; private set; }
        private Color _defaultColor;
        /// <summary>
        /// True while code is writing to the controls, so that the change handlers fired by those
        /// writes return at once instead of overwriting the value being set.
        /// </summary>
        private bool _updating = false;

        public ColorPickerDialog(string label, Color initial, Color defaultColor)
        {
            InitializeComponent();
            ColourLabel.Text = label;
            _defaultColor = defaultColor;
            // SelectedColor changes again only in OK_Click, so a cancelled dialog still reports
            // the colour it was opened with.
            SelectedColor = initial;
            LoadColor(initial);
        }

        private void LoadColor(Color c)
        {
            _updating = true;
            RSlider.Value = c.R; GSlider.Value = c.G; BSlider.Value = c.B;
            RBox.Text = c.R.ToString();
            GBox.Text = c.G.ToString();
            BBox.Text = c.B.ToString();
            // X2 gives two uppercase hex digits per channel; for example R=255, G=128, B=0 gives
            // "#FF8000".
            HexBox.Text = $"#{c.R:X2}{c.G:X2}{c.B:X2}";
            _updating = false;
            UpdatePreview();
        }

        private void UpdatePreview()
        {
            // Builds the colour from the sliders, so callers must have set the sliders before
            // calling this.
            var c = Color.FromRgb((byte)RSlider.Value, (byte)GSlider.Value, (byte)BSlider.Value);
            PreviewSwatch.Background = new SolidColorBrush(c);
        }

        private void RgbSlider_Changed(object sender, RoutedEventArgs e)
        {
            if (_updating) return;
            _updating = true;
            // The int casts drop any fraction of a slider position; for example 127.6 shows as
            // "127" and "7F".
            RBox.Text = ((int)RSlider.Value).ToString();
            GBox.Text = ((int)GSlider.Value).ToString();
            BBox.Text = ((int)BSlider.Value).ToString();
            HexBox.Text = $"#{(int)RSlider.Value:X2}{(int)GSlider.Value:X2}{(int)BSlider.Value:X2}";
            _updating = false;
            UpdatePreview();
        }

        private void RgbBox_Changed(object sender, RoutedEventArgs e)
        {
            if (_updating) return;
            // All three boxes must parse as 0–255 before anything changes. If one is empty or out
            // of range, such as "300", the other controls keep the last valid colour.
            if (byte.TryParse(RBox.Text, out byte r) && byte.TryParse(GBox.Text, out byte g) && byte.TryParse(BBox.Text, out byte b))
            {
                _updating = true;
                RSlider.Value = r; GSlider.Value = g; BSlider.Value = b;
                HexBox.Text = $"#{r:X2}{g:X2}{b:X2}";
                _updating = false;
                UpdatePreview();
            }
        }

        private void HexBox_TextChanged(object sender, RoutedEventArgs e)
        {
            if (_updating) return;
            string hex = HexBox.Text;
            // Only the exact form "#RRGGBB" is applied, in either letter case; for example
            // "#ff8000" gives 255,128,0. Partial input such as "#F80" is ignored until it is
            // complete.
            if (hex.Length == 7 && hex[0] == '#' && byte.TryParse(hex.Substring(1, 2), System.Globalization.NumberStyles.HexNumber, null, out byte r) && byte.TryParse(hex.Substring(3, 2), System.Globalization.NumberStyles.HexNumber, null, out byte g) && byte.TryParse(hex.Substring(5, 2), System.Globalization.NumberStyles.HexNumber, null, out byte b))
            {
                _updating = true;
                RSlider.Value = r; GSlider.Value = g; BSlider.Value = b;
                RBox.Text = r.ToString(); GBox.Text = g.ToString(); BBox.Text = b.ToString();
                _updating = false;
                UpdatePreview();
            }
        }

        private void Reset_Click(object sender, RoutedEventArgs e) => LoadColor(_defaultColor);

        private void OK_Click(object sender, RoutedEventArgs e)
        {
            // Reads the sliders rather than the boxes, so unparsed text left in a box has no
            // effect on the result.
            SelectedColor = Color.FromRgb((byte)RSlider.Value, (byte)GSlider.Value, (byte)BSlider.Value);
            DialogResult = true;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
    }
}
