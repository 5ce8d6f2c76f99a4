/*
 * Drives Mock<T> end to end. Entries added with Implement or ImplementAs are keyed by method name
 * or MethodId plus arguments, and mock.Instance answers calls that match an entry. An answer may
 * be a plain value, output values for out and ref parameters, an exception to throw, a
 * MockDelegate, a typed delegate or an IMockHandler. MockDefaultHandler instead runs the mocked
 * class's own code. Calls with no entry throw MockNotImplementedException, and configuration that
 * does not fit is refused when Implement is called.
 */
using System;
using System.Reflection;
using Microsoft.VisualStudio.TestTools.MockObjects;
using Xunit;

namespace MockObjects.Tests
{
    public class MockTests
    {
        [Fact]
        public void InterfaceMockAnswersConfiguredCalls()
        {
            Mock<ICalculator> mock = new Mock<ICalculator>();
            mock.Implement("Add", new object[] { 1, 2 }, (object)3);
            // Property and event accessors are configured by their accessor method names; void
            // methods take an entry with arguments and no return value.
            mock.Implement("get_Name", (object)"calc");
            mock.Implement("set_Name", new object[] { "x" });
            EventHandler handler = delegate { };
            mock.Implement("add_Changed", new object[] { handler });
            // Methods inherited from object need a MethodId that names the declaring type.
            mock.Implement(new MethodId(typeof(object), "ToString"), (object)"mocked");

            ICalculator calculator = mock.Instance;
            // These calls would throw if their arguments did not match the configured set_Name and
            // add_Changed entries.
            calculator.Name = "x";
            calculator.Changed += handler;
            Assert.Equal(3, calculator.Add(1, 2));
            Assert.Equal("calc", calculator.Name);
            Assert.Equal("mocked", calculator.ToString());

            // Entries match on arguments as well as name, so Add(2, 2) finds none even though
            // Add(1, 2) is configured.
            MockNotImplementedException e = Assert.Throws<MockNotImplementedException>(() => calculator.Add(2, 2));
            Assert.Equal("Method 'MockObjects.Tests.ICalculator.Add' was not expected.", e.Message);
            // Only add_Changed was configured, so removing the handler has no entry.
            e = Assert.Throws<MockNotImplementedException>(() => calculator.Changed -= handler);
            Assert.Equal("Method 'MockObjects.Tests.ICalculator.remove_Changed' was not expected.", e.Message);
        }

        [Fact]
        public void ClassMockRunsOwnCodeAndInterceptsImplementedMembers()
        {
            Mock<Account> mock = new Mock<Account>();
            // Picks Account(string) as the constructor for the instance, and the create arguments
            // are passed to it, so Owner reads "ann".
            mock.SetConstructor(typeof(string));
            mock.SetCreateArguments("ann");
            // Protected members, including the abstract Interest, are configured by name.
            mock.Implement("Fee", (object)5);
            mock.Implement("Interest", (object)7);

            Account account = mock.Instance;
            Assert.Equal("ann", account.Owner);
            // Balance has no entry, so the class's own body returns 10. Report is not virtual, but
            // it calls the intercepted Fee and Interest: 5 + 7 = 12.
            Assert.Equal(10, account.Balance());
            Assert.Equal(12, account.Report());
            // An entry added after Instance was read still takes effect on the next call.
            mock.Implement("Balance", (object)99);
            Assert.Equal(99, account.Balance());

            NotSupportedException sealedError = Assert.Throws<NotSupportedException>(() => new Mock<Closed>());
            Assert.Equal("Can not create a mock of a sealed type: 'MockObjects.Tests.Closed'.", sealedError.Message);
            // No constructor of Account takes an int, and none takes two arguments.
            MissingMethodException constructorError = Assert.Throws<MissingMethodException>(() => new Mock<Account>().SetConstructor(typeof(int)));
            Assert.Equal("Unknown constructor for 'MockObjects.Tests.Account'.", constructorError.Message);
            constructorError = Assert.Throws<MissingMethodException>(() => new Mock<Account>().SetCreateArguments(1, 2));
            Assert.Equal("Unknown constructor for 'MockObjects.Tests.Account'.", constructorError.Message);
        }

