// Stand-in for Emgu CV's camera: the camera sees the image file (BMP, PNG or JPEG) that CAMERA_IMAGE names.
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;
using System;
using System.Drawing;
using System.IO;

namespace Emgu.CV
{
    public class Capture : IDisposable
    {
        private readonly string path = Environment.GetEnvironmentVariable("CAMERA_IMAGE");
        private int width;
        private int height;

        public FLIP FlipType { get; set; }

        public Capture()
        {
            if (this.path == null || File.Exists(this.path) == false)
            {
                throw new InvalidOperationException("No camera is attached.");
            }

            using (var source = this.Load())
            {
                this.width = source.Width;
                this.height = source.Height;
            }
        }

        private Bitmap Load()
        {
            return new Bitmap(new MemoryStream(File.ReadAllBytes(this.path)));
        }

        /// <summary>
        /// Any property other than the frame width sets the height in this stub, whereas Emgu CV
        /// passes the named property to the capture device.
        /// </summary>
        public void SetCaptureProperty(CAP_PROP property, double value)
        {
            if (property == CAP_PROP.CV_CAP_PROP_FRAME_WIDTH)
            {
                this.width = (int)value;
            }
            else
            {
                this.height = (int)value;
            }
        }

        public Image<Bgr, byte> QueryFrame()
        {
            var frame = new Bitmap(this.width, this.height);
            using (var source = this.Load())
            using (var graphics = Graphics.FromImage(frame))
            {
                var mirror = this.FlipType == FLIP.HORIZONTAL;
                graphics.DrawImage(source, mirror ? this.width : 0, 0, mirror ? -this.width : this.width, this.height);
            }
            return new Image<Bgr, byte>(frame);
        }

        /// <summary>
        /// Empty here, while Emgu CV's Capture releases the device when disposed.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public class Image<TColor, TDepth> : IDisposable
    {
        public Bitmap Bitmap { get; private set; }

        internal Image(Bitmap bitmap)
        {
            this.Bitmap = bitmap;
        }

        public void Dispose()
        {
            this.Bitmap.Dispose();
        }
    }
}

namespace Emgu.CV.CvEnum
{
    public enum FLIP
    {
        NONE = 0,
        HORIZONTAL = 1
    }

    public enum CAP_PROP
    {
        CV_CAP_PROP_FRAME_WIDTH = 3,
        CV_CAP_PROP_FRAME_HEIGHT = 4
    }
}

namespace Emgu.CV.Structure
{
    public struct Bgr
    {
    }
}
