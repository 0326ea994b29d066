/*
 * Holds one named query parameter: a name, a value of any type and a DataParameterType, defaulting
 * to empty name and value with eDataDefault, plus a copy constructor.
 */
namespace Torleren.Platform.Data
{
    public class DataParameter
    {
        public string ParameterName
        {
            get;
            set;
        }

        public object ParameterValue
        {
            get;
            set;
        }

        public DataParameterType ParameterType
        {
            get;
            set;
        }

        public DataParameter()
    	{
            ParameterName = "";
            ParameterValue = "";
            ParameterType = DataParameterType.eDataDefault;
	    }

        public DataParameter(string parameterName, object parameterValue, DataParameterType parameterType) : this()
        {
            ParameterName = parameterName;
            ParameterValue = parameterValue;
            ParameterType = parameterType;
        }

        public DataParameter(DataParameter original) : this()
        {
            // A null original keeps the defaults; the value reference is copied, so both objects
            // share it.
            if(original == null) { return; }
            ParameterName = original.ParameterName;
            ParameterValue = original.ParameterValue;
            ParameterType = original.ParameterType;
        }
    }
}
