/*
 * Exception for edge streaming failures that carries only a message.
 */
using System;

namespace DravaFen.Features.Edge
{
    public class EdgeStreamingException : Exception
    {
        public EdgeStreamingException(string message) : base(message)
        {
        }
    }
}
