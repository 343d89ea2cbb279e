/*
 * Stacks a rounded rectangle and the caller's view in the same Grid cell, so the view sits on top
 * of the shape. Taps go through one recognizer that is added in the constructor.
 */
using System.Windows.Input;
using Xamarin.Forms;

namespace Melderio
{
    /// <summary>
    /// A rounded rectangle, filled and bordered, behind InnerContent. A tap runs Command while the
    /// control is enabled.
    /// </summary>
    public class RoundedBorderControl : ContentView
    {
        readonly Grid grid = new Grid();
        readonly Xamarin.Forms.Shapes.Rectangle border = new Xamarin.Forms.Shapes.Rectangle { RadiusX = 10, RadiusY = 10, StrokeThickness = 1 };

        public View InnerContent
        {
            set
            {
                // Each set clears the grid and adds the border before the view, which keeps the
                // border beneath and leaves only one view. There is no getter.
                grid.Children.Clear();
                grid.Children.Add(border);
                grid.Children.Add(value);
            }
        }

        public Color BorderColor { set => border.Stroke = new SolidColorBrush(value); }

        public Color FillColor { set => border.Fill = new SolidColorBrush(value); }

        public double BorderWidth { set => border.StrokeThickness = value; }

        public ICommand Command { get; set; }

        public RoundedBorderControl()
        {
            Content = grid;

            GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new Command(() =>
                {
                    // Command is read at tap time, so it may be set or replaced after
                    // construction. A disabled control, a null Command or CanExecute returning
                    // false makes the tap do nothing.
                    if (IsEnabled && Command != null && Command.CanExecute(null))
                    {
                        Command.Execute(null);
                    }
                })
            });
        }
    }
}
