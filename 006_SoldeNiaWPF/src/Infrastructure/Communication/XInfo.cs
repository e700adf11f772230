using System.Collections.Generic;

namespace SoldeNia.WPF.Infrastructure.Communication
{
    /// <summary>
    /// One entry of a settings file: its name, its text and its attributes.
    /// </summary>
    public class XInfo
    {
        public string Name { get; set; }

        public string Value { get; set; }

        public Dictionary<string, string> Attributes { get; set; } = new();
    }
}
