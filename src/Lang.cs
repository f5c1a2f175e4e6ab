/*
 * Looks up localized strings in the assembly's Lang resources for one culture, at first the
 * current UI culture; SetLang changes it for later lookups, and an unknown key gives null.
 */
using System.Globalization;
using System.Resources;

namespace uclbrt
{
    public static class Lang
    {
        private static readonly ResourceManager _resource = new ResourceManager("client_tordenex.Lang", typeof(Lang).Assembly);
        private static CultureInfo _culture = CultureInfo.CurrentUICulture;

        public static string GetString(string key)
        {
            return _resource.GetString(key, _culture);
        }

        public static void SetLang(string name)
        {
            _culture = new CultureInfo(name);
        }
    }
}
