/*
 * An exception holding only a message, which an explicit cast from string creates.
 */
using System;

namespace Aoc
{
    public class E : Exception
    {
        public E(string message)
            : base(message)
        {
        }
        public static explicit operator E(string message)
        {
            return new E(message);
        }
    }
}
