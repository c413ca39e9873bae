// Stand-in for Minotia.Configuration, the maker's configuration library: the hosting service's settings
// are the appSettings of the running program's configuration file.
using System.Collections.Specialized;

namespace Minotia.Configuration
{
    public static class ConfigurationManager
    {
        public static NameValueCollection ServiceAppSettings
        {
            get { return System.Configuration.ConfigurationManager.AppSettings; }
        }

        public static NameValueCollection GetCurrentServiceConfiguration()
        {
            return ServiceAppSettings;
        }
    }
}
