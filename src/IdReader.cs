/*
 * Polls an ID card reader through a native library and reports each card read as an IdResult
 * through OnRead. The constructor starts a background loop that runs every 300 ms. When Enable is
 * set, each pass opens the reader's port, authenticates and reads the card, copies each text field
 * into an IdResult, then closes the port. Nothing stays connected between polls. Any exception,
 * such as an unparsable birthday, is logged by the loop and the next attempt goes ahead.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace TALVOTOR.Reader
{
    public class IdReader
    {
        [DllImport("termb.dll", CharSet = CharSet.Auto)]
        private extern static int CVR_InitComm(int Port);

        [DllImport("termb.dll", CharSet = CharSet.Auto)]
        private extern static int CVR_Authenticate();

        [DllImport("termb.dll", CharSet = CharSet.Auto)]
        private extern static int CVR_Read_Content(int Active);

        [DllImport("termb.dll", CharSet = CharSet.Auto)]
        private extern static int CVR_CloseComm();

        [DllImport("termb.dll", CharSet = CharSet.Ansi)]
        private extern static int GetPeopleName(ref byte strTmp, ref int strLen);

        [DllImport("termb.dll", CharSet = CharSet.Ansi)]
        private extern static int GetPeopleNation(ref byte strTmp, ref int strLen);

        [DllImport("termb.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        private extern static int GetPeopleBirthday(ref byte strTmp, ref int strLen);

        [DllImport("termb.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        private extern static int GetPeopleAddress(ref byte strTmp, ref int strLen);

        [DllImport("termb.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        private extern static int GetPeopleIDCode(ref byte strTmp, ref int strLen);

        [DllImport("termb.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        private extern static int GetDepartment(ref byte strTmp, ref int strLen); //发卡机构名称

        [DllImport("termb.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        private extern static int GetStartDate(ref byte strTmp, ref int strLen);
        [DllImport("termb.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        private extern static int GetEndDate(ref byte strTmp, ref int strLen);

        [DllImport("termb.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        private extern static int GetPeopleSex(ref byte strTmp, ref int strLen);

        [DllImport("termb.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        private extern static int CVR_GetSAMID(ref byte strTmp);

        [DllImport("termb.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        private extern static int GetManuID(ref byte strTmp);
        /// <summary>
        /// Called on the polling thread; with a null handler, results are read and dropped.
        /// </summary>
        public Action<IdResult> OnRead;

        private bool enable = false;
        public bool Enable
        {
            get { return this.enable; }
            set { this.enable = value; }
        }

        public IdReader()
        {
            var interval = TimeSpan.FromMilliseconds(300d);
            Task.Run(() => this.TryReadIdLoop(interval));
        }


        private void TryReadIdLoop(TimeSpan interval)
        { 
            while (true)
            {
                try
                {
                    this.ReadIdAndRaise();
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                }
                finally
                {
                    // Sleeping in finally keeps the 300 ms pace even after an exception.
                    Thread.Sleep(interval);
                }
            }
        }

        private void ReadIdAndRaise()
        {
            if (this.Enable == false)
            {
                return;
            }

            if (this.Connect() == false)
            {
                return;
            }

            // Disconnect runs only when Connect succeeded, and it runs even if reading or parsing
            // throws.
            try
            {
                var result = this.ReadOne();
                if (result != null)
                {
                    var handler = this.OnRead;
                    if (handler != null)
                    {
                        handler(result);
                    }
                }
            }
            finally
            {
                this.Disconnect();
            }
        }

        private bool Connect()
        {
            // Tries port numbers 1001 through 1016 in order, 16 in all, and stops at the first one
            // the library accepts with 1; if none does, this attempt is skipped.
            for (var i = 1001; i <= 1016; i++)
            {
                if (CVR_InitComm(i) == 1)
                {
                    return true;
                }
            }
            return false;
        }

        private bool Disconnect()
        {
            return CVR_CloseComm() == 1;
        }

        private IdResult ReadOne()
        {
            // Both steps must return 1; otherwise no card is read, and null means nothing to
            // report.
            if (CVR_Authenticate() != 1)
            {
                return null;
            }

            if (CVR_Read_Content(0) != 1)
            {
                return null;
            }

            // One 100-byte buffer is shared by every field getter; length is passed by reference,
            // so the count each getter writes back decides how many bytes are decoded.
            var length = 100;
            var data = new byte[length];
            var result = new IdResult();
            // Text is decoded with the GB2312 code page, and trailing NUL characters are trimmed
            // from each field.
            var encoding = Encoding.GetEncoding("GB2312");

            GetPeopleSex(ref data[0], ref length);
            // Sex is coded as 1 when the decoded text is 女 and as 2 for anything else, including
            // an empty result.
            result.sex = encoding.GetString(data, 0, length).Trim('\0') == "女" ? "1" : "2";

            GetPeopleName(ref data[0], ref length);
            result.name = encoding.GetString(data, 0, length).Trim('\0');

            GetPeopleIDCode(ref data[0], ref length);
            result.idCode = encoding.GetString(data, 0, length).Trim('\0');

            GetPeopleBirthday(ref data[0], ref length);
            // Birthday text is parsed by DateTime.Parse and rewritten as yyyy-MM-dd; text it
            // cannot parse throws, so the whole read is lost.
            result.birthDay = DateTime.Parse(encoding.GetString(data, 0, length).Trim('\0')).ToString("yyyy-MM-dd");

            GetPeopleNation(ref data[0], ref length);
            result.nation = encoding.GetString(data, 0, length).Trim('\0');

            GetEndDate(ref data[0], ref length);
            result.endDate = encoding.GetString(data, 0, length).Trim('\0');

            GetStartDate(ref data[0], ref length);
            result.startDate = encoding.GetString(data, 0, length).Trim('\0');

            GetPeopleAddress(ref data[0], ref length);
            result.address = encoding.GetString(data, 0, length).Trim('\0');

            GetDepartment(ref data[0], ref length);
            result.authority = encoding.GetString(data, 0, length).Trim('\0');

            // The photo comes from zp.bmp in the current working directory; if that file is
            // missing, ReadAllBytes throws and no result is raised.
            result.imageBase64 = Convert.ToBase64String(File.ReadAllBytes("zp.bmp"));

            return result;
        }
    }
}
