/*
 * A string-keyed dictionary that adds nothing to Dictionary.
 */
using System.Collections.Generic;

namespace Aoc.Collections
{
    public class DSi<T> : Dictionary<string, T>
    {
    }
}
