/*
 * Exception type carrying only a message; it adds no fields or behavior.
 */
using System;

namespace BadassVpn
{
    public sealed class AccessProblem : Exception
    {
        public AccessProblem(string message) : base(message)
        {
        }
    }
}
