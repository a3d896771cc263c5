using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace MqUtilsNET
{
    /// <summary>
    /// Adds the name of the method that caught an exception to it before it is logged or thrown
    /// on. The original exception stays as InnerException.
    /// </summary>
    public static class MqException
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Exception Wrap(Exception ex)
        {
            if (ex == null)
            {
                return null;
            }
            var caller = new StackFrame(1, false).GetMethod();
            string where = caller == null ? "" : caller.DeclaringType?.FullName + "." + caller.Name;
            return new Exception(where + ": " + ex.Message, ex);
        }
    }
}
