/*
 * Event data that hands an ISerialMatcher to handlers; VideoSource has a private setter, and the
 * constructor leaves it at 0.
 */
using SoldeNia.WPF.Infrastructure.Communication;
using System;

namespace SymeBex.Overlay
{
    public class MatcherCreatedEventArgs : EventArgs
    {
        public MatcherCreatedEventArgs(ISerialMatcher matcher)
        {
            this.Matcher = matcher;
        }

        public ISerialMatcher Matcher { get; private set; }
        public int VideoSource { get; private set; }
    }
}
