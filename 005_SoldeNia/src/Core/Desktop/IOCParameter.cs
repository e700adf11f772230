/*
 * Holds a name and a value for one parameter. Both are set once in the constructor, and either may
 * be null.
 */
using System.Runtime.CompilerServices;

namespace SoldeNia.Core.Desktop
{
    public class IOCParameter
    {
        public string ParameterName { get; } = string.Empty;

        public IOCParameter(string parameterName, object parameterValue)
        {
            ParameterName = parameterName;
            ParameterValue = parameterValue;
        }

        public object ParameterValue { get; }
    }
}
