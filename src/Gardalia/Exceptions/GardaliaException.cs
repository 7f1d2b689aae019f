/*
 * Base derived from Exception that many Gardalia exception types extend, optionally with a
 * message.
 */
using System;

namespace Gardalia.Exceptions
{
    public class GardaliaException : Exception
    {
        public GardaliaException() : base() { }
        public GardaliaException(string message) : base(message) { }
    }
}
