using System;
using System.Collections.Generic;
using System.Linq;
using Torleren.Platform.Logging;
using Torleren.Platform.PSI;
using MELSALIO.SCADA.OPC.DaServer.ExternalInterfaces;
using MELSALIO.SCADA.OPC.DaServer.Interfaces;

namespace MELSALIO.SCADA.OPC.DaServer
{
    #region IPsiOpcConverter

    /// <summary>
    /// Contains helper methods to convert PSI data types to OPC COM data types.
    /// </summary>
    internal class PsiOpcConverter : IPsiOpcConverter
    {
        #region Methods

        /// <summary>
        /// Create an OPC tag value from the given PSI tag value.
        /// </summary>
        /// <param name="psiTagValue">PSI tag value.</param>
        /// <returns>OpcValue</returns>
        public OpcValue CreateOpcValue(TagValue psiTagValue)
        {
            return CreateOpcValue(psiTagValue, null);
        }

        /// <summary>
        /// Create an OPC tag value from the given PSI tag value.
        /// </summary>
        /// <param name="psiTagValue">PSI tag value.</param>
        /// <param name="formatProvider">Culture specific format provider.</param>
        /// <returns>OpcValue</returns>
        public OpcValue CreateOpcValue(TagValue psiTagValue, IFormatProvider formatProvider)
        {
            // A null PSI value becomes a bare object rather than null, so the OPC value always
            // carries a non-null Value.
            var opcValue = new OpcValue
                {
                    Value = psiTagValue.Value != null ? PsiValueToVariant(psiTagValue.Value, formatProvider) : new object(),
                    Quality = psiTagValue.Quality.Generic,
                    TimeStamp = psiTagValue.Timestamp
                };

            return opcValue;
        }
        
        /// <summary>
        /// Create a PSI tag value from the given OPC tag value.
        /// </summary>
        /// <param name="opcTagValue">OPC tag value.</param>
        /// <returns>TagValue</returns>
        public TagValue CreatePsiValue(OpcValue opcTagValue)
        {
            // Null has no runtime type, so the value factory could not choose a builder for it.
            if (opcTagValue.Value == null)
            {
                throw new ArgumentException();
            }
            return new TagValue(_psiValueFactory.CreatePsiValue(opcTagValue.Value), new Quality(opcTagValue.Quality), opcTagValue.TimeStamp);
        }

        /// <summary>
        /// Gets an OPC error code from the given PSI quality object.
        /// </summary>
        /// <param name="psiQuality">Psi quality code.</param>
        /// <returns>OpcError</returns>
        public OpcError GetOpcErrorFromQuality(Quality psiQuality)
        {
            // Only the extended substatus is examined; any other substatus maps to E_FAIL,
            // including one that arrives with good generic quality.
            switch (psiQuality.ExtendedSubstatus)
            {
                case QualityExtendedSubstatus.None:
                    return OpcError.S_OK;

                case QualityExtendedSubstatus.TagNotFound:
                    return OpcError.OPC_E_UNKNOWNITEMID;

                case QualityExtendedSubstatus.TagNameNotValid:
                    return OpcError.OPC_E_INVALIDITEMID;

                default:
                    return OpcError.E_FAIL;
            }
        }

        /// <summary>
        /// Gets an OPC error code from the given PSI operation status.
        /// </summary>
        /// <param name="status">Psi operation status code.</param>
        /// <returns>OpcError</returns>
        public OpcError GetOpcErrorFromOperationStatus(OperationStatus status)
        {
            // Success keeps S_OK; every status not listed below becomes E_FAIL.
            var opcError = OpcError.S_OK;
            switch (status)
            {
                case OperationStatus.Success:
                    break;

                case OperationStatus.Unauthorised:
                case OperationStatus.PermissionNotGiven:
                case OperationStatus.TagNotAuthorised:
                    opcError = OpcError.OPC_E_BADRIGHTS;
                    break;

                case OperationStatus.ValueTypeNotSupported:
                case OperationStatus.ValueTypesDoNotMatch:
                    opcError = OpcError.OPC_E_BADTYPE;
                    break;

                // A missing subscription is reported as an invalid item ID, the same as a missing
                // or badly named tag.
                case OperationStatus.TagNotFound:
                case OperationStatus.TagNameNotValid:
                case OperationStatus.SubscriptionNotFound:
                    opcError = OpcError.OPC_E_INVALIDITEMID;
                    break;

                case OperationStatus.ValueIsOutOfRange:
                    opcError = OpcError.OPC_E_RANGE;
                    break;

                case OperationStatus.AttributeValueCouldNotBeConverted:
                    opcError = OpcError.OPC_E_BADTYPE;
                    break;

                default:
                    opcError = OpcError.E_FAIL;
                    break;
            }

            return opcError;
        }

