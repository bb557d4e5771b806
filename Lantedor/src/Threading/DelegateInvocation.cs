/*
 * Invocations of a delegate with its arguments bound at creation, queued by WorkerThread and
 * WorkScheduler and run later through IDelegateInvocation / IFunctionInvocation.
 */
using System;

namespace Lantedor.Threading
{
    internal sealed class DelegateInvocation : IDelegateInvocation
    {
        private readonly Action m_method;

        public DelegateInvocation(Action method)
        {
            m_method = method;
        }

        public void Invoke()
        {
            m_method();
        }
    }

    internal sealed class DelegateInvocation<T> : IDelegateInvocation
    {
        private readonly Action<T> m_method;
        private readonly T m_arg;

        public DelegateInvocation(Action<T> method, T arg)
        {
            m_method = method;
            m_arg = arg;
        }

        public void Invoke()
        {
            m_method(m_arg);
        }
    }

    internal sealed class DelegateInvocation<T1, T2> : IDelegateInvocation
    {
        private readonly Action<T1, T2> m_method;
        private readonly T1 m_arg1;
        private readonly T2 m_arg2;

        public DelegateInvocation(Action<T1, T2> method, T1 arg1, T2 arg2)
        {
            m_method = method;
            m_arg1 = arg1;
            m_arg2 = arg2;
        }

        public void Invoke()
        {
            m_method(m_arg1, m_arg2);
        }
    }

    internal sealed class DelegateInvocation<T1, T2, T3> : IDelegateInvocation
    {
        private readonly Action<T1, T2, T3> m_method;
        private readonly T1 m_arg1;
        private readonly T2 m_arg2;
        private readonly T3 m_arg3;

        public DelegateInvocation(Action<T1, T2, T3> method, T1 arg1, T2 arg2, T3 arg3)
        {
            m_method = method;
            m_arg1 = arg1;
            m_arg2 = arg2;
            m_arg3 = arg3;
        }

        public void Invoke()
        {
            m_method(m_arg1, m_arg2, m_arg3);
        }
    }

    internal sealed class DelegateInvocation<T1, T2, T3, T4> : IDelegateInvocation
    {
        private readonly Action<T1, T2, T3, T4> m_method;
        private readonly T1 m_arg1;
        private readonly T2 m_arg2;
        private readonly T3 m_arg3;
        private readonly T4 m_arg4;

        public DelegateInvocation(Action<T1, T2, T3, T4> method, T1 arg1, T2 arg2, T3 arg3, T4 arg4)
        {
            m_method = method;
            m_arg1 = arg1;
            m_arg2 = arg2;
            m_arg3 = arg3;
            m_arg4 = arg4;
        }

        public void Invoke()
        {
            m_method(m_arg1, m_arg2, m_arg3, m_arg4);
        }
    }

    internal sealed class FunctionInvocation<TResult> : IFunctionInvocation<TResult>
    {
        private readonly Func<TResult> m_method;

        public FunctionInvocation(Func<TResult> method)
        {
            m_method = method;
        }

        public TResult Invoke()
        {
            return m_method();
        }
    }

    internal sealed class FunctionInvocation<T, TResult> : IFunctionInvocation<TResult>
    {
        private readonly Func<T, TResult> m_method;
        private readonly T m_arg;

        public FunctionInvocation(Func<T, TResult> method, T arg)
        {
            m_method = method;
            m_arg = arg;
        }

        public TResult Invoke()
        {
            return m_method(m_arg);
        }
    }

    internal sealed class FunctionInvocation<T1, T2, TResult> : IFunctionInvocation<TResult>
    {
        private readonly Func<T1, T2, TResult> m_method;
        private readonly T1 m_arg1;
        private readonly T2 m_arg2;

        public FunctionInvocation(Func<T1, T2, TResult> method, T1 arg1, T2 arg2)
        {
            m_method = method;
            m_arg1 = arg1;
            m_arg2 = arg2;
        }

        public TResult Invoke()
        {
            return m_method(m_arg1, m_arg2);
        }
    }

    internal sealed class FunctionInvocation<T1, T2, T3, TResult> : IFunctionInvocation<TResult>
    {
        private readonly Func<T1, T2, T3, TResult> m_method;
        private readonly T1 m_arg1;
        private readonly T2 m_arg2;
        private readonly T3 m_arg3;

        public FunctionInvocation(Func<T1, T2, T3, TResult> method, T1 arg1, T2 arg2, T3 arg3)
        {
            m_method = method;
            m_arg1 = arg1;
            m_arg2 = arg2;
            m_arg3 = arg3;
        }

        public TResult Invoke()
        {
            return m_method(m_arg1, m_arg2, m_arg3);
        }
    }

    internal sealed class FunctionInvocation<T1, T2, T3, T4, TResult> : IFunctionInvocation<TResult>
    {
        private readonly Func<T1, T2, T3, T4, TResult> m_method;
        private readonly T1 m_arg1;
        private readonly T2 m_arg2;
        private readonly T3 m_arg3;
        private readonly T4 m_arg4;

        public FunctionInvocation(Func<T1, T2, T3, T4, TResult> method, T1 arg1, T2 arg2, T3 arg3, T4 arg4)
        {
            m_method = method;
            m_arg1 = arg1;
            m_arg2 = arg2;
            m_arg3 = arg3;
            m_arg4 = arg4;
        }

        public TResult Invoke()
        {
            return m_method(m_arg1, m_arg2, m_arg3, m_arg4);
        }
    }
}
