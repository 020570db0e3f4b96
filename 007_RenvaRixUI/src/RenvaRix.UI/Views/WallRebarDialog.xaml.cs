/*
 * Binds a WallRebarViewModel as the DataContext and redraws the elevation and the section through
 * WallDiagram whenever any view-model property changes or either canvas is resized. On OK it
 * flushes a focused text box's pending value, then closes with DialogResult true.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using RenvaRix.UI.ViewModels;

namespace RenvaRix.UI.Views
{
    /// <summary>Wall rebar settings with the live elevation and section of <see cref="WallDiagram"/>.</summary>
    public partial class WallRebarDialog : Window
    {
        private readonly WallRebarViewModel _vm;

        public WallRebarDialog(WallRebarViewModel vm)
        {
            // InitializeComponent must run first, because the canvases that the handlers below
            // attach to are created by it.
            InitializeComponent();
            DataContext = _vm = vm;
            vm.PropertyChanged += (_, _) => Redraw();
            ElevationCanvas.SizeChanged += (_, _) => Redraw();
            SectionCanvas.SizeChanged += (_, _) => Redraw();
        }

        private void Redraw()
        {
            WallDiagram.DrawElevation(ElevationCanvas, _vm);
            WallDiagram.DrawSection(SectionCanvas, _vm);
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            (Keyboard.FocusedElement as TextBox)?.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();   // a value typed, then Enter
            DialogResult = true;
        }
    }
}
