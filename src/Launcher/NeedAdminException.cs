/*
 * An exception type that carries only a message, adding no other state.
 */
using System;

namespace SolbeFen
{
    internal class NeedAdminException : Exception
    {
        public NeedAdminException(string m) : base(m) { }
    }
}
