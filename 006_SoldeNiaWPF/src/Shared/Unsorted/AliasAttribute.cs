using System;

namespace SoldeNia.WPF.Shared.Unsorted
{
    /// <summary>
    /// Another name under which a member is known, such as an older remote command name.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Method, AllowMultiple = true)]
    public sealed class AliasAttribute : Attribute
    {
        public AliasAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }
}
