/*
 * Reads one fingerprint and returns its feature bytes as Base64, or null at the first step that
 * fails. The device is opened and closed within each call, and the image and feature buffers are
 * reused fields.
 */
using System;

namespace TALVOTOR.Reader
{
    public partial class FpReader
    {
        /// <summary>
        /// 从指纹仪读取一次指纹特征，没有手指时返回null
        /// </summary>
        /// <returns></returns>
        private unsafe string ReadAsBase64()
        {
            var deviceName = stackalloc char[256];
            if (BioEnumDevice(deviceName) == 0)
            {
                return null;
            }

            const ushort deviceId = 0;
            if (BioOpenDevice(deviceId) < 0)
            {
                return null;
            }

            try
            {
                ushort scale = 0;
                fixed (byte* pImage = this.image, pFeature = this.feature)
                {
                    // The checks short-circuit in order, so processing runs only on a captured
                    // image that passed BioCheckFP, and it uses the scale BioGetImage wrote.
                    if (BioGetImage(deviceId, pImage, &scale) < 0 || BioCheckFP(pImage) == false || BioProcess(pImage, pFeature, scale) < 0)
                    {
                        return null;
                    }
                }

                BioBeep(deviceId, 100);
                return Convert.ToBase64String(this.feature);
            }
            finally
            {
                BioCloseDevice(deviceId);
            }
        }
    }
}
