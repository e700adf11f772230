using System;

namespace SoldeNia.WPF.Shared.Unsorted
{
    /// <summary>
    /// Marks a command that may be run remotely, under <see cref="Name"/> (empty: the member's
    /// own name). The flags say whether it depends on the state of the object, whether it must
    /// run on the UI thread and whether it answers with a value.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Method, AllowMultiple = false)]
    public sealed class RemoteCommandAttribute : Attribute
    {
        public RemoteCommandAttribute(string name, bool dependsOn = true, bool onUIThread = false, bool returnsValue = false)
        {
            Name = name;
            DependsOn = dependsOn;
            OnUIThread = onUIThread;
            ReturnsValue = returnsValue;
        }

        public string Name { get; }

        public bool DependsOn { get; }

        public bool OnUIThread { get; }

        public bool ReturnsValue { get; }
    }
}
