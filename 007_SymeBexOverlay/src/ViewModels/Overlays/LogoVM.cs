/*
 * Shows an image file as an overlay, with a position and a transparency component kept as
 * children. Choosing a file sets LogoPath, which resets the children and scale and then reads the
 * image's pixel size. Scale is a percentage that turns that size into OverlayWidth and
 * OverlayHeight. ToString renders the result as an img element carrying the scaled size and path.
 */
using GalaSoft.MvvmLight.CommandWpf;
using SoldeNia.WPF.Infrastructure.Communication;
using SoldeNia.WPF.Shared.Dispatch;
using SymeBex.Overlay.Attributes;
using SymeBex.Overlay.Enums;
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace SymeBex.Overlay.ViewModels.Overlays
{
    public class LogoVM : BaseOverlayVM
    {
        private string logoPath = string.Empty;
        private string logoName;
        private int scale = 100;
        private RelayCommand openFileCmd;
        private int overlayHeight;
        private int overlayWidth;
        private int width;
        /// <summary>
        /// The image's own pixel size, kept so Scale can be recomputed from it.
        /// </summary>
        private int height;

        public LogoVM(string id, ISettingsService settings, IDispatcher dispatcher) : base(id, settings, dispatcher)
        {
            Components.Add(Position = new PositionVM(SettingsID, settings, dispatcher));
            Components.Add(Transparency = new TransparencyVM(SettingsID, settings, dispatcher));
        }

        public string LogoName { get => logoName; set => Set(ref logoName, value); }

        [Savable]
        [OverlayPropertyType(OverlayPropertyTypes.Logo)]
        public string LogoPath { get => logoPath; set { Set(ref logoPath, value); Reset(); AddLogo(value); } }

        public RelayCommand OpenFileCmd => openFileCmd ?? (openFileCmd = new RelayCommand(() =>
        {
            OpenFileDialog d = new()
            {
                Filter = "Image files (*.png;*.jpeg;*.jpg;*.bmp;*.gif)|*.png;*.jpeg;*.jpg;*.bmp;*.gif"
            };

            if (d.ShowDialog() == DialogResult.OK)
            {
                LogoPath = d.FileName;
            }
        }));

        [OverlayPropertyType(OverlayPropertyTypes.Height)]
        public int OverlayHeight { get => overlayHeight; set => Set(ref overlayHeight, value); }

        [OverlayPropertyType(OverlayPropertyTypes.Width)]
        public int OverlayWidth { get => overlayWidth; set => Set(ref overlayWidth, value); }

        public PositionVM Position { get; }

        [Savable]
        public int Scale
        {
            get => scale;
            set
            {
                if (Set(ref scale, value))
                {
                    var scale = Convert.ToDouble(value) / 100;
                    // A 640x480 image at Scale 50 gives 0.5 * 640 = 320 wide and 240 high.
                    OverlayWidth = (int)Math.Round(scale * width);
                    OverlayHeight = (int)Math.Round(scale * height);
                }
            }
        }

        public TransparencyVM Transparency { get; }

        public bool AddLogo(string path)
        {
            if (path == string.Empty)
            {
                return false;
            }

            if (File.Exists(path))
            {
                // Scale returns to 100 so the overlay size set below matches the image's natural
                // size.
                Scale = 100;
                try
                {
                    using Bitmap image = new(path);
                    width = image.Width;
                    OverlayWidth = width;

                    height = image.Height;
                    OverlayHeight = height;
                }
                catch { }

                LogoName = new FileInfo(path).Name;
                return true;
            }

            return false;
        }

        public override object GetPropertyObject()
        {
            return new { LogoPath, OverlayHeight, OverlayWidth };
        }

        public override void Reset()
        {
            Position.Reset();
            Transparency.Reset();
            Scale = 100;
            base.Reset();
        }

        public override string ToString()
        {
            // Uses the scaled overlay size, not the image's natural size.
            return @"<img show='yes' in='2' out='20' width='" + overlayWidth + @"' height ='" + overlayHeight + @"' scale='fit-ar' path='" + LogoPath + @"'/>";
        }
    }
}
