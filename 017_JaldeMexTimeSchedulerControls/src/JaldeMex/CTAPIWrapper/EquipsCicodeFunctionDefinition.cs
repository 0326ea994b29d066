using System;

namespace JaldeMex.CTAPIWrapper
{
    /// <summary>
    /// The constructor is chosen by the fourth argument: an int access mode reads a property, a
    /// string value writes one.
    /// </summary>
    public class EquipsCicodeFunctionDefinition : CicodeFunctionDefinition
    {
        /// <summary>
        /// The Cicode API Function to get an equipment object's property
        /// </summary>
        /// <param name="cluster"></param>
        /// <param name="equipment"></param>
        /// <param name="property"></param>
        /// <param name="accessMode"></param>
        public EquipsCicodeFunctionDefinition(string cluster, string equipment, string property,
            int accessMode)
            : base("EquipGetProperty")
        {
            // Cluster is sent last, after the function's own arguments, although it is the first
            // constructor parameter.
            Parameters = new IConvertible[] { equipment, property, accessMode, cluster };
        }

        /// <summary>
        /// The Cicode API Function to set an equipment's properties.
        /// </summary>
        /// <param name="cluster"></param>
        /// <param name="equipment"></param>
        /// <param name="property"></param>
        /// <param name="value"></param>
        public EquipsCicodeFunctionDefinition(string cluster, string equipment, string property,
            string value)
            : base("EquipSetProperty")
        {
            Parameters = new IConvertible[] { equipment, property, value, cluster };
        }
    }
}
