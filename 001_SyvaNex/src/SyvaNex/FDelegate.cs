/*
 * Declares delegate shapes taking zero to three arguments and returning nothing, bool, float, int
 * or object; only the void-returning Callback also has a four-argument form. Parameters marked in
 * are contravariant, so a handler written for a base type can be assigned where a derived type is
 * expected.
 */
namespace SyvaNex
{
    public delegate void Callback();

    public delegate bool CallbackBool();

    public delegate bool CallbackBool<in T>(T arg0);

    public delegate bool CallbackBool<in T, in T1>(T arg0, T1 arg1);

    public delegate bool CallbackBool<in T, in T1, in T2>(T arg0, T1 arg1, T2 arg2);

    public delegate float CallbackFloat();

    public delegate float CallbackFloat<in T>(T arg0);

    public delegate float CallbackFloat<in T, in T1>(T arg0, T1 arg1);

    public delegate float CallbackFloat<in T, in T1, in T2>(T arg0, T1 arg1, T2 arg2);

    public delegate int CallbackInt();

    public delegate int CallbackInt<in T>(T arg0);

    public delegate int CallbackInt<in T, in T1>(T arg, T1 arg1);

    public delegate int CallbackInt<in T, in T1, in T2>(T arg0, T1 arg1, T2 arg2);

    public delegate object CallbackObj();

    public delegate object CallbackObj<in T>(T arg0);

    public delegate object CallbackObj<in T, in T1>(T arg, T1 arg1);

    public delegate object CallbackObj<in T, in T1, in T2>(T arg0, T1 arg1, T2 arg2);

    public delegate void Callback<in T>(T arg0);

    public delegate void Callback<in T, in T1>(T arg0, T1 arg1);

    public delegate void Callback<in T, in T1, in T2>(T arg0, T1 arg1, T2 args2);

    /// <summary>
    /// T3 has no in modifier, so it is invariant: a handler's fourth parameter type must match
    /// exactly, while the first three may be base types.
    /// </summary>
    public delegate void Callback<in T, in T1, in T2, T3>(T arg0, T1 arg1, T2 args2, T3 args3);
}
