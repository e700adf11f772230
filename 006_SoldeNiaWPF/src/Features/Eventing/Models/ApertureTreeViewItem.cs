using CommunityToolkit.Mvvm.ComponentModel;
using System.Collections.ObjectModel;
using System.Windows.Media;

namespace SoldeNia.WPF.Features.Eventing.Models
{
    /// <summary>
    /// Represents one possible Aperture value in a severity tree.
    /// </summary>
    public class ApertureTreeViewItem : ObservableObject
    {
        /// <summary>
        /// These fields are written only through SetProperty, so bound views are notified of every
        /// change.
        /// </summary>
        private PathGeometry? icon;
        private bool isChecked;
        private int severity;
        /// <summary>
        /// Assigned through the Value property in the constructor; a null argument is stored as
        /// null, and ToString would then return null.
        /// </summary>
        private string value;

        /// <summary>
        /// Initializes a new instance of the <see cref="ApertureTreeViewItem"/> class.
        /// </summary>
        /// <param name="value">The aperture item name.</param>
        /// <param name="icon">The tree icon geometry.</param>
        /// <param name="severity">The configured severity.</param>
        /// <param name="fields">The aperture field names, if any.</param>
        public ApertureTreeViewItem(string value, PathGeometry icon, int severity = 0, IEnumerable<string>? fields = null)
        {
            this.Value = value;
            this.Icon = icon;
            this.Severity = severity;
            this.Fields = fields ?? Enumerable.Empty<string>();
            // New items always start unchecked.
            this.IsChecked = false;
        }

        /// <summary>
        /// Gets the child tree items.
        /// </summary>
        public ObservableCollection<ApertureTreeViewItem> Children { get; } = [];

        /// <summary>
        /// Gets the aperture field names.
        /// </summary>
        public IEnumerable<string> Fields { get; }

        /// <summary>
        /// Gets or sets the icon geometry displayed in the tree.
        /// </summary>
        public PathGeometry? Icon
        {
            get => this.icon;
            set => this.SetProperty(ref this.icon, value);
        }

        /// <summary>
        /// Gets or sets a value indicating whether the item is checked.
        /// </summary>
        public bool IsChecked
        {
            get => this.isChecked;
            set => this.SetProperty(ref this.isChecked, value);
        }

        /// <summary>
        /// Gets or sets the configured severity.
        /// </summary>
        public int Severity
        {
            get => this.severity;
            set => this.SetProperty(ref this.severity, value);
        }

        /// <summary>
        /// Gets or sets the aperture item name.
        /// </summary>
        public string Value
        {
            get => this.value;
            set => this.SetProperty(ref this.value, value);
        }

        /// <summary>
        /// Returns the aperture item name.
        /// </summary>
        /// <returns>The aperture item name.</returns>
        public override string ToString()
        {
            return this.Value;
        }
    }
}
