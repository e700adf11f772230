/*
 * Converts between Type objects and name pairs for serialized data. Two fixed type names map
 * straight to types in this program. Any other name is looked up with Type.GetType, qualified by
 * the assembly name when one is given, and returns null instead of throwing when it is not found.
 */
using System;

namespace DravaFen.Features.EthernetInput
{
    public static class RobinsonTypeResolver
    {
        public static void GetTypeName(Type serializedType , out string assemblyName , out string typeName)
        {
            assemblyName = serializedType.Assembly.FullName;
            typeName = serializedType.FullName;
        }
        public static System.Type Resolve(string assemblyName , string typeName)
        {
            // An empty or whitespace type name resolves to null no matter what the assembly name
            // is.
            if (string.IsNullOrWhiteSpace(typeName))
            {
                return null;
            }
            else if (typeName == "SymeBex.FenreRia.ViewModels.EthernetInputVM")
            {
                return typeof(MPLinkInputVM);
            }
            else if (typeName == "SymeBex.DVR.ViewModels.SoldeNiaRecordingVM")
            {
                return typeof(Recording.SoldeNiaRecorderVM);
            }
            if (!string.IsNullOrWhiteSpace(assemblyName))
            {
                return Type.GetType($"{typeName}, {assemblyName}" , false);
            }
            return Type.GetType(typeName , false);
        }
    }
}
