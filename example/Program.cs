/*
 * Shows two kinds of mock over one interface. A Mock answers any call that matches one of its
 * entries and throws when no entry fits. A SequenceMock's expectations must be called in the order
 * they were added, and Verify checks them afterwards.
 */
using System;
using Microsoft.VisualStudio.TestTools.MockObjects;

namespace Example
{
    public interface IGreeter
    {
        string Greet(string name);
        int Count(string text);
    }

    public static class Program
    {
        public static void Main()
        {
            // a mock with a configured return value and an argument constraint
            Mock<IGreeter> mock = new Mock<IGreeter>();
            mock.Implement("Greet", new object[] { "Ann" }, (object)"Hello, Ann");
            // The constraint accepts any non-null string, so the Count call below returns 42
            // whatever text it gets.
            mock.Implement("Count", new object[] { MockConstraint.IsNotNull<string>() }, (object)42);

            IGreeter greeter = mock.Instance;
            Console.WriteLine("Greet(\"Ann\") = " + greeter.Greet("Ann"));
            Console.WriteLine("Count(\"anything\") = " + greeter.Count("anything"));

            // a call that nothing configured
            try
            {
                // Greet was configured only for "Ann", so this call finds no entry and throws.
                greeter.Greet("Bob");
            }
            catch (MockNotImplementedException e)
            {
                Console.WriteLine("Greet(\"Bob\") threw: " + e.Message);
            }

            // a sequence of expected calls
            SequenceMock<IGreeter> sequence = new SequenceMock<IGreeter>();
            sequence.AddExpectation("Greet", new object[] { "Ann" }, (object)"first");
            sequence.AddExpectation("Count", new object[] { "Ann" }, (object)3);

            Console.WriteLine("sequence Greet(\"Ann\") = " + sequence.Instance.Greet("Ann"));
            Console.WriteLine("sequence Count(\"Ann\") = " + sequence.Instance.Count("Ann"));
            // Throws if an expectation is left unused; here the two calls above consumed both.
            sequence.Verify();
            Console.WriteLine("sequence verified");
        }
    }
}
