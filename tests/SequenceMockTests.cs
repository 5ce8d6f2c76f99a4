/*
 * Tests SequenceMock<T>, where each expectation is consumed by exactly one call, in the order
 * added, and answers that call as a Mock entry would. A call that does not fit the next
 * expectation throws SequenceMockException without consuming it, so the right call can still
 * follow. Verify throws while expectations remain, and once any call has failed it rethrows that
 * first failure. Reset starts the sequence over, and entries added with Implement sit outside the
 * sequence.
 */
using System;
using System.Reflection;
using Microsoft.VisualStudio.TestTools.MockObjects;
using Xunit;

namespace MockObjects.Tests
{
    public class SequenceMockTests
    {
        [Fact]
        public void CallsInOrderGetTheirAnswers()
        {
            SequenceMock<ICalculator> mock = new SequenceMock<ICalculator>();
            // The answer kinds are the same as for Mock: a value, out values, an exception, a
            // MockDelegate, a typed delegate and an IMockHandler.
            mock.AddExpectation("Add", new object[] { 1, 2 }, (object)3);
            mock.AddExpectation("TryGet", new object[] { "k", 0 }, new object[] { null, 7 }, (object)true);
            mock.AddExpectation("Twice", new object[] { 1 }, new InvalidOperationException("boom"));
            mock.AddExpectation("Length", new object[] { "ab" }, (MockDelegate)((o, m, a) => 2));
            mock.AddExpectationAs<Func<object, MethodBase, object[], object>>(
                "Length",
                new object[] { MockConstraint.IsAnything<string>() },
                (o, m, a) => ((string)a[0]).Length * 10);
            mock.AddExpectation("Add", new object[] { 2, 3 }, new SumHandler());

            ICalculator calculator = mock.Instance;
            int value;
            Assert.Equal(3, calculator.Add(1, 2));
            Assert.True(calculator.TryGet("k", out value));
            Assert.Equal(7, value);
            int number = 1;
            Assert.Equal("boom", Assert.Throws<InvalidOperationException>(() => calculator.Twice(ref number)).Message);
            Assert.Equal(2, calculator.Length("ab"));
            // The typed delegate returns the length times ten: 3 × 10 = 30.
            Assert.Equal(30, calculator.Length("abc"));
            Assert.Equal(5, calculator.Add(2, 3));
            // Passes because all six expectations were consumed.
            mock.Verify();
        }

        [Fact]
        public void MismatchedCallsThrowWhatWasExpectedAndWhatCame()
        {
            SequenceMock<ICalculator> mock = new SequenceMock<ICalculator>(typeof(IExtra));
            mock.AddExpectation(new MethodId(typeof(IExtra), "Describe"), (object)"d");
            mock.AddExpectation("Add", new object[] { 1, 2, 3 }, (object)6);
            mock.AddExpectation("Add", new object[] { 1, 2 }, (object)3);
            mock.AddExpectation(new MethodId("Echo", typeof(int)), new object[] { 1 }, (object)1);

            ICalculator calculator = mock.Instance;
            // The next expectation is IExtra.Describe, so a call on ICalculator fails on the
            // declaring type first.
            SequenceMockException e = Assert.Throws<SequenceMockException>(() => calculator.Add(1, 2));
            Assert.Equal("Expected call on class/interface 'MockObjects.Tests.IExtra', but class/interface 'MockObjects.Tests.ICalculator' was called.", e.Message);
            // The failed call consumed nothing, so Describe is still next.
            Assert.Equal("d", ((IExtra)calculator).Describe());
            e = Assert.Throws<SequenceMockException>(() => calculator.Length("a"));
            Assert.Equal("Class 'MockObjects.Tests.ICalculator' method Add was expected to be called, but instead method Length was called.", e.Message);
            e = Assert.Throws<SequenceMockException>(() => calculator.Add(1, 2));
            // The expected Add has three arguments, so the two-argument overload is refused on
            // count before any values are compared.
            Assert.Equal("Call to method MockObjects.Tests.ICalculator.Add expected 3 argument(s), but 2 were provided.", e.Message);
            e = Assert.Throws<SequenceMockException>(() => calculator.Add(1, 2, 4));
            // Values are checked one by one, and the message names the first differing parameter,
            // c.
            Assert.Equal("Class/interface 'MockObjects.Tests.ICalculator' method Add was called, but argument c was not equal to the expected value, expected: '3' but was: '4'.", e.Message);
            Assert.Equal(6, calculator.Add(1, 2, 3));
            Assert.Equal(3, calculator.Add(1, 2));
            e = Assert.Throws<SequenceMockException>(() => calculator.Echo("x"));
            // Echo<string> does not fit the expected Echo<int>.
            Assert.Equal("Call to method MockObjects.Tests.ICalculator.Echo was not made with the expected generic arguments.", e.Message);
            Assert.Equal(1, calculator.Echo(1));
            e = Assert.Throws<SequenceMockException>(() => calculator.Echo(1));
            // All four expectations are used up, so any further call fails.
            Assert.Equal("Interface or class 'MockObjects.Tests.ICalculator' was called more times than was expected; method Echo.", e.Message);
        }

