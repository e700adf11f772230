using System;

namespace SoldeNia.Core.Desktop.Attributes
{
    /// <summary>
    /// Tags a class that support logging, so that the logger can find it and skip those that aren't loggable. This also makes
    /// it so that you can skip logging a loggable class, which could be useful, for example, when running sim processes.
    /// </summary>
    public class Loggable : Attribute
    {
        public Loggable()
        { }
    }
}
