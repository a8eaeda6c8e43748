/*
 * An exception that appends a resource number and a hex offset to its message, and also keeps both
 * values as fields.
 */
using System;

namespace DragonWars.Vm
{
    /// <summary>Error thrown by the VM with call-site context.</summary>
    public sealed class DwVmException : Exception
    {
        public int Resource;
        public int Offset;
        public DwVmException(string msg, int res, int off)
            : base(msg + " (res " + res + " @0x" + off.ToString("x4") + ")")
        {
            this.Resource = res;
            this.Offset = off;
        }
    }
}
