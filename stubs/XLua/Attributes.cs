// Stand-in for xLua's configuration attributes (not xLua).
using System;

namespace XLua
{
    // Marks a type, or a static IEnumerable<Type> member listing types, whose extension methods
    // Lua reaches as instance methods.
    public class ReflectionUseAttribute : Attribute
    {
    }
}
