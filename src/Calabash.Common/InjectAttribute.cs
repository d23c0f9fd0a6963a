using System;

namespace Calabash.Common
{
    /// <summary>
    /// Marks a class the program builds once, filling its constructor from the other marked classes.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public sealed class InjectAttribute : Attribute
    {
    }
}
