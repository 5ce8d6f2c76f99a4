/*
 * Exercises MockConstraint, the argument matchers placed in an Implement argument array instead of
 * literal values. Some tests configure a Mock over ICalculator and check which entry answers a
 * call; others call a constraint's Matches directly. Together they show that an entry answers only
 * when every argument passes its constraint, and that when several entries fit, the stricter one
 * answers. They also show that the factory methods reject constraints whose type does not fit.
 */
using System;
using System.Globalization;
using Microsoft.VisualStudio.TestTools.MockObjects;
using Xunit;

namespace MockObjects.Tests
{
    public class MockConstraintTests
    {
        [Fact]
        public void ConstraintsSelectTheEntryThatAnswers()
        {
            Mock<ICalculator> mock = new Mock<ICalculator>();
            // Three Length entries split the input: null goes to IsNull, "aa" to the pattern ^a+$,
            // and "b" to the case-insensitive equality with "B".
            mock.Implement("Length", new object[] { MockConstraint.IsNull<string>() }, (object)-1);
            mock.Implement("Length", new object[] { MockConstraint.IsMatch("^a+$") }, (object)1);
            mock.Implement("Length", new object[] { MockConstraint.IsEqual("B", true) }, (object)2);
            // Both constraints must hold. Add(2, 7) passes because 2 is in {1, 2} and 7 is not 0,
            // while Add(2, 0) fails the second constraint and finds no entry.
            mock.Implement("Add", new object[] { MockConstraint.IsIn(1, 2), MockConstraint.IsNotEqual(0) }, (object)3);
            // A null type argument lets the id match Echo for any T. IsNotDefault names the
            // generic parameter "T", so the delegate echoes Echo(4) back, and Echo(0), the default
            // of int, is refused.
            mock.Implement(new MethodId("Echo", new Type[] { null }), new object[] { MockConstraint.IsNotDefault("T") }, (MockDelegate)((o, m, a) => a[0]));

            ICalculator calculator = mock.Instance;
            Assert.Equal(-1, calculator.Length(null));
            Assert.Equal(1, calculator.Length("aa"));
            Assert.Equal(2, calculator.Length("b"));
            Assert.Equal(3, calculator.Add(2, 7));
            Assert.Throws<MockNotImplementedException>(() => calculator.Add(2, 0));
            Assert.Equal(4, calculator.Echo(4));
            Assert.Throws<MockNotImplementedException>(() => calculator.Echo(0));
        }

        [Fact]
        public void EachConstraintAcceptsOnlyItsValues()
        {
            object instance = new object();
            CultureInfo invariant = CultureInfo.InvariantCulture;

            Assert.True(MockConstraint.IsNotNull<string>().Matches("a"));
            Assert.False(MockConstraint.IsNotNull<string>().Matches(null));
            Assert.True(MockConstraint.IsEqual(3).Matches(3));
            Assert.False(MockConstraint.IsEqual(3).Matches(4));
            Assert.True(MockConstraint.IsEqual("I", true, invariant).Matches("i"));
            // In the invariant culture "I" and "i" compare equal when case is ignored. Under
            // Turkish casing rules the lowercase of "I" is the dotless i, so the same comparison
            // fails.
            Assert.False(MockConstraint.IsEqual("I", true, new CultureInfo("tr-TR")).Matches("i"));
            // Without the ignore-case flag the comparison is case sensitive.
            Assert.False(MockConstraint.IsEqual("A", invariant).Matches("a"));
            Assert.True(MockConstraint.IsNotEqual("A", true, invariant).Matches("b"));
            Assert.False(MockConstraint.IsNotEqual("A", true).Matches("a"));
            Assert.True(MockConstraint.IsSame(instance).Matches(instance));
            // The concatenation yields a new string instance with the same text, which shows that
            // IsSame compares references, not values.
            Assert.False(MockConstraint.IsSame("ab").Matches(new string('a', 1) + "b"));
            Assert.True(MockConstraint.IsNotSame(instance).Matches(new object()));
            Assert.True(MockConstraint.IsNotIn(1, 2).Matches(3));
            Assert.False(MockConstraint.IsNotIn(1, 2).Matches(2));
            // The boxed int implements IComparable, so it passes the type check.
            Assert.True(MockConstraint.IsInstanceOfType(typeof(IComparable)).Matches(1));
            Assert.False(MockConstraint.IsInstanceOfAnyType(typeof(string), typeof(Uri)).Matches(1));
            // IsAnything accepts even null for a value-type argument.
            Assert.True(MockConstraint.IsAnything<int>().Matches(null));
            Assert.True(MockConstraint.IsMatch<int>(i => i > 2).Matches(3));
            Assert.False(MockConstraint.IsMatch("^a").Matches(5));
            // Passes only when the argument is of the given type and also meets the inner
            // constraint.
            Assert.True(MockConstraint.IsInstanceOfTypeAnd<object>(MockConstraint.IsEqual("x", false)).Matches("x"));
            Assert.True(MockConstraint.Not<int>(MockConstraint.IsEqual(1)).Matches(2));
            Assert.True(MockConstraint.Or<int>(MockConstraint.IsEqual(1), MockConstraint.IsEqual(2)).Matches(2));
            // The value 2 breaks IsNotEqual(2), so the And fails even though the value passes
            // IsNotEqual(1).
            Assert.False(MockConstraint.And<int>(MockConstraint.IsNotEqual(1), MockConstraint.IsNotEqual(2)).Matches(2));
        }

