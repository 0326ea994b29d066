using System;

namespace Torleren.PelnoVik.RuntimeManager
{
    #region TorlerenComponent Class

    /// <summary>
    /// Stores the type and name of a Torleren component.
    /// </summary>
    public class TorlerenComponent
    {
        /// <summary>
        /// Immutable after construction; the string form is "Type:Name", for example "A:Cluster1".
        /// </summary>
        private string name;
        private TorlerenComponentEnum type;

        /// <summary>
        /// Gets the name of the Torleren component.
        /// </summary>
        public string Name
        {
            get { return name; }
        }

        /// <summary>
        /// Gets the type of the component.
        /// </summary>
        public TorlerenComponentEnum Type
        {
            get { return type; }
        }

        /// <summary>
        /// Constructor of TorlerenComponent class.
        /// </summary>
        /// <param name="name">The name of the component.</param>
        /// <param name="type">The type of the component.</param>
        public TorlerenComponent(string name, TorlerenComponentEnum type)
        {
            this.name = name;
            this.type = type;
        }

        /// <summary>
        /// Constructor of TorlerenComponent class.
        /// </summary>
        /// <param name="componentString">The string which contains component name and type.</param>
        public TorlerenComponent(string componentString)
        {
            // Name depends on the type being valid, so an unrecognised string leaves type None and
            // name null.
            type = GetComponentType(componentString);
            name = GetComponentName(componentString);
        }

        /// <summary>
        /// Gets the type from the string.
        /// </summary>
        /// <param name="componentString">The component string.</param>
        public static TorlerenComponentEnum GetComponentType(string componentString)
        {
            TorlerenComponentEnum cType = TorlerenComponentEnum.None;
            if (componentString != null)
            {
                // Exactly one colon is required; "A:x:y" or "A" yields None.
                string[] bits = componentString.Split(':');
                if (bits.Length == 2)
                {
                    cType = TorlerenComponents.StringToEnum(bits[0]);
                }
            }

            return cType;
        }

        /// <summary>
        /// Gets the name from the string
        /// </summary>
        /// <param name="componentString">The component string.</param>
        public static string GetComponentName(string componentString)
        {
            string componentName = null;
            if (IsValidComponentString(componentString))
            {
                string[] bits = componentString.Split(':');
                // Safe to index because validity already guarantees two parts.
                componentName = bits[1];
            }

            return componentName;
        }

        /// <summary>
        /// Determines if all component strings are valid.
        /// </summary>
        /// <param name="componentStrings">The component strings.</param>
        /// <returns>True if all component strings are valid. Otherwise, returns false.</returns>
        public static bool IsValidComponentStrings(string[] componentStrings)
        {
            // Null or empty arrays count as invalid, not vacuously valid.
            bool isValid = componentStrings != null && componentStrings.Length > 0;
            if (isValid)
            {
                foreach (string s in componentStrings)
                {
                    // Keeps checking after the first failure but the result stays false.
                    isValid = isValid && IsValidComponentString(s);
                }
            }

            return isValid;
        }

        /// <summary>
        /// Determines if the string is one of valid component strings.
        /// </summary>
        public static bool IsValidComponentString(string componentString)
        {
            TorlerenComponentEnum cType = GetComponentType(componentString);
            return (cType != TorlerenComponentEnum.None);
        }

        /// <summary>
        /// Determines if all TorlerenComponents are same.
        /// </summary>
        /// <param name="components1">One of the components.</param>
        /// <param name="components2">Another one of the components.</param>
        /// <returns>true if all Torleren components are same. Otherwise, return false.</returns>
        public static bool IsSameComponents(TorlerenComponent[] components1, TorlerenComponent[] components2)
        {
            // Null and empty arrays are treated alike, so two nulls compare as the same.
            int count1         = components1 != null ? components1.Length : 0;
            int count2         = components2 != null ? components2.Length : 0;

            bool isSameNumber  = count1 == count2;
            bool isSameContent = isSameNumber;

            // Checks only that every element of the first array appears in the second; with equal
            // counts, duplicates can still make differing arrays compare as the same.
            if (isSameNumber && components1 != null && components1.Length > 0)
            {
                for (int i = 0; isSameContent && i < components1.Length; i++)
                {
                    isSameContent = false;
                    for (int j = 0; !isSameContent && j < components2.Length; j++)
                    {
                        // Calls the typed overload, so null entries in the second array give
                        // false, and a null in the first throws.
                        isSameContent = components1[i].Equals( components2[j] );
                    }
                }
            }

            return isSameContent;
        }
        /// <summary>
        /// Determines if the TorlerenComponent object is the same as a given TorlerenComponent object.
        /// </summary>
        /// <param name="component">The TorlerenComponent object to be compared.</param>
        /// <returns>true if the TorlerenComponent object is the same as the given TorlerenComponent object. Otherwise, the return value is false.</returns>
        public bool Equals(TorlerenComponent component)
        {
            // Names compare case-insensitively under the current culture; types must match
            // exactly.
            return (component != null && Type == component.Type && string.Equals(Name, component.Name, StringComparison.CurrentCultureIgnoreCase));
        }

        /// <summary>
        /// The string representation of the Torleren component.
        /// </summary>
        public override string ToString()
        {
            // Throws if Type is not in the component table, including None.
            return string.Format("{0}:{1}", TorlerenComponents.EnumToString(Type), name);
        }
    }

    #endregion
}
