/*
 * Code-behind for the options page. It shows sample gesture strokes and label swatches whose
 * colors and widths follow view-model properties, and edits those properties through sliders, a
 * shared color-picker popup and a hotkey box. The constructor fills the two path previews once.
 * OnRefresh subscribes the controls to the view model and hands every subscription and slider
 * handler to the supplied callback for later disposal. A clicked swatch stores its target property
 * in the picker's Tag, and the picker's ColorChanged handler writes back into whatever property
 * that Tag holds.
 */
#region

using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using App;
using ColorPicker;
using PInvoke;
using Recognition;
using DortaRa.CGMath;
using DortaRa.I18N;
using DortaRa.RxEx;
using DortaRa.StdEx;

#endregion

namespace DortaRa.WGApp.Views
{
    /// <summary>
    ///     Interaction logic for OptionsPageView.xaml
    /// </summary>
    internal partial class OptionsPageView : VmUserControl<OptionsPageViewModel>
    {
        /// <summary>
        /// Pairs a language code with its display text for the language list.
        /// </summary>
        public record LangItem(string LanguageCode, string Description);

        /// <summary>
        /// Fixed zig-zag sample stroke used only to fill the two path previews; it is smoothed
        /// once in the constructor.
        /// </summary>
        private static List<Vec2> pts = new()
        {
            (70, 50), (100, 70), (100, 10), (20, 70), (20, 10), (50, 30)
        };

        /// <summary>
        /// One entry per resource name, plus one extra entry placed first. Each description is
        /// looked up under the key Lang_ followed by the code.
        /// </summary>
        public LangItem[] Langs { get; } = AppEnvironment.GetResourceNames(global::Resources.StringTable.Text208()).Prepend(global::Resources.StringTable.Text211())
            .Select(l => new LangItem(l, LangDict.Shared.Get($"Lang_{l}")))
            .ToArray();

        public OptionsPageView()
        {
            InitializeComponent();

            // The smoothed points are copied into both previews inside this block, so the pooled
            // result can be disposed when it ends.
            using (var smoothed = PolylineUtil.ChaikinSmoothing(pts, 0.5, 4))
            {
                foreach (var pt in smoothed)
                {
                    pathRecognized.Add(pt.X, pt.Y);
                    pathUnRecognized.Add(pt.X, pt.Y);
                }

                pathRecognized.Update();
                pathUnRecognized.Update();

                // Writes the picked color into whichever property showColorPicker last placed in
                // Tag. With no such property in Tag, the change is ignored. Rgba takes R, G, B, A,
                // while the WPF color is built with A first.
                colorPicker.ColorChanged += (sender, args) =>
                {
                    var col = colorPicker.SelectedColor;
                    if (colorPicker.Tag is RxProp<Rgba> prop) prop.Value = new Rgba(col.R, col.G, col.B, col.A);
                };

                // Slider values are truncated to whole numbers, e.g. 7.8 becomes 7.
                slStrokeMinMove.ValueChanged += (sender, args) => { Vm.StrokeMinMove.Value = (int)args.NewValue; };
            }
        }

        protected override void OnRefresh(Action<IDisposable> d)
        {
            (sliderPathThick.Minimum, sliderPathThick.Maximum) = Vm.LineWidthRange;
            // Both previews always share one line width.
            d(Vm.PathLineWidthDouble.Subscribe(v => { pathRecognized.LineWidth = pathUnRecognized.LineWidth = v; }));

            d(Vm.PathColorNormal.Subscribe(c => { pathUnRecognized.MainColor = c.ToColor(); }));
            d(Vm.PathColorRecognized.Subscribe(c => { pathRecognized.MainColor = c.ToColor(); }));
            // The swatch backgrounds are cast to SolidColorBrush and their Color is changed in
            // place rather than the brush being replaced.
            d(Vm.LabelColorNormal.Subscribe(c => { ((SolidColorBrush)LabelNormal.Bg.Background).Color = c.ToColor(); }));
            d(Vm.LabelColorExecuted.Subscribe(c => { ((SolidColorBrush)LabelExecuted.Bg.Background).Color = c.ToColor(); }));
            // The slider range was set at the top of this method, so the pushed width is coerced
            // against the current bounds.
            d(Vm.PathLineWidth.Subscribe(v => { sliderPathThick.Value = v; }));
            d(Vm.GestureNamePos.Subscribe(v => { sliderGestureName.Value = v; }));
            // The disposable below detaches these when the refresh's subscriptions are disposed,
            // keeping one pair of handlers attached per refresh.
            sliderPathThick.ValueChanged += SliderPathThickOnValueChanged;
            sliderGestureName.ValueChanged += SliderGestureNamePos_OnValueChanged;
            d(Disposable.Create(() =>
            {
                sliderPathThick.ValueChanged -= SliderPathThickOnValueChanged;
                sliderGestureName.ValueChanged -= SliderGestureNamePos_OnValueChanged;
            }));

            d(Vm.StartDragTimeoutStr.Subscribe(s => { tbStartTimeout.Text = s; }));
            d(Vm.PauseResumeHotkey.Subscribe(updateTxtHotkey));
            // Keeps the slider and its text in step with the view model. Setting the slider raises
            // ValueChanged, which may write the same integer back.
            d(Vm.StrokeMinMove.Subscribe(v =>
            {
                slStrokeMinMove.Value = v;
                tbStrokeMinMove.Text = v.ToString();
            }));
        }

