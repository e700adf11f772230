/*
 * Code-behind for a user control that exposes one bindable command, StartCommand, kept in a
 * dependency property so a parent view can supply it by binding.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace DravaFen.Features.OneTimePresentations
{
    public partial class OneTimeVideoInput : UserControl
    {
        public OneTimeVideoInput()
        {
            InitializeComponent();
        }

        /// <summary>
        /// No default metadata is given, so StartCommand is null until a binding or setter assigns
        /// it.
        /// </summary>
        public static readonly DependencyProperty StartCommandProperty =
            DependencyProperty.Register(nameof(StartCommand), typeof(ICommand), typeof(OneTimeVideoInput));

        public ICommand StartCommand
        {
            get => (ICommand)GetValue(StartCommandProperty);
            set => SetValue(StartCommandProperty, value);
        }
    }
}
