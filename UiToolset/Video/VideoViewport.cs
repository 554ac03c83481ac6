using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace UiToolset.Video
{
    /// <summary>
    /// Shows the decoded frames of a stream. Frames come from the decoder thread either as packed
    /// BGR24 pixels (stride = width * 3) or, in accelerated mode, as a Direct3D 9 surface.
    /// Pixels are copied at once, so the decoder may reuse its buffer as soon as the call returns;
    /// the picture is drawn on the UI thread, and frames that arrive before it was drawn replace the
    /// waiting one.
    /// </summary>
    public class VideoViewport : Image
    {
        /// <summary>
        /// Stretch for every viewport made after it is set.
        /// </summary>
        public static Stretch StretchMode = Stretch.Uniform;

        private readonly object _frameLock = new object();
        private byte[] _frame = new byte[0];
        private int _frameWidth;
        private int _frameHeight;
        private bool _isDrawPending;
        private WriteableBitmap _bitmap;
        private D3DImage _d3dImage;

        public VideoViewport()
        {
            Stretch = StretchMode;
        }

        public BitmapScalingMode ScalingMode
        {
            get => RenderOptions.GetBitmapScalingMode(this);
            set => RenderOptions.SetBitmapScalingMode(this, value);
        }

        public void PushBitmapData(IntPtr bitmap, int width, int height)
        {
            if (bitmap == IntPtr.Zero || width <= 0 || height <= 0)
                return;

            lock (_frameLock)
            {
                var size = width * height * 3;
                if (_frame.Length != size)
                    _frame = new byte[size];
                Marshal.Copy(bitmap, _frame, 0, size);
                _frameWidth = width;
                _frameHeight = height;
                if (_isDrawPending)
                    return;
                _isDrawPending = true;
            }

            Dispatcher.BeginInvoke(DispatcherPriority.Render, new Action(DrawFrame));
        }

        private void DrawFrame()
        {
            lock (_frameLock)
            {
                _isDrawPending = false;
                if (_bitmap == null || _bitmap.PixelWidth != _frameWidth || _bitmap.PixelHeight != _frameHeight)
                    _bitmap = new WriteableBitmap(_frameWidth, _frameHeight, 96, 96, PixelFormats.Bgr24, null);
                _bitmap.WritePixels(new Int32Rect(0, 0, _frameWidth, _frameHeight), _frame, _frameWidth * 3, 0);
            }

            if (!ReferenceEquals(Source, _bitmap))
                Source = _bitmap;
        }

        /// <summary>
        /// The surface belongs to the decoder and is valid only during this call, so it is shown
        /// synchronously on the UI thread.
        /// </summary>
        public void PushD3DSurface(IntPtr surface)
        {
            if (surface == IntPtr.Zero)
                return;

            Dispatcher.Invoke(() =>
            {
                if (_d3dImage == null)
                    _d3dImage = new D3DImage();
                _d3dImage.Lock();
                _d3dImage.SetBackBuffer(D3DResourceType.IDirect3DSurface9, surface);
                if (_d3dImage.IsFrontBufferAvailable && _d3dImage.PixelWidth > 0)
                    _d3dImage.AddDirtyRect(new Int32Rect(0, 0, _d3dImage.PixelWidth, _d3dImage.PixelHeight));
                _d3dImage.Unlock();
                if (!ReferenceEquals(Source, _d3dImage))
                    Source = _d3dImage;
            });
        }
    }
}
