/*
 * Holds a reference that threads update without locks. SetValue reads the current value, computes
 * a replacement, and swaps it in with compare-exchange, retrying whenever another thread changed
 * it in between. An extension method wraps any reference in one.
 */
using System;
using System.Threading;

namespace Lantedor.Atomic
{
    public class AtomicReference<T> where T : class
    {
        //class documentation: http://msdn.microsoft.com/en-us/library/system.threading.interlocked.compareexchange.aspx

        private T m_value;

        public T Value
        {
            get
            {
                return Volatile.Read(ref this.m_value);
            }
        }

        public AtomicReference( T initialValue = null )
        {
            this.m_value = initialValue;
        }

        /// <summary>
        /// Under contention the delegate can run several times, so it must compute its result only
        /// from its argument.
        /// </summary>
        public void SetValue( Func<T, T> setValue )
        {
            T original;
            T newValue;

            do
            {
                original = Value;
                newValue = setValue( original );
            }
            while (Interlocked.CompareExchange(ref this.m_value, newValue, original) != original);
        }
    }

    public static class AtomicReference
    {
        public static AtomicReference<T> ToAtomicReference<T>( this T instance ) where T : class
        {
            return new AtomicReference<T>( instance );
        }
    }
}