        /// <summary>
        /// One factory per converter, so its cache of builders grows with each new value type this
        /// converter sees.
        /// </summary>
        readonly PsiValueFactory _psiValueFactory = new PsiValueFactory();

        /// <summary>
        /// Converts from a PSI data type to an OPC variant
        /// </summary>
        /// <param name="value"></param>
        /// <param name="formatProvider"></param>
        /// <returns></returns>
        public static object PsiValueToVariant(IPSIValue value, IFormatProvider formatProvider)
        {
            // Arrays are converted element by element; scalars take a single Convert.ChangeType to
            // the type the PSI value reports.
            if (value.IsArray)
            {
                return PsiValueArrayToVariant(value, value.TypeInformation, formatProvider);
            }
            return formatProvider != null 
                ? Convert.ChangeType(value, value.TypeInformation, formatProvider) 
                : Convert.ChangeType(value, value.TypeInformation);
        }

        /// <summary>
        /// The element type of the result comes from the first converted element, not from the type
        /// code, so every element must convert to that same runtime type or SetValue throws.
        /// </summary>
        private static object PsiValueArrayToVariant (IPSIValue value, TypeCode type, IFormatProvider formatProvider)
        {
            var psiValue = value.GetAsArray();
            Array opcValue = null;
            var i = 0;

            // The conversion is lazy, so a failing Convert.ChangeType surfaces partway through
            // this loop.
            foreach (var item in psiValue.Select(item =>
                    formatProvider == null 
                        ? Convert.ChangeType(item, type)
                        : Convert.ChangeType(item, type, formatProvider)))
            {
                if (opcValue == null)
                {
                    // A null first element leaves no type to build the array from.
                    if (item == null)
                    {
                        throw new ArgumentException();
                    }

                    // The length comes from ArraySize; if GetAsArray yields more elements than
                    // that, SetValue throws IndexOutOfRangeException.
                    opcValue = Array.CreateInstance(item.GetType(), value.ArraySize);
                }
                
                opcValue.SetValue(item, i);
                i++;
            }

            // An empty source array returns null rather than an empty array.
            return opcValue;
        }
        #endregion
    }
    #endregion
    #region PSI value builder

    /// <summary>
    /// For creating Psi values from instance of a particular object type 
    /// </summary>
    /// <typeparam name="T">Type value must be convertable and comparable</typeparam>
    internal class PsiValueBuilder<T> : IPsiValueBuilder where T : IConvertible, IComparable<T>
    {
        readonly bool _isArray;

        /// <summary>
        /// Build a PSi value builder for a particualar type
        /// </summary>
        /// <param name="isArray"></param>
        public PsiValueBuilder(bool isArray)
        {
            _isArray = isArray;
        }

        /// <summary>
        /// Create a new Psi vlaue
        /// </summary>
        /// <param name="value">Object containing the value to be converted</param>
        /// <returns>A generic psi value</returns>
        public IPSIValue Create(object value)
        {
            // The casts throw InvalidCastException if the value's runtime type does not match T
            // and the array flag.
            return _isArray 
                ? (IPSIValue) new PSIValueArray<T>((T[]) value) 
                : new PSIValue<T>((T) value);
        }
    }
    #endregion
    #region PSI value factory

    /// <summary>
    /// Stores a dictionary of builders that are used to create psi values
    /// </summary>
    internal class PsiValueFactory
    {
        /// <summary>
        /// Keyed by the full runtime type, so int and int[] get separate builders. A plain
        /// Dictionary with no locking, so concurrent callers are not guarded against here.
        /// </summary>
        readonly IDictionary<Type, IPsiValueBuilder> _builders = new Dictionary<Type, IPsiValueBuilder>();

        /// <summary>
        /// Create a straightforward PSI value
        /// </summary>
        /// <param name="value">Specific datatype</param>
        /// <returns>Generic PSi value</returns>
        public IPSIValue CreatePsiValue(object value)
        {
            var objectType = value.GetType();

            IPsiValueBuilder builder;
            if (!_builders.TryGetValue(objectType, out builder))
            {
                var isArray = false;
                var objectValueType = objectType;
                // For arrays the builder is generic over the element type, with the array flag
                // set.
                if (objectType.IsArray)
                {
                    objectValueType = objectType.GetElementType();
                    isArray = true;
                }

                object[] parameters = new object[] { isArray };

                // MakeGenericType throws ArgumentException when the element type does not satisfy
                // the IConvertible and IComparable<T> constraints, so unsupported values fail
                // here.
                var PsiValueType = typeof(PsiValueBuilder<>).MakeGenericType(objectValueType);
                builder = (IPsiValueBuilder)Activator.CreateInstance(PsiValueType, parameters);
                _builders.Add(objectType, builder);
            }

            return builder.Create(value);
        }
    }
    #endregion

}
