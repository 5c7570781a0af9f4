/*
 * Delegate type for methods that take an Action callback and return nothing.
 */
using System;

namespace AlbeDor.MathLib
{
    public delegate void WaitForUnLockDelegate(Action callBack);
}
