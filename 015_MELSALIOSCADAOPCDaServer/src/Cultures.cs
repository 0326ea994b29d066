/*
 * Keeps one eagerly built set of locale IDs that the server accepts, and turns a locale ID into a
 * CultureInfo. The set holds each culture that has a resource set of its own in the assembly's
 * resources, plus every OPC special locale value. GetCultureInfoFromLCID does not consult the set,
 * so a caller checks IsCultureSupported first.
 */
using MELSALIO.SCADA.OPC.DaServer.Interfaces;
using System.Collections.Generic;
using System.Globalization;
using System;
using System.Linq;

namespace MELSALIO.SCADA.OPC.DaServer
{
    internal class Cultures : ICultures
    {
        /// <summary>
        /// The instance is built once, the first time the type is used, so the culture scan in the
        /// constructor runs only then.
        /// </summary>
        private static readonly Cultures Instance = new Cultures();
        
        public static Cultures GetInstance()
        {
            return Instance;
        }

        private readonly HashSet<int> _supportedCultures = new HashSet<int>();
        
        private Cultures()
        {
            // Look at .Net framework first
            foreach (var culture in CultureInfo.GetCultures(CultureTypes.AllCultures).Where(culture => Properties.Resources.ResourceManager.GetResourceSet(culture, true, false) != null))
            {
                _supportedCultures.Add(culture.LCID);
            }
            // Now look at Standard OPC defined values
            foreach (var culture in Enum.GetValues(typeof(SpecialLocaleValues)))
            {
                _supportedCultures.Add((int)culture);
            }
        }

        public bool IsCultureSupported(int locale)
        {
            return _supportedCultures.Contains(locale);
        }
    
        public IEnumerable<int> GetSupportedCultures()
        {
            // This returns the live set itself, not a copy.
            return _supportedCultures;
        }

        public CultureInfo GetCultureInfoFromLCID(int locale)
        {
            // The four special values map to the invariant, installed UI or current culture; any
            // other ID goes to the CultureInfo constructor, which throws for an ID the system does
            // not know.
            switch ((SpecialLocaleValues)locale)
            {
                case SpecialLocaleValues.LocaleNeutral:
                case SpecialLocaleValues.LocaleInvariant:
                    {
                        return CultureInfo.InvariantCulture;
                    }
                case SpecialLocaleValues.LocaleSystemDefault:
                    {
                        return CultureInfo.InstalledUICulture;
                    }
                case SpecialLocaleValues.LocaleUserDefault:
                    {
                        return CultureInfo.CurrentCulture;
                    }
                default:
                    {
                        return new CultureInfo(locale);
                    }

            }
        }
    }
}
