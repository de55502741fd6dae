/*
 * Base attribute for method hooks; subclasses override Executing, Executed or both, and Order sets
 * their sequence, lowest first in the tests.
 */
using System;

namespace VelraTro.DynamicProxy
{
    [AttributeUsage(AttributeTargets.Method)]
    public abstract class InterceptorAttribute : Attribute
    {
        public int Order { get; set; }

        public virtual void Executing(InterceptorContext context)
        {
        }

        public virtual void Executed(InterceptorContext context)
        {
        }

    }

}
