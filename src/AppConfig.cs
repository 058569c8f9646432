/*
 * Parses the Port app setting once, when the class first loads.
 */
using System.Configuration;

namespace TALVOTOR.Reader
{
    public static class AppConfig
    {
        public static readonly int Port = int.Parse(ConfigurationManager.AppSettings["Port"]);
    }
}
