namespace TALVOTOR.Reader
{
    /// <summary>
    /// Card fields sent to JSON clients. Sex is "1" or "2", and birthDay is yyyy-MM-dd. The
    /// validity dates and other text stay as the reader returned them.
    /// </summary>
    public class IdResult
    {
        /// <summary>
        /// 人员姓名
        /// </summary>
        public string name { get; set; }

        /// <summary>
        /// 身份证号
        /// </summary>
        public string idCode { get; set; }

        /// <summary>
        /// 性别
        /// </summary>
        public string sex { get; set; }

        /// <summary>
        /// 证件照片对应的Base64字符串
        /// </summary>
        public string imageBase64 { get; set; }

        /// <summary>
        /// 出生日期
        /// </summary>
        public string birthDay { get; set; }

        /// <summary>
        /// 有效期起始日期
        /// </summary>
        public string startDate { get; set; }

        /// <summary>
        /// 有效期截止日期
        /// </summary>
        public string endDate { get; set; }

        /// <summary>
        /// 民族
        /// </summary>
        public string nation { get; set; }

        /// <summary>
        /// 签发机关名称
        /// </summary>
        public string authority { get; set; }

        /// <summary>
        /// 住址
        /// </summary>
        public string address { get; set; }

    }
}