        /// <summary>
        /// Turns a stored hotkey string into display text. The string is parsed into a pooled key
        /// list, and a parse exception leaves that list empty. A formatted result whose Key is 0
        /// shows as an empty box.
        /// </summary>
        private void updateTxtHotkey(string? code)
        {
            using var keys = ListPool<InputSender.KeyInput>.Shared.Rent();
            try
            {
                InputSender.Parse(code, keys.List, false, false);
            }
            catch (Exception e)
            {
                keys.Clear();
            }

            var hotkeyCode = HotkeyFormatter.FromKeys(keys.List);
            if (hotkeyCode.Key == 0)
                txtHotkey.Text = "";
            else
                txtHotkey.Text = hotkeyCode.ToString();
        }

        private void ckAutoStart_Checked(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Pressing the slider shows the sample label before any value changes.
        /// </summary>
        private void SliderGestureNamePos_OnPreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            showGestureName();
        }

        private void showGestureName()
        {
            var overlay = OverlayWindow.Instance;
            // Setting the position places the label on the monitor under the cursor.
            overlay.GestureNamePos = Vm.GestureNamePos.Value;
            overlay.ShowGestureToast("ABC", 100, 250, true);
        }

        private void SliderPathThickOnValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Rounds to two decimals, e.g. 1.23456 becomes 123.456, then 123, then 1.23.
            Vm.PathLineWidth.Value = (float)(Math.Round(e.NewValue * 100d) / 100d);
        }

        private void SliderGestureNamePos_OnValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Uses the same two-decimal rounding, then shows the sample label at the new position.
            Vm.GestureNamePos.Value = (float)(Math.Round(e.NewValue * 100d) / 100d);
            showGestureName();
        }

        private void PathRecognized_OnMouseDown(object sender, MouseButtonEventArgs e)
        {
        }

        /// <summary>
        /// Shared by the four swatch handlers. It anchors the popup on the clicked element, binds
        /// the picker to prop, loads prop's color and opens the popup. The event is marked handled
        /// so ancestors do not also process it.
        /// </summary>
        private void showColorPicker(object o, MouseButtonEventArgs e, RxProp<Rgba> prop)
        {
            colorPickerPop.PlacementTarget = (UIElement)o;
            // Tag is set before SelectedColor, so a ColorChanged raised by loading the color
            // writes to the property being edited.
            colorPicker.Tag = prop;
            var col = prop.Value;
            colorPicker.SelectedColor = System.Windows.Media.Color.FromArgb(col.A, col.R, col.G, col.B);
            colorPickerPop.IsOpen = true;
            e.Handled = true;
        }

        private void PathRecognized_OnMouseUp(object o, MouseButtonEventArgs e)
        {
            showColorPicker(o, e, Vm.PathColorRecognized);
        }

        private void PathUnRecognized_OnMouseUp(object o, MouseButtonEventArgs e)
        {
            showColorPicker(o, e, Vm.PathColorNormal);
        }

        private void LabelNormal_OnMouseUp(object o, MouseButtonEventArgs e)
        {
            showColorPicker(o, e, Vm.LabelColorNormal);
        }

        private void LabelExecuted_OnMouseUp(object o, MouseButtonEventArgs e)
        {
            showColorPicker(o, e, Vm.LabelColorExecuted);
        }

        private void Grid_OnMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Clicking empty page space moves focus to the grid, away from the text boxes.
            grid.Focus();
        }

        private void HotKeyXDown(object sender, MouseButtonEventArgs e)
        {
            // Clearing the property also empties the hotkey box through the OnRefresh
            // subscription.
            Vm.PauseResumeHotkey.Value = "";
        }

        private void HotkeyTextBoxBehavior_OnKeysChanged(object? sender, List<(Keys, bool)> keys)
        {
            // Captured keys are converted to the stored string form, which updateTxtHotkey formats
            // for display.
            Vm.PauseResumeHotkey.Value = InputSender.KeysByKeyList(keys, false, false);
        }

        private void Grid_OnMouseLeave(object sender, MouseEventArgs e)
        {
            // Leaving the page drops focus from the hotkey box, which ends key capture.
            txtHotkey.Blur();
        }

        private void TbHotkey_OnStopped(object? sender, EventArgs e)
        {
            // When capture stops, the box text is rebuilt from the stored hotkey.
            updateTxtHotkey(Vm.PauseResumeHotkey.Value);
        }
    }
}