        [Fact]
        public void OutAndRefArgumentsReceiveOutputValues()
        {
            Mock<ICalculator> mock = new Mock<ICalculator>();
            // The input array has a slot for every parameter, with 0 filling the out position. The
            // output array is laid out the same way, with null for the plain key and 42 for value.
            mock.Implement("TryGet", new object[] { "k", 0 }, new object[] { null, 42 }, (object)true);
            // For a ref parameter, the input 4 must match the value passed in, and the output 8
            // replaces it.
            mock.Implement("Twice", new object[] { 4 }, new object[] { 8 });

            int value;
            Assert.True(mock.Instance.TryGet("k", out value));
            Assert.Equal(42, value);
            int number = 4;
            mock.Instance.Twice(ref number);
            Assert.Equal(8, number);
        }

        [Fact]
        public void OutputArgumentsAndReturnValuesThatDoNotFitAreRefused()
        {
            Mock<ICalculator> mock = new Mock<ICalculator>();

            // Add has no out or ref parameter to receive these outputs.
            ArgumentException e = Assert.Throws<ArgumentException>(() => mock.Implement("Add", new object[] { 1, 2 }, new object[] { 0, 0 }, (object)3));
            Assert.Equal("Output arguments were specified for a method without out or ref parameters.", e.Message);
            // TryGet has an out parameter, so output values are required.
            e = Assert.Throws<ArgumentException>(() => mock.Implement("TryGet", new object[] { "k", 0 }, (object)true));
            Assert.Equal("Output arguments must be specified for a method with out parameters.", e.Message);
            // The string "x" can not be stored in the int out parameter.
            e = Assert.Throws<ArgumentException>(() => mock.Implement("TryGet", new object[] { "k", 0 }, new object[] { null, "x" }, (object)true));
            Assert.Equal("The output arguments do not match the parameters of the method.", e.Message);
            e = Assert.Throws<ArgumentException>(() => mock.Implement("Add", new object[] { 1, 2 }, (object)"three"));
            Assert.Equal("The return value does not match the return type of the method.", e.Message);

            // A method with only ref parameters may be given no output arguments.
            mock.Implement("Twice", new object[] { 1 });
            // With no output values given, the ref argument keeps what the caller passed.
            int number = 1;
            mock.Instance.Twice(ref number);
            Assert.Equal(1, number);
        }

        [Fact]
        public void HandlersThrowRunDelegatesAndAnswer()
        {
            Mock<ICalculator> mock = new Mock<ICalculator>();
            InvalidOperationException boom = new InvalidOperationException("boom");
            // An exception given as the answer is thrown, and the assertion below checks that it
            // is the same instance.
            mock.Implement("Add", new object[] { 0, 0 }, boom);
            // The delegate receives the mock instance, the called method and the argument array,
            // and its return value becomes the result.
            mock.Implement("Length", new object[] { MockConstraint.IsAnything<string>() }, (MockDelegate)((o, m, a) => ((string)a[0]).Length));
            mock.ImplementAs<Func<object, MethodBase, object[], object>>(
                "Twice",
                new object[] { MockConstraint.IsAnything<int>() },
                (o, m, a) => { a[0] = o == mock.Instance && m.Name == "Twice" ? (int)a[0] * 2 : -1; return null; });
            // This entry's arguments differ from the Add(0, 0) entry, so the two coexist, and
            // SumHandler computes 2 + 3 = 5.
            mock.Implement("Add", new object[] { 2, 3 }, new SumHandler());

            ICalculator calculator = mock.Instance;
            Assert.Same(boom, Assert.Throws<InvalidOperationException>(() => calculator.Add(0, 0)));
            int number = 5;
            calculator.Twice(ref number);
            Assert.Equal(10, number);
            Assert.Equal(2, calculator.Length("ab"));
            Assert.Equal(5, calculator.Add(2, 3));
        }

