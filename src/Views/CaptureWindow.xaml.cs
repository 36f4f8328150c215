/*
 * Lets the user drag out a region of an already captured screenshot and returns it cropped. The
 * screenshot fills a window placed over the virtual desktop, and dragging updates _selection,
 * which drives the outline, the pixel-size label and the dim overlay. On release, a large enough
 * selection is scaled to screenshot pixels by ToPixels, cropped into Result, and the window
 * closes. Escape or a right click close it with Result left null.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Lupa.Views
{
    public partial class CaptureWindow : Window
    {
        /// <summary>
        /// Checked against _selection in Root layout units, not pixels.
        /// </summary>
        private const double MinSize = 8;
        /// <summary>
        /// Set only after a successful crop, so null after closing means cancelled.
        /// </summary>
        public BitmapSource? Result { get; private set; }

        private readonly BitmapSource _shot;
        private readonly Int32Rect _bounds;
        private Rect _selection = Rect.Empty;
        private Point? _start;

        public CaptureWindow(BitmapSource shot, Int32Rect bounds)
        {
            InitializeComponent();
            _shot = shot;
            _bounds = bounds;
            Shot.Source = shot;

            // Placed as soon as the handle exists, and again on Loaded before focusing and drawing
            // the initial full dim.
            SourceInitialized += (_, _) => CoverVirtualScreen();
            Loaded += (_, _) =>
            {
                CoverVirtualScreen();
                Activate();
                Focus();
                UpdateDim();
            };
            SizeChanged += (_, _) => UpdateDim();
        }

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool SetWindowPos(nint hwnd, nint insertAfter,
            int x, int y, int cx, int cy, uint flags);

        private void CoverVirtualScreen()
        {
            // The virtual desktop's top-left can be outside the primary
            // monitor, so place the window topmost and exactly over the
            // whole virtual desktop in physical pixels.
            var hwnd = new WindowInteropHelper(this).Handle;
            SetWindowPos(hwnd, new nint(-1), _bounds.X, _bounds.Y,
                _bounds.Width, _bounds.Height, 0x0040);
        }

        private void UpdateDim()
        {
            // The overlay covers all of Root, and once a selection exists a rounded copy of it is
            // cut out so that area shows undimmed.
            var full = new RectangleGeometry(new Rect(0, 0,
                Root.ActualWidth, Root.ActualHeight));
            Dim.Data = _selection.IsEmpty
                ? full
                : new CombinedGeometry(GeometryCombineMode.Exclude, full,
                    new RectangleGeometry(_selection, 8, 8));
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (e.Key == Key.Escape) Close();
            base.OnKeyDown(e);
        }

        protected override void OnMouseRightButtonUp(MouseButtonEventArgs e) => Close();

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            // Positions are taken relative to Root, the space ToPixels scales from. Capturing the
            // mouse keeps move and up events arriving outside the window.
            _start = e.GetPosition(Root);
            CaptureMouse();
            Hint.Visibility = Visibility.Collapsed;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            if (_start is not { } start) return;
            // A Rect built from two points is normalized, so dragging up or left still gives
            // positive size.
            _selection = new Rect(start, e.GetPosition(Root));
            Selection.Visibility = Visibility.Visible;
            Canvas.SetLeft(Selection, _selection.X);
            Canvas.SetTop(Selection, _selection.Y);
            Selection.Width = _selection.Width;
            Selection.Height = _selection.Height;
            var pixels = ToPixels(_selection);
            SizeText.Text = $"{pixels.Width} × {pixels.Height}";
            SizeLabel.Visibility = Visibility.Visible;
            Canvas.SetLeft(SizeLabel, _selection.X);
            // The label goes 30 units above the selection when at least 32 units of room exist,
            // otherwise 6 units below its bottom.
            Canvas.SetTop(SizeLabel, _selection.Y >= 32 ? _selection.Y - 30 : _selection.Bottom + 6);
            UpdateDim();
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            ReleaseMouseCapture();
            _start = null;

            // A click without movement leaves _selection empty, and that or a side under MinSize
            // restores the hint and full dim.
            if (_selection.IsEmpty || _selection.Width < MinSize || _selection.Height < MinSize)
            {
                _selection = Rect.Empty;
                Selection.Visibility = Visibility.Collapsed;
                SizeLabel.Visibility = Visibility.Collapsed;
                Hint.Visibility = Visibility.Visible;
                UpdateDim();
                return;
            }

            var crop = new CroppedBitmap(_shot, ToPixels(_selection));
            var clean = new WriteableBitmap(crop);
            clean.Freeze();
            Result = clean;
            Close();
        }

        private Int32Rect ToPixels(Rect rect)
        {
            // Example: a 3840-pixel shot over a 1920-wide Root gives sx = 2, so X = 100.4 maps to
            // 201. Math.Max avoids dividing by zero before layout.
            double sx = _shot.PixelWidth / Math.Max(1.0, Root.ActualWidth);
            double sy = _shot.PixelHeight / Math.Max(1.0, Root.ActualHeight);
            int x = Math.Clamp((int)Math.Round(rect.X * sx), 0, _shot.PixelWidth - 1);
            int y = Math.Clamp((int)Math.Round(rect.Y * sy), 0, _shot.PixelHeight - 1);
            // Width and height stay at least 1 and within the image edge, so the crop rectangle
            // always lies inside _shot.
            int w = Math.Clamp((int)Math.Round(rect.Width * sx), 1, _shot.PixelWidth - x);
            int h = Math.Clamp((int)Math.Round(rect.Height * sy), 1, _shot.PixelHeight - y);
            return new Int32Rect(x, y, w, h);
        }
    }
}