        [Fact]
        public void VerifyRethrowsTheFirstFailureAndResetStartsOver()
        {
            SequenceMock<ICalculator> mock = new SequenceMock<ICalculator>();
            mock.AddExpectation("Add", new object[] { 1, 2 }, (object)3);
            mock.AddExpectation("Length", new object[] { "ab" }, (object)2);
            ICalculator calculator = mock.Instance;

            Assert.Equal(3, calculator.Add(1, 2));
            // Verify reports how many expectations were met and names the first one never called.
            SequenceMockException e = Assert.Throws<SequenceMockException>(() => mock.Verify());
            Assert.Equal("1 of 2 expectations were met; method MockObjects.Tests.ICalculator.Length was not called.", e.Message);

            // Length is now next, so repeating Add fails. The later Length("x") fails on its
            // argument, and Verify rethrows the first of these two failures.
            SequenceMockException first = Assert.Throws<SequenceMockException>(() => calculator.Add(1, 2));
            Assert.Throws<SequenceMockException>(() => calculator.Length("x"));
            Assert.Same(first, Assert.Throws<SequenceMockException>(() => mock.Verify()));

            // Reset clears both the consumed count and the recorded failure, so the same sequence
            // can run again and verify.
            mock.Reset();
            Assert.Equal(3, calculator.Add(1, 2));
            Assert.Equal(2, calculator.Length("ab"));
            mock.Verify();
        }

        [Fact]
        public void ImplementedMethodsAnswerOutOfSequence()
        {
            SequenceMock<ICalculator> mock = new SequenceMock<ICalculator>();
            mock.AddExpectation("Add", new object[] { 1, 2 }, (object)3);
            // This Length entry answers before, between and after the sequence calls without using
            // up an expectation, and Verify needs only the Add expectation.
            mock.Implement("Length", new object[] { "zz" }, (object)0);

            Assert.Equal(0, mock.Instance.Length("zz"));
            Assert.Equal(3, mock.Instance.Add(1, 2));
            Assert.Equal(0, mock.Instance.Length("zz"));
            mock.Verify();
        }

        [Fact]
        public void RepeatedWildcardExpectationLetsClassCodeRun()
        {
            SequenceMock<Account> mock = new SequenceMock<Account>();
            MethodId echo = new MethodId("Echo", new Type[] { null });
            // Each of the two identical wildcard expectations is consumed once: the first by
            // Echo<string>, the second by Echo<int>. MockDefaultHandler runs Account.Echo, which
            // returns its argument.
            mock.AddExpectation(echo, new object[] { MockConstraint.IsAnything("T") }, MockDefaultHandler.Instance);
            mock.AddExpectation(echo, new object[] { MockConstraint.IsAnything("T") }, MockDefaultHandler.Instance);

            Assert.Equal("a", mock.Instance.Echo("a"));
            Assert.Equal(2, mock.Instance.Echo(2));
            mock.Verify();
        }
    }
}
