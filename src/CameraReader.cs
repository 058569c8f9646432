/*
 * Streams webcam frames as Base64 JPEG strings to the OnRead callback. The constructor starts a
 * background loop that tries to grab a frame every 50 ms while a capture exists. The Enable setter
 * opens or closes that capture. The loop and the setter share one lock, so a frame is never read
 * while the capture is being replaced or disposed.
 */
using Emgu.CV;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace TALVOTOR.Reader
{
    public class CameraReader
    {
        /// <summary>
        /// Null whenever the camera is off; the loop treats null as nothing to read.
        /// </summary>
        private Capture capture;
        public Action<string> OnRead;

        private readonly object syncRoot = new object();
        private bool enable = false;
        public bool Enable
        {
            get
            {
                return this.enable;
            }
            set
            {
                lock (this.syncRoot)
                {
                    this.OnSwitch(value);
                    // Enable reads true only if a capture was actually opened; if OnSwitch failed
                    // and left it null, enabling yields false.
                    this.enable = value && this.capture != null;
                }
            }
        }

        public CameraReader()
        {
            var interval = TimeSpan.FromMilliseconds(50d);
            Task.Run(() => this.TryReadCameraLoop(interval));
        }

        private void TryReadCameraLoop(TimeSpan interval)
        {
            while (true)
            {
                try
                {
                    lock (this.syncRoot)
                    {
                        this.ReadImageAndRaise();
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                }
                finally
                {
                    Thread.Sleep(interval);
                }
            }
        }

        private void ReadImageAndRaise()
        {
            if (this.capture == null)
            {
                return;
            }

            var handler = this.OnRead;
            if (handler == null)
            {
                return;
            }

            // Each frame is encoded to JPEG in memory, then to Base64, and handed to the callback
            // while the lock is still held.
            using (var image = this.capture.QueryFrame())
            using (var stream = new MemoryStream())
            {
                image.Bitmap.Save(stream, ImageFormat.Jpeg);
                var base64 = Convert.ToBase64String(stream.ToArray());
                handler(base64);
            }
        }

        private void OnSwitch(bool value)
        {
            try
            {
                // Any existing capture is released first, so switching on twice reopens the device
                // instead of keeping two captures.
                if (this.capture != null)
                {
                    this.capture.Dispose();
                    this.capture = null;
                }

                if (value == true)
                {
                    // A new capture is mirrored horizontally and asked for 320 by 240 frames.
                    this.capture = new Capture();
                    this.capture.FlipType = FLIP.HORIZONTAL;
                    this.capture.SetCaptureProperty(CAP_PROP.CV_CAP_PROP_FRAME_WIDTH, 320d);
                    this.capture.SetCaptureProperty(CAP_PROP.CV_CAP_PROP_FRAME_HEIGHT, 240d);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
            }
        }
    }
}
