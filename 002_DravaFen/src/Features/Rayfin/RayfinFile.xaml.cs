/*
 * Code-behind for a view that exposes a bindable CanChangeRecord flag, which defaults to true. The
 * CLR property only forwards to GetValue and SetValue.
 */
using System.Windows;
using System.Windows.Controls;

namespace DravaFen.Features.Rayfin
{
    public partial class RayfinFile
    {
        /// <summary>
        /// The registered name must equal the wrapper property's name for XAML bindings to resolve.
        /// </summary>
        public static readonly DependencyProperty CanChangeRecordProperty = DependencyProperty.Register(
            "CanChangeRecord",
            typeof(bool),
            typeof(RayfinFile),
            new PropertyMetadata(true));

        public RayfinFile()
        {
            InitializeComponent();
        }

        public bool CanChangeRecord
        {
            get => (bool)GetValue(CanChangeRecordProperty);
            set => SetValue(CanChangeRecordProperty, value);
        }
    }
}