        [Fact]
        public void DefaultHandlerLetsClassCodeRun()
        {
            Mock<Account> mock = new Mock<Account>();
            // MockDefaultHandler passes the call on to Account's own Balance, which returns 10.
            mock.Implement("Balance", MockDefaultHandler.Instance);

            Assert.Equal(10, mock.Instance.Balance());
        }

        [Fact]
        public void AdditionalInterfacesAreImplemented()
        {
            // Extra interfaces are passed to the constructor, so the instance also implements
            // them; their methods are configured through a MethodId that names the interface.
            Mock<ICalculator> mock = new Mock<ICalculator>(typeof(IExtra));
            mock.Implement(new MethodId(typeof(IExtra), "Describe"), (object)"extra");

            Assert.Equal("extra", ((IExtra)mock.Instance).Describe());
            // FromInstance maps an instance back to the mock that made it and yields null for any
            // other object.
            Assert.Same(mock, Mock<ICalculator>.FromInstance(mock.Instance));
            Assert.Null(Mock<object>.FromInstance("not a mock"));

            ArgumentException e = Assert.Throws<ArgumentException>(() => new Mock<ICalculator>(typeof(string)));
            Assert.Equal("An additional type added to a mock must be an interface: 'System.String'.", e.Message);
            e = Assert.Throws<ArgumentException>(() => new Mock<ICalculator>(typeof(IOpen<>)));
            Assert.Equal("An additional interface added to a mock must not contain generic parameters: 'MockObjects.Tests.IOpen`1'.", e.Message);
            // IExtra is refused here because this mock was built without it.
            e = Assert.Throws<ArgumentException>(() => new Mock<ICalculator>().Implement(new MethodId(typeof(IExtra), "Describe"), (object)"x"));
            Assert.Equal("Unknown type passed to mock: 'MockObjects.Tests.IExtra'.", e.Message);
        }

        [Fact]
        public void GenericMethodsAnswerClosedAndWildcardEntries()
        {
            Mock<ICalculator> mock = new Mock<ICalculator>();
            // Echo<int> with 5 answers 50, and the wildcard entry echoes every other call, as
            // Echo(6) and Echo("s") show.
            mock.Implement(new MethodId("Echo", typeof(int)), new object[] { 5 }, (object)50);
            mock.Implement(new MethodId("Echo", new Type[] { null }), new object[] { MockConstraint.IsAnything("T") }, (MockDelegate)((o, m, a) => a[0]));

            ICalculator calculator = mock.Instance;
            Assert.Equal(50, calculator.Echo(5));
            Assert.Equal(6, calculator.Echo(6));
            Assert.Equal("s", calculator.Echo("s"));

            // A nullable parameter takes a null argument.
            mock.Implement(new MethodId("Echo", typeof(int?)), new object[] { null }, (object)7);
            Assert.Equal(7, calculator.Echo<int?>(null));
        }

        [Fact]
        public void InternalMembersAreInterceptedWhenVisibleToTheMockAssembly()
        {
            Mock<Account> mock = new Mock<Account>();
            // Secret is internal. It can still be intercepted because the generated assembly is
            // named X, and this assembly lets X see its internals.
            mock.Implement("Secret", (object)"mocked");

            Assert.Equal("mocked", mock.Instance.Secret());
            // InstanceType is the generated type, so its assembly name shows the MockAssemblyName
            // setting.
            Assert.Equal("X", mock.InstanceType.Assembly.GetName().Name);
        }

        [Fact]
        public void MessagesComeFromResources()
        {
            Assert.Equal("Class or method not implemented.", new MockNotImplementedException().Message);
            Assert.Equal("A sequence mock unit test is expecting a different method call.", new SequenceMockException().Message);

            // Implementing a name that ICalculator lacks fails at configuration time.
            MissingMethodException e = Assert.Throws<MissingMethodException>(() => new Mock<ICalculator>().Implement("Nope"));
            Assert.Equal("Unknown method in mock: 'MockObjects.Tests.ICalculator.Nope'.", e.Message);
        }
    }
}
