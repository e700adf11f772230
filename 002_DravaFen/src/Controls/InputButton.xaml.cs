/*
 * Code-behind for an input button control; the constructor attaches its DataContextChanged handler
 * before InitializeComponent, so the handler also sees a data context assigned while the XAML
 * loads.
 */
using System.Windows;
using System.Windows.Controls;
using SymeBex.Extensions;
using SymeBex.FenreRia.Interfaces;

namespace DravaFen.Controls
{
    public partial class InputButton : UserControl
    {
        public InputButton()
        {
            DataContextChanged += InputButton_DataContextChanged;
            InitializeComponent();
        }

        private void InputButton_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
        }

        private void InputButton_FrameGrabTaken(object sender, string file)
        {
        }
    }
}