        [Fact]
        public void BestMatchQualityAnswers()
        {
            Mock<ICalculator> mock = new Mock<ICalculator>();
            mock.Implement("Length", new object[] { "abc" }, (object)3);
            mock.Implement("Length", new object[] { MockConstraint.IsAnything<string>() }, (object)0);
            mock.Implement("Length", new object[] { MockConstraint.IsMatch("^a") }, (object)1);
            mock.Implement("Length", new object[] { MockConstraint.Or<string>(MockConstraint.IsNotNull<string>(), MockConstraint.IsNotEqual("x", false)) }, (object)-1);

            ICalculator calculator = mock.Instance;
            // All four entries accept "abc", yet the literal value answers with 3. For "ab" the
            // literal no longer fits, and the pattern entry wins over both the IsAnything entry
            // and the Or, giving 1.
            Assert.Equal(3, calculator.Length("abc"));
            Assert.Equal(1, calculator.Length("ab"));

            // An 'and' of anything and an exact value rates as strict as the exact value.
            mock.Implement("Add", new object[] { MockConstraint.And<int>(MockConstraint.IsAnything<int>(), MockConstraint.IsEqual(1)), MockConstraint.IsAnything<int>() }, (object)1);
            // Add(1, 2) fits both entries; the result 1 shows that the And entry above is chosen
            // over this one.
            mock.Implement("Add", new object[] { MockConstraint.IsAnything<int>(), MockConstraint.IsAnything<int>() }, (object)0);
            Assert.Equal(1, calculator.Add(1, 2));
        }

        [Fact]
        public void NotMatchesPlainConstraintsOnGenericMethods()
        {
            Mock<ICalculator> mock = new Mock<ICalculator>();
            // A MethodId with a concrete type argument names only Echo<string>, and the typed
            // IsNotNull<string> constraint fits its parameter.
            mock.Implement(new MethodId("Echo", typeof(string)), new object[] { MockConstraint.IsNotNull<string>() }, (object)"X");

            Assert.Equal("X", mock.Instance.Echo("a"));
        }

        [Fact]
        public void InWithoutValuesHoldsTheDefault()
        {
            // With a null value list, IsIn acts as a list holding only the type's default: 0 for
            // int and null for string. IsNotIn rejects that same default.
            Assert.True(MockConstraint.IsIn<int>((int[])null).Matches(0));
            Assert.False(MockConstraint.IsNotIn<int>((int[])null).Matches(0));
            Assert.True(MockConstraint.IsIn<string>((string[])null).Matches(null));
        }

        [Fact]
        public void IsDefaultMatchesNullableDefault()
        {
            Mock<ICalculator> mock = new Mock<ICalculator>();
            // The wildcard Echo entry accepts only the default of T, and for int? that default is
            // null. So Echo<int?>(null) returns null through the delegate, and Echo<int?>(3) finds
            // no entry.
            mock.Implement(new MethodId("Echo", new Type[] { null }), new object[] { MockConstraint.IsDefault("T") }, (MockDelegate)((o, m, a) => a[0]));

            Assert.Null(mock.Instance.Echo<int?>(null));
            Assert.Throws<MockNotImplementedException>(() => mock.Instance.Echo<int?>(3));
        }

        [Fact]
        public void FactoriesRefuseBadArguments()
        {
            // Each factory checks its inputs when it is called, before any mock uses the
            // constraint, and names the offending parameter in the message.
            ArgumentException e = Assert.Throws<ArgumentException>(() => MockConstraint.IsInstanceOfAnyType<string>(typeof(int)));
            Assert.Equal("Type 'System.String' specified in mock argument constraint is not assignable from passed in argument type. (Parameter 'values')", e.Message);
            // An empty type list is refused.
            e = Assert.Throws<ArgumentException>(() => MockConstraint.IsInstanceOfAnyType());
            Assert.Equal("Zero length type specified in mock argument constraint specification. (Parameter 'values')", e.Message);
            // Not<int> takes only a constraint built for int; an IsNull<string> constraint has a
            // different argument type.
            e = Assert.Throws<ArgumentException>(() => MockConstraint.Not<int>(MockConstraint.IsNull<string>()));
            Assert.Equal("Type 'System.Int32' specified for constraint must be equal to the argument type. (Parameter 'constraint')", e.Message);
            // Or and And check every inner constraint, so a mistyped one is caught whether it
            // comes last or first.
            e = Assert.Throws<ArgumentException>(() => MockConstraint.Or<int>(MockConstraint.IsEqual(1), MockConstraint.IsEqual(2), MockConstraint.IsEqual("3")));
            Assert.Equal("Type 'System.Int32' specified for constraint must be equal to the argument type. (Parameter 'constraints')", e.Message);
            Assert.Throws<ArgumentException>(() => MockConstraint.Or<int>(MockConstraint.IsEqual("1"), MockConstraint.IsEqual(2)));
            Assert.Throws<ArgumentException>(() => MockConstraint.And<int>(MockConstraint.IsEqual(1), MockConstraint.IsEqual("2")));
            // IsDefault expects generic parameter names, so an int is refused.
            e = Assert.Throws<ArgumentException>(() => MockConstraint.IsDefault(3));
            Assert.Equal("Invalid mock argument constraint specification. (Parameter 'genericArguments')", e.Message);
            // A string-typed inner constraint can not apply to an int argument.
            e = Assert.Throws<ArgumentException>(() => MockConstraint.IsInstanceOfTypeAnd<int>(MockConstraint.IsEqual("x", false)));
            Assert.Equal("Type 'System.Int32' specified in mock argument constraint is not assignable from passed in argument type. (Parameter 'constraint')", e.Message);
            // A null pattern, or a null element in the type list, raises ArgumentNullException
            // rather than ArgumentException.
            Assert.Throws<ArgumentNullException>(() => MockConstraint.IsMatch((string)null));
            Assert.Throws<ArgumentNullException>(() => MockConstraint.IsInstanceOfAnyType(typeof(int), null));
        }
    }
}
