// Stand-in of Xamarin.Android's Java.Lang and Java.Interop bindings: plain .NET classes with the
// members the app calls.
using System;

namespace Java.Lang
{
    public class Object : IDisposable
    {
        /// <summary>
        /// This Dispose does nothing, unlike Xamarin.Android's, which releases the object's Java
        /// peer reference.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public interface ICharSequence
    {
    }

    public class String : Object, ICharSequence
    {
        private readonly string m_value;

        public String(string value)
        {
            m_value = value;
        }

        public override string ToString()
        {
            return m_value;
        }
    }

    public interface IRunnable
    {
        void Run();
    }

    public class Runnable : Object, IRunnable
    {
        private readonly Action m_action;

        public Runnable(Action action)
        {
            m_action = action;
        }

        public void Run()
        {
            m_action?.Invoke();
        }
    }

    public class RuntimeException : System.Exception
    {
        public RuntimeException(string message) : base(message)
        {
        }
    }

    public static class Math
    {
    }
}

namespace Java.Interop
{
}
