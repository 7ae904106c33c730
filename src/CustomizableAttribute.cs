using System;

namespace Veldevik.Scripter.Debugger
{
    /// <summary>
    /// Marks a class whose virtual members a host may override to customize the debugger.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class CustomizableAttribute : Attribute
    {
    }
}
