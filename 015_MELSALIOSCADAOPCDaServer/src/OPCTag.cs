/*
 * Describes one OPC tag as a cluster-and-tag reference plus its equipment and property array, and
 * lists the properties that were read without error.
 */
using Torleren.Platform.PSI;
using System.Collections.Generic;

namespace MELSALIO.SCADA.OPC.DaServer
{
    internal class OPCTag
    {
        private TagReference _tagReference;

        public string TagName
        {
            get { return _tagReference.TagName; }
        }
        public string ClusterName
        {
            get { return _tagReference.ClusterName; }
        }
        public string SubscriptionName
        {
            // This is whatever text TagReference gives for the cluster and tag pair.
            get { return _tagReference.ToString(); }
        }
        public string Equipment { get; private set; }
        public OPCTagProperty[] Properties{ get; private set; }
        public OPCTagProperty[] ValidProperties
        {
            get
            {
                if (Properties == null)
                    return null;

                List<OPCTagProperty> validList = new List<OPCTagProperty>(Properties);
                // Null slots and properties whose Error is not S_OK are dropped. A new array is
                // built on each read, so if every property fails the result is empty, while a null
                // Properties gives null.
                validList.RemoveAll(tagProperty => tagProperty == null || tagProperty.Error != OpcError.S_OK);
                return validList.ToArray();
            }
        }

        public OPCTag(string cluster, string tag, string equipment, OPCTagProperty[] properties)
        {
            _tagReference = new TagReference(cluster, tag);
            Equipment = equipment;
            Properties = properties;
        }
    }
}
