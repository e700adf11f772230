/*
 * Wraps one channel's preview as a grid tile. It builds a SnapItem holding a Preview control on
 * the dispatcher thread, keeps the tile title in step with the channel name, and tracks the tile's
 * position as a Rect. GridPosition and Id take part in JSON settings, while the UI objects are
 * ignored. ApplySettingsAsync maps a saved Rect back onto grid row, column and spans.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Ioc;
using SoldeNia.WPF.Infrastructure.Settings;
using SoldeNia.WPF.Shared.Abstractions;
using SoldeNia.WPF.Shared.Dispatch;
using SoldeNia.WPF.Shared.Unsorted;
using DravaFen.Features.Channels;
using SymeBex.FenreRia.Controls;
using SymeBex.FenreRia.ViewModels;
using SymeBex.SubCUI.Controls;
using System;
using System.Reflection;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DravaFen.Features.Grid
{
    [Obfuscation(Exclude = true)]
    public class SnapPreviewVM : ObservableObject, ISetting, IId
    {
        private Rect gridPosition;
        private SnapItem snapItem;

        /// <summary>
        /// Used by JSON deserialization; such instances get only Id and GridPosition, so Preview
        /// and SnapItem stay null.
        /// </summary>
        [JsonConstructor]
        public SnapPreviewVM(int id)
        {
            Id = id;
        }

        [PreferredConstructor]
        public SnapPreviewVM(int id, ChannelNameVM channelNameVM, PreviewVM preview, IDispatcher dispatcher) : this(id)
        {
            Preview = preview;

            // The controls are created inside dispatcher.Invoke. SnapItem is used right after this
            // call, which relies on Invoke returning only once the delegate has run.
            dispatcher.Invoke(() =>
            {
                SnapItem = new SnapItem()
                {
                    BorderBrush = (SolidColorBrush)new BrushConverter().ConvertFromString("#66888888"),
                    BorderThickness = new Thickness(2),
                };

                // This local Preview control shadows the preview parameter; its DataContext is the
                // Preview view model property assigned above.
                Preview preview = new Preview()
                {
                    Title = channelNameVM.ChannelName,
                    HeaderGradientHeight = 30,
                    Margin = new Thickness(0),
                    ShowEnhancementButtons = false,
                    ShowFullscreen = false,
                    DataContext = Preview
                };

                SnapItem.Content = preview;
                channelNameVM.PropertyChanged += (_, e) =>
                {
                    if (e.PropertyName == nameof(ChannelNameVM.ChannelName))
                    {
                        preview.Title = channelNameVM.ChannelName;
                    }
                };

            });

            // Moving or resizing the tile reports a new Rect, which goes through Set and raises a
            // property change for GridPosition.
            SnapItem.PositionUpdated += (_, e) =>
            {
                GridPosition = e;
            };

            Preview.IsStartedChanged += (s, e) => IsStartedChanged?.Invoke(s, e);
        }

        public event EventHandler<bool?> IsStartedChanged;

        [JsonConverter(typeof(RectJsonConverter))]
        public Rect GridPosition
        {
            get => gridPosition;
            set => Set(ref gridPosition, value);
        }
        [PrimaryKey]
        public int Id { get; set; }

        [JsonIgnore]
        public PreviewVM Preview { get; private set; }

        [JsonIgnore]
        public SnapItem SnapItem
        {
            get => snapItem;
            set => Set(ref snapItem, value);
        }
        public async Task ApplySettingsAsync(object clone)
        {
            // The clone must be a SnapPreviewVM; any other type throws InvalidCastException.
            var cv = (SnapPreviewVM)clone;
            GridPosition = cv.GridPosition;

            // Top becomes the row, Left the column, and Height and Width the spans; the int casts
            // truncate fractions, and spans are clamped to at least 1. Example: Rect (Left 2, Top
            // 1, Width 0, Height 3) gives row 1, column 2, row span 3 and column span 1.
            SnapItem.Row = (int)cv.GridPosition.Top;
            SnapItem.Column = (int)cv.GridPosition.Left;
            SnapItem.RowSpan = Math.Max((int)cv.GridPosition.Height, 1);
            SnapItem.ColumnSpan = Math.Max((int)cv.GridPosition.Width, 1);
        }
    }
}
