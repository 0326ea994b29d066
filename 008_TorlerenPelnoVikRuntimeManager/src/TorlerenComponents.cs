using System;
using System.Collections;
using System.Collections.Generic;

namespace Torleren.PelnoVik.RuntimeManager
{
    #region TorlerenComponents Class

    /// <summary>
    /// Provides methods which convert between Torleren component name and enumerated value.
    /// </summary>
    public class TorlerenComponents
    {
        /// <summary>
        /// Provides strings mapping to Torleren component enumeration.
        /// </summary>
        private struct ComponentStrings
        {
            public TorlerenComponentEnum Type;
            public string Name;
            public string LocalisedName;

            public ComponentStrings(TorlerenComponentEnum type, string name, string localisedName )
            {
                Type                = type;
                Name                = name;
                LocalisedName       = localisedName;
            }
        }
        /// <summary>
        /// Keyed by enum; each entry holds the short code used in component strings and a display
        /// name from resources.
        /// </summary>
        private static IDictionary<TorlerenComponentEnum, ComponentStrings> table;

        static TorlerenComponents()
        {
            table   = new Dictionary<TorlerenComponentEnum, ComponentStrings>();
            table.Add( TorlerenComponentEnum.Client,      new ComponentStrings( TorlerenComponentEnum.Client,      "C", Torleren.PelnoVik.RuntimeManager.Resources.UIResources.strClient ) );
            table.Add( TorlerenComponentEnum.Report,      new ComponentStrings( TorlerenComponentEnum.Report,      "R", Torleren.PelnoVik.RuntimeManager.Resources.UIResources.strReport ) );
            table.Add( TorlerenComponentEnum.Alarm,       new ComponentStrings( TorlerenComponentEnum.Alarm,       "A", Torleren.PelnoVik.RuntimeManager.Resources.UIResources.strAlarm ) );
            table.Add( TorlerenComponentEnum.Trend,       new ComponentStrings( TorlerenComponentEnum.Trend,       "T", Torleren.PelnoVik.RuntimeManager.Resources.UIResources.strTrend ) );
            table.Add( TorlerenComponentEnum.IoServer,    new ComponentStrings( TorlerenComponentEnum.IoServer,    "I", Torleren.PelnoVik.RuntimeManager.Resources.UIResources.strIOServer ) );
            table.Add( TorlerenComponentEnum.OpcDaServer, new ComponentStrings( TorlerenComponentEnum.OpcDaServer, "O", Torleren.PelnoVik.RuntimeManager.Resources.UIResources.strOpcDaServer ) );
        }

        /// <summary>
        /// Returns the Torleren component enumerated value corresponding to the given component string.
        /// </summary>
        /// <param name="s">component string.</param>
        /// <returns>The Torleren component enumerated value.</returns>
        public static TorlerenComponentEnum StringToEnum( string s )
        {
            TorlerenComponentEnum type    = TorlerenComponentEnum.None;

            foreach( ComponentStrings cs in table.Values )
            {
                // Case-insensitive, so "a" maps to Alarm; unknown codes and null give None.
                if( String.Compare( cs.Name, s, true ) == 0 )
                {
                    type                = cs.Type;
                    break;
                }
            }

            return type;
        }

        /// <summary>
        /// Returns the component string corresponding to the given Torleren component enumeration.
        /// </summary>
        /// <param name="e">The Torleren component enumeration.</param>
        /// <returns>The component string.</returns>
        public static string EnumToString( TorlerenComponentEnum e )
        {
            // Throws KeyNotFoundException for values not in the table, such as None.
            return table[ e ].Name;
        }

        public static string EnumToLocalisedString(TorlerenComponentEnum e)
        {
            return table[e].LocalisedName;
        }
    }

    #endregion
}
