// Stand-in for Xceed.Wpf.Toolkit.ColorPicker of the Extended WPF Toolkit, which the package registry
// here does not serve: a text box in which the colour is typed as #RRGGBB, #AARRGGBB or a colour name.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;

[assembly: XmlnsDefinition("http://schemas.xceed.com/wpf/xaml/toolkit", "Xceed.Wpf.Toolkit")]

namespace Xceed.Wpf.Toolkit
{
    public class ColorPicker : TextBox
    {
        public static readonly DependencyProperty SelectedColorProperty = DependencyProperty.Register(
            "SelectedColor", typeof(Color?), typeof(ColorPicker), new PropertyMetadata(null, OnSelectedColorChanged));

        public static readonly RoutedEvent SelectedColorChangedEvent = EventManager.RegisterRoutedEvent(
            "SelectedColorChanged", RoutingStrategy.Bubble, typeof(RoutedPropertyChangedEventHandler<Color?>), typeof(ColorPicker));

        public Color? SelectedColor
        {
            get { return (Color?)GetValue(SelectedColorProperty); }
            set { SetValue(SelectedColorProperty, value); }
        }

        public event RoutedPropertyChangedEventHandler<Color?> SelectedColorChanged
        {
            add { AddHandler(SelectedColorChangedEvent, value); }
            remove { RemoveHandler(SelectedColorChangedEvent, value); }
        }

        private static void OnSelectedColorChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ColorPicker picker = (ColorPicker)d;
            Color? newColor = (Color?)e.NewValue;
            // Text that already names the colour, such as one being typed, stays as it is.
            if (ParseColor(picker.Text) != newColor)
            {
                picker.Text = newColor.HasValue ? newColor.Value.ToString() : "";
            }
            picker.RaiseEvent(new RoutedPropertyChangedEventArgs<Color?>((Color?)e.OldValue, newColor, SelectedColorChangedEvent));
        }

        protected override void OnTextChanged(TextChangedEventArgs e)
        {
            base.OnTextChanged(e);
            // Text that is no colour leaves the selected colour as it was.
            Color? typedColor = ParseColor(Text);
            if (typedColor.HasValue)
            {
                SelectedColor = typedColor;
            }
        }

        private static Color? ParseColor(string text)
        {
            try
            {
                return ColorConverter.ConvertFromString(text) as Color?;
            }
            catch (Exception)
            {
                // Half-typed text such as "#" or "#12" fails in several ways; none of it is a colour.
                return null;
            }
        }
    }
}
