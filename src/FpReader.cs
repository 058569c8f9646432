/*
 * Polls a fingerprint scanner through a native library and passes each captured print to OnRead as
 * a Base64 string. The constructor starts a background loop that checks every 100 ms while Enable
 * is set. After a successful read the loop pauses one second. ReadAsBase64 supplies the data and
 * returns null when there is none.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace TALVOTOR.Reader
{
    public partial class FpReader
    {
        [DllImport("BiovoScanner.dll")]
        private extern static unsafe ushort BioEnumDevice(char* pDeviceName);

        [DllImport("BiovoScanner.dll")]
        private extern static int BioOpenDevice(ushort uDeviceID);

        [DllImport("BiovoScanner.dll")]
        private extern static int BioCloseDevice(ushort uDeviceID);

        [DllImport("BiovoScanner.dll")]
        private extern static int BioBeep(ushort uDeviceID, int uMS);

        [DllImport("BiovoScanner.dll")]
        private extern static unsafe int BioGetImage(ushort uDeviceID, byte* pImage, ushort* uScale);

        [DllImport("BiovoScanner.dll")]
        private extern static unsafe bool BioCheckFP(byte* pImage);

        [DllImport("BiovoScanner.dll")]
        private extern static unsafe int BioProcess(byte* pImage, byte* pFeature, ushort uScale);

        public Action<string> OnRead;

        /// <summary>
        /// Plain flag with no lock; the loop reads it on each pass.
        /// </summary>
        private bool enable = false;
        public bool Enable
        {
            get { return this.enable; }
            set { this.enable = value; }
        }



        public FpReader()
        {
            var interval = TimeSpan.FromMilliseconds(100d);
            Task.Run(() => this.TryReadFpLoop(interval));
        }

        private void TryReadFpLoop(TimeSpan interval)
        {
            while (true)
            {
                try
                {
                    if (this.ReadFpAndRaise() == true)
                    {
                        Thread.Sleep(1000);
                    }
                    else
                    {
                        Thread.Sleep(interval);
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                }
            }
        }

        /// <summary>
        /// Buffers allocated once and reused by every read.
        /// </summary>
        private readonly byte[] image = new byte[75776];
        private readonly byte[] feature = new byte[256];

        private bool ReadFpAndRaise()
        {
            // When disabled the device is not touched at all, and false keeps the loop on its
            // short interval.
            if (this.Enable == false)
            {
                return false;
            }

            var base64 = this.ReadAsBase64();
            if (base64 == null)
            {
                return false;
            }

            var handler = this.OnRead;
            if (handler != null)
            {
                handler(base64);
            }

            // True even when no handler is set, so the print is consumed and the loop still waits
            // a second.
            return true;
        }
    }
}
