/*
 * Declares the types the mock tests are built on: ICalculator with overloads, a property, an
 * event, out and ref parameters and a generic method. IExtra and the open IOpen<T> serve as
 * additional interfaces. Account is abstract, with protected, abstract, internal and non-virtual
 * members; Closed is a sealed class; and SumHandler is a sample IMockHandler.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using Microsoft.VisualStudio.TestTools.MockObjects;

// The generated assemblies are named X, and X may see this assembly's internals.
[assembly: MockAssemblyName("X")]
[assembly: InternalsVisibleTo("X")]

namespace MockObjects.Tests
{
    public interface ICalculator
    {
        int Add(int a, int b);
        int Add(int a, int b, int c);
        string Name { get; set; }
        event EventHandler Changed;
        bool TryGet(string key, out int value);
        void Twice(ref int value);
        T Echo<T>(T value);
        int Length(string text);
    }

    public interface IExtra
    {
        string Describe();
    }

    public interface IOpen<T>
    {
    }

    public abstract class Account
    {
        private readonly string _owner;

        public Account()
            : this("nobody")
        {
        }

        public Account(string owner)
        {
            _owner = owner;
        }

        public string Owner
        {
            get { return _owner; }
        }

        public virtual int Balance()
        {
            return 10;
        }

        public int Report()
        {
            // Not virtual; its result comes from whatever Fee and Interest return.
            return Fee() + Interest();
        }

        public virtual T Echo<T>(T value)
        {
            return value;
        }

        protected virtual int Fee()
        {
            return 1;
        }

        protected abstract int Interest();

        internal virtual string Secret()
        {
            return "real";
        }
    }

    public sealed class Closed
    {
    }

    public class SumHandler : IMockHandler
    {
        public object InvokeMethod(object obj, MethodInfo method, object[] arguments)
        {
            // Unboxes the first two arguments as int, so it fits only calls whose first two
            // arguments are ints, such as Add(2, 3).
            return (int)arguments[0] + (int)arguments[1];
        }
    }
}
