using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Text.RegularExpressions;
using Microsoft.VisualStudio.TestTools.MockObjects.Properties;

namespace Microsoft.VisualStudio.TestTools.MockObjects
{
	/// <summary>
	/// Contains static methods and properties for generating <see cref="IMockConstraint"/>s.
	/// </summary>
	public static class MockConstraint
	{
		#region IsNull

		/// <summary>
		/// Determines that the provided value is <c>null</c>.
		/// </summary>
		/// <typeparam name="T">The type being constrained.</typeparam>
		/// <returns>An <see cref="IMockConstraint"/> that matches only <c>null</c>.</returns>
		/// <seealso cref="MockObject.ConstrainGeneric{T}(IMockConstraint)"/>
		[SuppressMessage("Microsoft.Design", "CA1004:GenericMethodsShouldProvideTypeParameter")]
		public static IMockConstraint IsNull<T>()
			where T : class
		{
			// The constraint records T so that Not<T> and the combinators can check the type.
			return new NullConstraint(typeof(T));
		}

		#endregion

		#region IsNotNull

		/// <summary>
		/// Determines that the provided value is not <c>null</c>.
		/// </summary>
		/// <typeparam name="T">The type being constrained.</typeparam>
		/// <returns>An <see cref="IMockConstraint"/> that matches anything except <c>null</c>.</returns>
		/// <seealso cref="MockObject.ConstrainGeneric{T}(IMockConstraint)"/>
		[SuppressMessage("Microsoft.Design", "CA1004:GenericMethodsShouldProvideTypeParameter")]
		public static IMockConstraint IsNotNull<T>()
			where T : class
		{
			// IsNull builds its constraint on the same T, so the 'not' type check always passes.
			return Not<T>(IsNull<T>());
		}

		#endregion

		#region IsDefault

		/// <summary>
		/// Determines that the provided value is the default for the specified generic parameter.
		/// </summary>
		/// <param name="genericParameterName">The name of the generic parameter being constrained.</param>
		/// <returns>An <see cref="IMockConstraint"/> that matches the default value of the specified generic parameter.</returns>
		/// <exception cref="ArgumentNullException">
		/// The <paramref name="genericParameterName"/> was <c>null</c>.
		/// </exception>
		/// <seealso cref="MockObject.ConstrainGeneric{T}(IMockConstraint)"/>
		public static IMockConstraint IsDefault(string genericParameterName)
		{
			if (genericParameterName == null)
				throw new ArgumentNullException("genericParameterName");

			return new DefaultConstraint(genericParameterName);
		}

		/// <summary>
		/// Determines that the provided value is the default value of the specified types.
		/// </summary>
		/// <param name="genericArguments">
		/// A generic arguments string.  May be <c>null</c> if the method being constrained
		/// is not a generic method.  Can be used to constrain specific types that appear on
		/// a generic method.
		/// </param>
		/// <returns>An <see cref="IMockConstraint"/> that matches the default values of the specified types.</returns>
		/// <exception cref="ArgumentNullException">
		/// <para>No generic arguments were specified.</para>
		/// <para>-or-</para>
		/// <para>One of the arguments in <paramref name="genericArguments"/> was <c>null</c>.</para>
		/// </exception>
		/// <exception cref="ArgumentException">
		/// <para>The array provided in <paramref name="genericArguments"/> did not consist of <c>null</c>,
		/// <see cref="Type"/> or <see cref="string"/>.</para>
		/// </exception>
		/// <seealso cref="MockObject.ConstrainGeneric{T}(IMockConstraint)"/>
		public static IMockConstraint IsDefault(params object[] genericArguments)
		{
			// Null stands for a non-generic method. A one-element array holding null passes the
			// argument check and describes a single unconstrained position.
			if (genericArguments == null)
				genericArguments = new object[] { null };

			CheckGenericArguments(genericArguments, false);

			return new DefaultConstraint(genericArguments);
		}

		#endregion

		#region IsNotDefault

		/// <summary>
		/// Determines that the provided value is not the default for the specified generic parameter.
		/// </summary>
		/// <param name="genericParameterName">The name of the generic parameter being constrained.</param>
		/// <returns>An <see cref="IMockConstraint"/> that matches anything except the default value of the specified
		/// generic parameter.</returns>
		/// <exception cref="ArgumentNullException">
		/// The <paramref name="genericParameterName"/> was <c>null</c>.
		/// </exception>
		/// <seealso cref="MockObject.ConstrainGeneric{T}(IMockConstraint)"/>
		public static IMockConstraint IsNotDefault(string genericParameterName)
		{
			// IsDefault rejects a null name before Not is reached.
			return Not(genericParameterName, IsDefault(genericParameterName));
		}

		/// <summary>
		/// Determines that the provided value is not the default value of the specified types.
		/// </summary>
		/// <param name="genericArguments">
		/// A generic arguments string.  May be <c>null</c> if the method being constrained
		/// is not a generic method.  Can be used to constrain specific types that appear on
		/// a generic method.
		/// </param>
		/// <returns>An <see cref="IMockConstraint"/> that matches anything except the default value
		/// of the specified types.</returns>
		/// <exception cref="ArgumentNullException">
		/// <para>No generic arguments were specified.</para>
		/// <para>-or-</para>
		/// <para>One of the arguments in <paramref name="genericArguments"/> was <c>null</c>.</para>
		/// </exception>
		/// <exception cref="ArgumentException">
		/// <para>The array provided in <paramref name="genericArguments"/> did not consist of <c>null</c>,
		/// <see cref="Type"/> or <see cref="string"/>.</para>
		/// </exception>
		/// <seealso cref="MockObject.ConstrainGeneric{T}(IMockConstraint)"/>
		public static IMockConstraint IsNotDefault(params object[] genericArguments)
		{
			// Null is replaced before the call so that IsDefault and Not both see the same
			// one-element array.
			if (genericArguments == null)
				genericArguments = new object[] { null };

			// Both calls get the same array instance, so the 'not' check finds element-by-element
			// reference equality with the inner constraint's type.
			return Not(genericArguments, IsDefault(genericArguments));
		}

		#endregion

		#region IsEqual

		/// <summary>
		/// Determines that the provided value is equal to the specified value.
		/// </summary>
		/// <typeparam name="T">The type being constrained.</typeparam>
		/// <param name="value">The value to check.</param>
		/// <returns>An <see cref="IMockConstraint"/> that matches the provided value.</returns>
		/// <seealso cref="MockObject.ConstrainGeneric{T}(IMockConstraint)"/>
		public static IMockConstraint IsEqual<T>(T value)
		{
			return new EqualConstraint(typeof(T), value);
		}

		/// <summary>
		/// Determines that the provided value is not equal to the specified value.
		/// </summary>
		/// <typeparam name="T">The type being constrained.</typeparam>
		/// <param name="value">The value to check.</param>
		/// <returns>An <see cref="IMockConstraint"/> that matches anything except the specified value.</returns>
		/// <seealso cref="MockObject.ConstrainGeneric{T}(IMockConstraint)"/>
		public static IMockConstraint IsNotEqual<T>(T value)
		{
			// The inner constraint is declared on T, so Not<T> accepts it.
			return Not<T>(IsEqual<T>(value));
		}

		#endregion

		#region IsSame

		/// <summary>
		/// Determines that the provided value is the same instance as the specified value.
		/// </summary>
		/// <typeparam name="T">The type being constrained.</typeparam>
		/// <param name="value">The value to check.</param>
		/// <returns>An <see cref="IMockConstraint"/> that matches the provided instance.</returns>
		/// <seealso cref="MockObject.ConstrainGeneric{T}(IMockConstraint)"/>
		public static IMockConstraint IsSame<T>(T value)
			where T : class
		{
			return new SameConstraint(typeof(T), value);
		}

		/// <summary>
		/// Determines that the provided value is not the same instance as the specified value.
		/// </summary>
		/// <typeparam name="T">The type being constrained.</typeparam>
		/// <param name="value">The value to check.</param>
		/// <returns>An <see cref="IMockConstraint"/> that matches anything else.</returns>
		/// <seealso cref="MockObject.ConstrainGeneric{T}(IMockConstraint)"/>
		public static IMockConstraint IsNotSame<T>(T value)
			where T : class
		{
			// The inner constraint carries the same T as this 'not'.
			return Not<T>(IsSame<T>(value));
		}

		#endregion

		#region IsIn

		/// <summary>
		/// Determines that the provided value is in the specified values.
		/// </summary>
		/// <typeparam name="T">The type being constrained.</typeparam>
		/// <param name="values">
		/// The values to check.  Can be <c>null</c>, in which case a collection containing a single
		/// default value will be used.
		/// </param>
		/// <returns>An <see cref="IMockConstraint"/> that matches any of the specified values.</returns>
		/// <seealso cref="MockObject.ConstrainGeneric{T}(IMockConstraint)"/>
		public static IMockConstraint IsIn<T>(params T[] values)
		{
			if (values == null)
			{
				// When no values are given, the set holds only the default value of T.
				values = new[] { default(T) };
			}

			return new InConstraint(typeof(T), values);
		}

		/// <summary>
		/// Determines that the provided value is not in the specified values.
		/// </summary>
		/// <typeparam name="T">The type being constrained.</typeparam>
		/// <param name="values">
		/// The values to check.  Can be <c>null</c>, in which case a collection containing a single
		/// default value will be used.
		/// </param>
		/// <returns>An <see cref="IMockConstraint"/> that matches a value that is not any of the specified values.</returns>
		/// <seealso cref="MockObject.ConstrainGeneric{T}(IMockConstraint)"/>
		public static IMockConstraint IsNotIn<T>(params T[] values)
		{
			if (values == null)
			{
				// Null is resolved here the same way as in IsIn, so that IsIn does not see null
				// and the 'not' wraps the same set.
				values = new[] { default(T) };
			}

			// The inner set carries typeof(T), so the 'not' type check passes.
			return Not<T>(IsIn<T>(values));
		}

		#endregion

		#region IsInstanceOfType

		/// <summary>
		/// Determines that the provided value is an instance of the specified type.
		/// </summary>
		/// <param name="value">A type against which the instance being constrained is checked against for validity.</param>
		/// <returns>An <see cref="IMockConstraint"/> that matches any instance of the specified type.</returns>
		/// <exception cref="ArgumentNullException">
		/// The supplied value was <c>null</c>.
		/// </exception>
		/// <seealso cref="MockObject.ConstrainGeneric{T}(IMockConstraint)"/>
		[SuppressMessage("Microsoft.Design", "CA1004:GenericMethodsShouldProvideTypeParameter")]
		public static IMockConstraint IsInstanceOfType(Type value)
		{
			return IsInstanceOfAnyType(value);
		}

		/// <summary>
		/// Determines that the provided value is the specified instance.
		/// </summary>
		/// <typeparam name="T">The type of the generic parameter against which the specified type is matched.</typeparam>
		/// <param name="value">A type against which the instance being constrained is checked against for validity.</param>
		/// <returns>An <see cref="IMockConstraint"/> that matches any instance of the specifed type.</returns>
		/// <exception cref="ArgumentNullException">
		/// The supplied value was <c>null</c>.
		/// </exception>
		[SuppressMessage("Microsoft.Design", "CA1004:GenericMethodsShouldProvideTypeParameter")]
		public static IMockConstraint IsInstanceOfType<T>(Type value)
		{
			// Forwarding keeps all checks in a single implementation.
			return IsInstanceOfAnyType<T>(value);
		}

		/// <summary>
		/// Determines that then provided value is an instance of any of the specified types.
		/// </summary>
		/// <param name="values">The types to compare the value against.</param>
		/// <returns>An <see cref="IMockConstraint"/> that matches any instance of any of the specified types.</returns>
		/// <exception cref="ArgumentNullException">
		/// <para>The supplied values was <c>null</c>.</para>
		/// <para>-or-</para>
		/// <para>One of the supplied values in the array was <c>null</c>.</para>
		/// </exception>
		/// <exception cref="ArgumentException">
		/// The array provided was an empty collection.
		/// </exception>
		/// <seealso cref="MockObject.ConstrainGeneric{T}(IMockConstraint)"/>
		public static IMockConstraint IsInstanceOfAnyType(params Type[] values)
		{
			// Using object as T lets any type through the assignability check.
			return IsInstanceOfAnyType<object>(values);
		}

		/// <summary>
		/// Determines that then provided value is an instance of any of the specified types.
		/// </summary>
		/// <typeparam name="T">The type of the generic parameter against which the specified types are being matched.</typeparam>
		/// <param name="values">The types to compare the value against.</param>
		/// <returns>An <see cref="IMockConstraint"/> that matches any instance of any of the specified types.</returns>
		/// <exception cref="ArgumentNullException">
		/// <para>The supplied values was <c>null</c>.</para>
		/// <para>-or-</para>
		/// <para>One of the supplied values in the array was <c>null</c>.</para>
		/// </exception>
		/// <exception cref="ArgumentException">
		/// <para>The array provided was an empty collection.</para>
		/// <para>-or-</para>
		/// <para>One of the objects in <paramref name="values"/> was not an instance of type <typeparamref name="T"/>.</para>
		/// </exception>
		[SuppressMessage("Microsoft.Design", "CA1004:GenericMethodsShouldProvideTypeParameter")]
		public static IMockConstraint IsInstanceOfAnyType<T>(params Type[] values)
		{
			if (values == null)
				throw new ArgumentNullException("values");

			// An empty type list is rejected here, which keeps the rating divisor of the resulting
			// constraint non-zero.
			if (values.Length == 0)
				throw new ArgumentException(Resources.MockConstraint_NoZeroLengthTypeValues, "values");

			foreach (Type type in values)
			{
				// Null entries are reported as a null argument, not as an invalid one.
				if (type == null)
					throw new ArgumentNullException("values");

				// Every listed type must be T or derive from T. The untyped overload passes object
				// as T, so any non-null type is accepted there.
				if (!typeof(T).IsAssignableFrom(type))
				{
					string message = string.Format(
						null, Resources.MockConstraint_TNotAssignableFromType, typeof(T).FullName);

					throw new ArgumentException(message, "values");
				}
			}

			return new AnyTypeConstraint(typeof(T), values);
		}

		/// <summary>
		/// Determines that then provided value is an instance of any of the specified types.
		/// </summary>
		/// <param name="genericParameterName">
		/// The name of the generic parameter against which the specified types are being matched.
		/// </param>
		/// <param name="values">The types to compare the value against.</param>
		/// <returns>An <see cref="IMockConstraint"/> that matches any instance of any of the specified types.</returns>
		/// <exception cref="ArgumentNullException">
		/// <para>The <paramref name="genericParameterName"/> was <c>null</c>.</para>
		/// <para>-or-</para>
		/// <para>The supplied values was <c>null</c>.</para>
		/// <para>-or-</para>
		/// <para>One of the supplied values in the array was <c>null</c>.</para>
		/// </exception>
		/// <exception cref="ArgumentException">
		/// The array provided was an empty collection.
		/// </exception>
		/// <seealso cref="MockObject.ConstrainGeneric{T}(IMockConstraint)"/>
		public static IMockConstraint IsInstanceOfAnyType(
			string genericParameterName, params Type[] values)
		{
			if (genericParameterName == null)
				throw new ArgumentNullException("genericParameterName");

			if (values == null)
				throw new ArgumentNullException("values");

			if (values.Length == 0)
				throw new ArgumentException(Resources.MockConstraint_NoZeroLengthTypeValues, "values");

			foreach (Type type in values)
			{
				// Only null entries are checked, because a name gives no type to check
				// assignability against.
				if (type == null)
					throw new ArgumentNullException("values");
			}

			return new AnyTypeConstraint(genericParameterName, values);
		}

		/// <summary>
		/// Determines that then provided value is an instance of any of the specified types.
		/// </summary>
		/// <param name="genericArguments">A generic arguments string.</param>
		/// <param name="values">The types to compare the value against.</param>
		/// <returns>An <see cref="IMockConstraint"/> that matches any instance of any of the specified types.</returns>
		/// <exception cref="ArgumentNullException">
		/// <para>No generic arguments were specified.</para>
		/// <para>-or-</para>
		/// <para>One of the supplied generic arguments was <c>null</c>.</para>
		/// <para>-or-</para>
		/// <para>One of the specified types was <c>null</c>.</para>
		/// </exception>
		/// <exception cref="ArgumentException">
		/// <para>The array provided was an empty collection.</para>
		/// <para>-or-</para>
		/// <para>The array provided in <paramref name="genericArguments"/> did not consist of
		/// <see cref="Type"/> or <see cref="string"/>.</para>
		/// </exception>
		/// <seealso cref="MockObject.ConstrainGeneric{T}(IMockConstraint)"/>
		public static IMockConstraint IsInstanceOfAnyType(
			object[] genericArguments, params Type[] values)
		{
			if (genericArguments == null)
				throw new ArgumentNullException("genericArguments");

			// The argument array is validated before the type list, so a malformed array is
			// reported first.
			CheckGenericArguments(genericArguments, false);

			if (values == null)
				throw new ArgumentNullException("values");

			if (values.Length == 0)
				throw new ArgumentException(Resources.MockConstraint_NoZeroLengthTypeValues, "values");

			foreach (Type type in values)
			{
				if (type == null)
					throw new ArgumentNullException("values");
			}

			return new AnyTypeConstraint(genericArguments, values);
		}

		#endregion

		#region IsAnything

		/// <summary>
		/// Determines that the provided value can be anything, although the type must be compatible.
		/// </summary>
		/// <typeparam name="T">The type being constrained.</typeparam>
		/// <returns>An <see cref="IMockConstraint"/> that matches any instance.</returns>
		/// <seealso cref="MockObject.ConstrainGeneric{T}(IMockConstraint)"/>
		[SuppressMessage("Microsoft.Design", "CA1004:GenericMethodsShouldProvideTypeParameter")]
		public static IMockConstraint IsAnything<T>()
		{
			return new AnythingConstraint(typeof(T));
		}

		/// <summary>
		/// Determines that the provided value can be anything, although the type must be compatible.
		/// </summary>
		/// <param name="genericParameterName">The name of the generic parameter being constrained.</param>
		/// <returns>An <see cref="IMockConstraint"/> that matches any instance of the specified generic parameter.</returns>
		/// <exception cref="ArgumentNullException">
		/// The <paramref name="genericParameterName"/> was <c>null</c>.
		/// </exception>
		/// <seealso cref="MockObject.ConstrainGeneric{T}(IMockConstraint)"/>
		public static IMockConstraint IsAnything(string genericParameterName)
		{
			if (genericParameterName == null)
				throw new ArgumentNullException("genericParameterName");

			return new AnythingConstraint(genericParameterName);
		}

		/// <summary>
		/// Determines that the provided value can be anything, although the types must be compatible.
		/// </summary>
		/// <param name="genericArguments">
		/// A generic arguments string.  May be <c>null</c> if the method being constrained
		/// is not a generic method.  Can be used to constrain specific types that appear on
		/// a generic method.
		/// </param>
		/// <returns>An <see cref="IMockConstraint"/> that matches any instance of the specified generic arguments.</returns>
		/// <exception cref="ArgumentNullException">
		/// <para>No generic arguments were specified.</para>
		/// <para>-or-</para>
		/// <para>One of the arguments in <paramref name="genericArguments"/> was <c>null</c>.</para>
		/// </exception>
		/// <exception cref="ArgumentException">
		/// <para>The array provided in <paramref name="genericArguments"/> did not consist of <c>null</c>,
		/// <see cref="Type"/> or <see cref="string"/>.</para>
		/// </exception>
		/// <seealso cref="MockObject.ConstrainGeneric{T}(IMockConstraint)"/>
		public static IMockConstraint IsAnything(params object[] genericArguments)
		{
			if (genericArguments == null)
				genericArguments = new object[] { null };

			CheckGenericArguments(genericArguments, false);

			return new AnythingConstraint(genericArguments);
		}

		#endregion

		#region IsMatch

		/// <summary>
		/// Determines that the provided value matches the specified condition.
		/// </summary>
		/// <typeparam name="T">The type being constrained.</typeparam>
		/// <param name="condition">The condition that the provided value must meet.</param>
		/// <returns>An <see cref="IMockConstraint"/> that can be used to determine if the supplied value meets
		/// the specified condition.</returns>
		/// <exception cref="ArgumentNullException">
		/// The <paramref name="condition"/> was <c>null</c>.
		/// </exception>
		/// <seealso cref="MockObject.ConstrainGeneric{T}(IMockConstraint)"/>
		[SuppressMessage("Microsoft.Design", "CA1004:GenericMethodsShouldProvideTypeParameter")]
		public static IMockConstraint IsMatch<T>(Predicate<T> condition)
		{
			if (condition == null)
				throw new ArgumentNullException("condition");

			return new MatchConstraint<T>(condition);
		}

		#endregion

		#region String-specific constraints

		#region IsEqual

		/// <summary>
		/// Determines that the provided value is equal to the specified text in a case-sensitive comparison
		/// according to the specified culture.
		/// </summary>
		/// <param name="value">The text to be compared.</param>
		/// <param name="culture">The culture to use for the comparison.  Can be <c>null</c>.</param>
		/// <returns>An <see cref="IMockConstraint"/> that matches the specified text.</returns>
		/// <seealso cref="MockObject.ConstrainGeneric{T}(IMockConstraint)"/>
		public static IMockConstraint IsEqual(string value, CultureInfo culture)
		{
			return IsEqual(value, false, culture);
		}

		/// <summary>
		/// Determines that the provided value is equal to the specified text.
		/// </summary>
		/// <param name="value">The text to be compared.</param>
		/// <param name="ignoreCase">
		/// <c>true</c> to use a case-insensitive comparison, <c>false</c> to use a case-sensitive comparison.
		/// </param>
		/// <returns>An <see cref="IMockConstraint"/> that matches the specified text.</returns>
		/// <seealso cref="MockObject.ConstrainGeneric{T}(IMockConstraint)"/>
		public static IMockConstraint IsEqual(string value, bool ignoreCase)
		{
			return IsEqual(value, ignoreCase, null);
		}

		/// <summary>
		/// Determines that the provided value is equal to the specified text in a comparison
		/// according to the specified culture of whether case-sensitivity is applied.
		/// </summary>
		/// <param name="value">The text to be compared.</param>
		/// <param name="ignoreCase">
		/// <c>true</c> to use a case-insensitive comparison, <c>false</c> to use a case-sensitive comparison.
		/// </param>
		/// <param name="culture">The culture to use for the comparison.  Can be <c>null</c>.</param>
		/// <returns>An <see cref="IMockConstraint"/> that matches the specified constraint.</returns>
		/// <remarks>If <paramref name="culture"/> is <c>null</c> then the current culture of the test thread is used.</remarks>
		/// <seealso cref="MockObject.ConstrainGeneric{T}(IMockConstraint)"/>
		public static IMockConstraint IsEqual(string value, bool ignoreCase, CultureInfo culture)
		{
			// The culture is resolved when the constraint is built, not when it is matched. Later
			// changes to the thread's culture do not affect this constraint.
			if (culture == null)
				culture = CultureInfo.CurrentCulture;

			return new StringEqualConstraint(value, ignoreCase, culture);
		}

		#endregion

		#region IsNotEqual

		/// <summary>
		/// Determines that the provided value is not equal to the specified text in a case-sensitive comparison
		/// according to the specified culture.
		/// </summary>
		/// <param name="value">The text to be compared.</param>
		/// <param name="culture">The culture to use for the comparison.  Can be <c>null</c>.</param>
		/// <returns>An <see cref="IMockConstraint"/> that matches anything except the specified text.</returns>
		/// <seealso cref="MockObject.ConstrainGeneric{T}(IMockConstraint)"/>
		public static IMockConstraint IsNotEqual(string value, CultureInfo culture)
		{
			return IsNotEqual(value, false, culture);
		}

		/// <summary>
		/// Determines that the provided value is not equal to the specified text.
		/// </summary>
		/// <param name="value">The text to be compared.</param>
		/// <param name="ignoreCase">
		/// <c>true</c> to use a case-insensitive comparison, <c>false</c> to use a case-sensitive comparison.
		/// </param>
		/// <returns>An <see cref="IMockConstraint"/> that matches anything except the specified text.</returns>
		/// <seealso cref="MockObject.ConstrainGeneric{T}(IMockConstraint)"/>
		public static IMockConstraint IsNotEqual(string value, bool ignoreCase)
		{
			return IsNotEqual(value, ignoreCase, null);
		}

		/// <summary>
		/// Determines that the provided value is not equal to the specified text in a comparison
		/// according to the specified culture of whether case-sensitivity is applied.
		/// </summary>
		/// <param name="value">The text to be compared.</param>
		/// <param name="ignoreCase">
		/// <c>true</c> to use a case-insensitive comparison, <c>false</c> to use a case-sensitive comparison.
		/// </param>
		/// <param name="culture">The culture to use for the comparison.  Can be <c>null</c>.</param>
		/// <returns>An <see cref="IMockConstraint"/> that matches anything except the specified text.</returns>
		/// <remarks>If <paramref name="culture"/> is <c>null</c> then the current culture of the test thread is used.</remarks>
		/// <seealso cref="MockObject.ConstrainGeneric{T}(IMockConstraint)"/>
		public static IMockConstraint IsNotEqual(string value, bool ignoreCase, CultureInfo culture)
		{
			// The culture is resolved before wrapping, so the negated constraint keeps the culture
			// current at build time.
			if (culture == null)
				culture = CultureInfo.CurrentCulture;

			// StringEqualConstraint is declared on string, so Not<string> passes its type check.
			return Not<string>(new StringEqualConstraint(value, ignoreCase, culture));
		}

		#endregion

		#region IsMatch

		/// <summary>
		/// Determines that the provided text matches the specified pattern.
		/// </summary>
		/// <param name="pattern">The regular pattern to match the specified text against.</param>
		/// <returns>An <see cref="IMockConstraint"/> that is used to determine whether the provided text
		/// matches the specified pattern.</returns>
		/// <exception cref="ArgumentNullException">
		/// The <paramref name="pattern"/> was <c>null</c>.
		/// </exception>
		/// <seealso cref="MockObject.ConstrainGeneric{T}(IMockConstraint)"/>
		public static IMockConstraint IsMatch(string pattern)
		{
			return IsMatch(pattern, RegexOptions.None);
		}

		/// <summary>
		/// Determines that the provided text matches the specified pattern according to the specified regular
		/// expression options.
		/// </summary>
		/// <param name="pattern">The regular pattern to match the specified text against.</param>
		/// <param name="options">The regular expression options to use as the basis of comparison.</param>
		/// <returns>An <see cref="IMockConstraint"/> that is used to determine whether the provided text
		/// matches the specified pattern.</returns>
		/// <exception cref="ArgumentNullException">
		/// The <paramref name="pattern"/> was <c>null</c>.
		/// </exception>
		/// <seealso cref="MockObject.ConstrainGeneric{T}(IMockConstraint)"/>
		public static IMockConstraint IsMatch(string pattern, RegexOptions options)
		{
			// Only null is rejected here. A pattern that is not a valid expression is accepted
			// until match time.
			if (pattern == null)
				throw new ArgumentNullException("pattern");

			return new StringMatchConstraint(pattern, options);
		}

		#endregion

		#endregion

		#region And-related constraints

		#region IsInstanceOfTypeAnd

		/// <summary>
		/// Determines that the provided instance is of the specified type and that the intance meets
		/// the specified condition.
		/// </summary>
		/// <typeparam name="T">The type being constrained.</typeparam>
		/// <param name="constraint">The constraint that the provided type is being checked against.</param>
		/// <returns>An <see cref="IMockConstraint"/> that ensures the provided instance is of the specified
		/// type and meets the specified condition.</returns>
		/// <exception cref="ArgumentNullException">
		/// The <paramref name="constraint"/> was <c>null</c>.
		/// </exception>
		/// <exception cref="ArgumentException">
		/// The <paramref name="constraint"/> had a type incompatible with <typeparamref name="T"/>.
		/// </exception>
		/// <seealso cref="MockObject.ConstrainGeneric{T}(IMockConstraint)"/>
		[SuppressMessage("Microsoft.Design", "CA1004:GenericMethodsShouldProvideTypeParameter")]
		public static IMockConstraint IsInstanceOfTypeAnd<T>(IMockConstraint constraint)
		{
			if (constraint == null)
				throw new ArgumentNullException("constraint");

			// The inner constraint must carry a Type, not a generic name or argument array, and
			// that Type must be assignable to T. A constraint on string, for example, is accepted
			// for T = object but not for T = int.
			if (!(constraint.Type is Type && typeof(T).IsAssignableFrom(constraint.Type as Type)))
			{
				string message = string.Format(
					null, Resources.MockConstraint_TNotAssignableFromType, typeof(T).FullName);

				throw new ArgumentException(message, "constraint");
			}

			return new TypeAndConstraint(typeof(T), constraint);
		}

		/// <summary>
		/// Determines that the provided instance is of the specified type and that the intance meets
		/// the specified condition.
		/// </summary>
		/// <param name="genericParameterName">
		/// The name of the generic parameter which the provided condition references.
		/// </param>
		/// <param name="constraint">The constraint that the provided type is being checked against.</param>
		/// <returns>An <see cref="IMockConstraint"/> that ensures the provided instance is of the specified
		/// type and meets the specified condition.</returns>
		/// <exception cref="ArgumentNullException">
		/// The <paramref name="genericParameterName"/> was <c>null</c>.
		/// </exception>
		/// <exception cref="ArgumentNullException">
		/// The <paramref name="constraint"/> was <c>null</c>.
		/// </exception>
		/// <seealso cref="MockObject.ConstrainGeneric{T}(IMockConstraint)"/>
		public static IMockConstraint IsInstanceOfTypeAnd(
			string genericParameterName, IMockConstraint constraint)
		{
			if (genericParameterName == null)
				throw new ArgumentNullException("genericParameterName");

			if (constraint == null)
				throw new ArgumentNullException("constraint");

			return new TypeAndConstraint(genericParameterName, constraint);
		}

		/// <summary>
		/// Determines that the provided instance is of the specified type and that the intance meets
		/// the specified condition.
		/// </summary>
		/// <param name="genericArgumentsAndConstraint">
		/// A generic arguments string to which a constraint is appended.  The constraint is
		/// always the last element of <paramref name="genericArgumentsAndConstraint"/>.  May
		/// be <c>null</c> if the method being constrained is not a generic method.  Can be used to
		/// constrain specific types that appear on a generic method.
		/// </param>
		/// <returns>An <see cref="IMockConstraint"/> that ensures the provided instance is of the specified
		/// type and meets the specified condition.</returns>
		/// <exception cref="ArgumentNullException">
		/// <para>No generic arguments were specified.</para>
		/// <para>-or-</para>
		/// <para>No constraint was specified.</para>
		/// <para>-or-</para>
		/// <para>One of the arguments appearing before the argument corresponding to the constraint
		/// was <c>null</c>.</para>
		/// </exception>
		/// <exception cref="ArgumentException">
		/// <para>The array provided in <paramref name="genericArgumentsAndConstraint"/> did not consist
		/// of <c>null</c> or <see cref="Type"/>.</para>
		/// <para>-or-</para>
		/// <para>The parameters before the constraint did not specify the same types specified by the constraint.</para>
		/// </exception>
		/// <seealso cref="MockObject.ConstrainGeneric{T}(IMockConstraint)"/>
		public static IMockConstraint IsInstanceOfTypeAnd(params object[] genericArgumentsAndConstraint)
		{
			if (genericArgumentsAndConstraint == null)
				throw new ArgumentNullException("genericArgumentsAndConstraint");

			IMockConstraint constraint =
				CheckGenericArguments(genericArgumentsAndConstraint, true);

			if (constraint == null)
				throw new ArgumentNullException("genericArgumentsAndConstraint");

			// The copy keeps every element except the final constraint. For { typeof(int), "T", c
			// }, the result is { typeof(int), "T" }.
			object[] genericArguments = new object[genericArgumentsAndConstraint.Length - 1];
			Array.Copy(genericArgumentsAndConstraint, genericArguments, genericArguments.Length);

			// The constraint and the shortened array go to the two-argument overload, which checks
			// the arguments a second time without the constraint.
			return IsInstanceOfTypeAnd(genericArguments, constraint);
		}

		/// <summary>
		/// Determines that the provided instance is of the specified type and that the intance meets
		/// the specified condition.
		/// </summary>
		/// <param name="genericArguments">
		/// A generic arguments string.  May be <c>null</c> if the method being constrained
		/// is not a generic method.  Can be used to constrain specific types that appear on
		/// a generic method.
		/// </param>
		/// <param name="constraint">The constraint that the provided type is being checked against.</param>
		/// <returns>An <see cref="IMockConstraint"/> that ensures the provided instance is of the specified
		/// type and meets the specified condition.</returns>
		/// <exception cref="ArgumentNullException">
		/// <para>No generic arguments were specified.</para>
		/// <para>-or-</para>
		/// <para>The provided constraint was <c>null</c>.</para>
		/// </exception>
		/// <exception cref="ArgumentException">
		/// <para>The array provided in <paramref name="genericArguments"/> did not consist of
		/// <c>null</c>, <see cref="Type"/> or <see cref="string"/>.</para>
		/// <para>-or-</para>
		/// <para>The <paramref name="constraint"/> was not type-compatible with the specified generic arguments.</para>
		/// </exception>
		/// <seealso cref="MockObject.ConstrainGeneric{T}(IMockConstraint)"/>
		public static IMockConstraint IsInstanceOfTypeAnd(object[] genericArguments, IMockConstraint constraint)
		{
			if (genericArguments == null)
				throw new ArgumentNullException("genericArguments");

			CheckGenericArguments(genericArguments, false);

			if (constraint == null)
				throw new ArgumentNullException("constraint");

			return new TypeAndConstraint(genericArguments, constraint);
		}

		#endregion

		#region Not

		/// <summary>
		/// Determines that the provided value does not meet the specified constraint.
		/// </summary>
		/// <typeparam name="T">The type being constrained.</typeparam>
		/// <param name="constraint">The constraint to apply the 'Not' method to.</param>
		/// <returns>An <see cref="IMockConstraint"/> that applies the 'Not' method to the provided constraint.</returns>
		/// <exception cref="ArgumentNullException">
		/// The <paramref name="constraint"/> was <c>null</c>.
		/// </exception>
		/// <exception cref="ArgumentException">
		/// The <paramref name="constraint"/> had a type incompatible with <typeparamref name="T"/>.
		/// </exception>
		/// <seealso cref="MockObject.ConstrainGeneric{T}(IMockConstraint)"/>
		[SuppressMessage("Microsoft.Design", "CA1004:GenericMethodsShouldProvideTypeParameter")]
		public static IMockConstraint Not<T>(IMockConstraint constraint)
		{
			if (constraint == null)
				throw new ArgumentNullException("constraint");

			// 'Not' requires the inner constraint to be declared on exactly T, with no
			// assignability. IsNotNull, IsNotEqual and the like satisfy this because they build
			// the inner constraint with the same T.
			if (!MockConstraintBase.IsEqualTypes(typeof(T), constraint.Type, false))
			{
				string message = string.Format(
					null, Resources.MockConstraint_TNotEqualToType, typeof(T).FullName);

				throw new ArgumentException(message, "constraint");
			}

			return new NotConstraint(constraint);
		}

		/// <summary>
		/// Determines that the provided value does not meet the specified constraint.
		/// </summary>
		/// <param name="genericParameterName">
		/// The name of the generic parameter which the provided condition references.
		/// </param>
		/// <param name="constraint">The constraint to apply the 'Not' method to.</param>
		/// <returns>An <see cref="IMockConstraint"/> that applies the 'Not' method to the provided constraint.</returns>
		/// <exception cref="ArgumentNullException">
		/// <para>The <paramref name="genericParameterName"/> was <c>null</c>.</para>
		/// <para>-or-</para>
		/// <para>The <paramref name="constraint"/> was <c>null</c>.</para>
		/// </exception>
		/// <exception cref="ArgumentException">
		/// The <paramref name="constraint"/> had a type incompatible with <paramref name="genericParameterName"/>.
		/// </exception>
		/// <seealso cref="MockObject.ConstrainGeneric{T}(IMockConstraint)"/>
		public static IMockConstraint Not(string genericParameterName, IMockConstraint constraint)
		{
			if (genericParameterName == null)
				throw new ArgumentNullException("genericParameterName");

			if (constraint == null)
				throw new ArgumentNullException("constraint");

			if (!MockConstraintBase.IsEqualTypes(genericParameterName, constraint.Type, false))
			{
				string message = string.Format(
					null, Resources.MockConstraint_TNotEqualToType, genericParameterName);

				throw new ArgumentException(message, "constraint");
			}

			return new NotConstraint(constraint);
		}

		/// <summary>
		/// Determines that the provided value does not meet the specified constraint.
		/// </summary>
		/// <param name="genericArgumentsAndConstraint">
		/// A generic arguments string to which a constraint is appended.  The constraint is
		/// always the last element of <paramref name="genericArgumentsAndConstraint"/>.  May
		/// be <c>null</c> if the method being constrained is not a generic method.  Can be used to
		/// constrain specific types that appear on a generic method.
		/// </param>
		/// <returns>An <see cref="IMockConstraint"/> that applies the 'Not' method to the provided constraint.</returns>
		/// <exception cref="ArgumentNullException">
		/// <para>No generic arguments were specified.</para>
		/// <para>-or-</para>
		/// <para>No constraint was specified.</para>
		/// <para>-or-</para>
		/// <para>One of the arguments appearing before the argument corresponding to the constraint
		/// was <c>null</c>.</para>
		/// </exception>
		/// <exception cref="ArgumentException">
		/// <para>The array provided in <paramref name="genericArgumentsAndConstraint"/> did not consist
		/// of <c>null</c> or <see cref="Type"/>.</para>
		/// <para>-or-</para>
		/// <para>The parameters before the constraint did not specify the same types specified by the constraint.</para>
		/// </exception>
		/// <seealso cref="MockObject.ConstrainGeneric{T}(IMockConstraint)"/>
		public static IMockConstraint Not(params object[] genericArgumentsAndConstraint)
		{
			if (genericArgumentsAndConstraint == null)
				throw new ArgumentNullException("genericArgumentsAndConstraint");

			IMockConstraint constraint =
				CheckGenericArguments(genericArgumentsAndConstraint, true);

			if (constraint == null)
				throw new ArgumentNullException("genericArgumentsAndConstraint");

			// Here the full array, constraint included, is compared against the inner constraint's
			// own type, so expectConstraint is true and the last element is ignored.
			if (!MockConstraintBase.IsEqualTypes(genericArgumentsAndConstraint, constraint.Type, true))
			{
				throw new ArgumentException(string.Format(
					null, Resources.MockConstraint_TNotEqualToType, genericArgumentsAndConstraint),
					"genericArgumentsAndConstraint");
			}

			return new NotConstraint(constraint);
		}

		/// <summary>
		/// Determines that the provided value does not meet the specified constraint.
		/// </summary>
		/// <param name="genericArguments">
		/// A generic arguments string.  May be <c>null</c> if the method being constrained
		/// is not a generic method.  Can be used to constrain specific types that appear on
		/// a generic method.
		/// </param>
		/// <param name="constraint">The constraint to apply the 'Not' method to.</param>
		/// <returns>An <see cref="IMockConstraint"/> that applies the 'Not' method to the provided constraint.</returns>
		/// <exception cref="ArgumentNullException">
		/// <para>No generic arguments were specified.</para>
		/// <para>-or-</para>
		/// <para>The provided constraint was <c>null</c>.</para>
		/// <para>-or-</para>
		/// <para>One of the arguments appearing before the argument corresponding to the constraint
		/// was <c>null</c>.</para>
		/// </exception>
		/// <exception cref="ArgumentException">
		/// <para>The array provided in <paramref name="genericArguments"/> did not consist of
		/// <c>null</c>, <see cref="Type"/> or <see cref="string"/>.</para>
		/// <para>-or-</para>
		/// <para>The <paramref name="constraint"/> had a type incompatible with the provided generic arguments.</para>
		/// </exception>
		/// <seealso cref="MockObject.ConstrainGeneric{T}(IMockConstraint)"/>
		public static IMockConstraint Not(object[] genericArguments, IMockConstraint constraint)
		{
			if (genericArguments == null)
				throw new ArgumentNullException("genericArguments");

			CheckGenericArguments(genericArguments, false);

			if (constraint == null)
				throw new ArgumentNullException("constraint");

			if (!MockConstraintBase.IsEqualTypes(genericArguments, constraint.Type, false))
			{
				throw new ArgumentException(string.Format(
					null, Resources.MockConstraint_TNotEqualToType, genericArguments),
					"constraint");
			}

			return new NotConstraint(constraint);
		}

		#endregion

		#region Or

		/// <summary>
		/// Determines that the provided value meets any of the specified constraints.
		/// </summary>
		/// <typeparam name="T">The type being constrained.</typeparam>
		/// <param name="constraint1">The constraint to apply the 'Or' method against.</param>
		/// <param name="constraint2">The constraint to apply the 'Or' method against.</param>
		/// <param name="constraints">The constraints to apply the 'Or' method against.</param>
		/// <returns>An <see cref="IMockConstraint"/> that matches anything that meets any of the specified constraints.</returns>
		/// <exception cref="ArgumentNullException">
		/// <para>The <paramref name="constraint1"/> was <c>null</c>.</para>
		/// <para>-or-</para>
		/// <para>The <paramref name="constraint2"/> was <c>null</c>.</para>
		/// <para>-or-</para>
		/// <para>One of the constraints in <paramref name="constraints"/> was <c>null</c>.</para>
		/// </exception>
		/// <exception cref="ArgumentException">
		/// The <paramref name="constraint1"/>, <paramref name="constraint2"/> or one of the
		/// constraints in <paramref name="constraints"/> had a type incompatible with <typeparamref name="T"/>.
		/// </exception>
		/// <seealso cref="MockObject.ConstrainGeneric{T}(IMockConstraint)"/>
		[SuppressMessage("Microsoft.Design", "CA1004:GenericMethodsShouldProvideTypeParameter")]
		public static IMockConstraint Or<T>(
			IMockConstraint constraint1, IMockConstraint constraint2, params IMockConstraint[] constraints)
		{
			if (constraint1 == null)
				throw new ArgumentNullException("constraint1");

			if (constraint2 == null)
				throw new ArgumentNullException("constraint2");

			if (!MockConstraintBase.IsEqualTypes(typeof(T), constraint1.Type, false)
				|| !MockConstraintBase.IsEqualTypes(typeof(T), constraint2.Type, false))
			{
				string message = string.Format(
					null, Resources.MockConstraint_TNotEqualToType, typeof(T).FullName);

				throw new ArgumentException(message, "constraints");
			}

			// An explicit null for the params array becomes a single null entry, so the loop below
			// throws ArgumentNullException. An empty array is accepted and adds no extra
			// constraints.
			if (constraints == null)
				constraints = new IMockConstraint[] { null };

			foreach (IMockConstraint constraint in constraints)
			{
				if (constraint == null)
					throw new ArgumentNullException("constraints");

				if (!MockConstraintBase.IsEqualTypes(typeof(T), constraint.Type, false))
				{
					string message = string.Format(
						null, Resources.MockConstraint_TNotEqualToType, typeof(T).FullName);

					throw new ArgumentException(message, "constraints");
				}
			}

			return new OrConstraint(constraint1, constraint2, constraints);
		}

		/// <summary>
		/// Determines that the provided value meets any of the specified constraints.
		/// </summary>
		/// <param name="genericParameterName">
		/// The name of the generic parameter which the provided condition references.
		/// </param>
		/// <param name="constraint1">The constraint to apply the 'Or' method against.</param>
		/// <param name="constraint2">The constraint to apply the 'Or' method against.</param>
		/// <param name="constraints">The constraints to apply the 'Or' method against.</param>
		/// <returns>An <see cref="IMockConstraint"/> that matches anything that meets any of the specified constraints.</returns>
		/// <exception cref="ArgumentNullException">
		/// <para>The <paramref name="genericParameterName"/> was <c>null</c>.</para>
		/// <para>-or-</para>
		/// <para>The <paramref name="constraint1"/> was <c>null</c>.</para>
		/// <para>-or-</para>
		/// <para>The <paramref name="constraint2"/> was <c>null</c>.</para>
		/// <para>-or-</para>
		/// <para>One of the constraints in <paramref name="constraints"/> was <c>null</c>.</para>
		/// </exception>
		/// <exception cref="ArgumentException">
		/// The <paramref name="constraint1"/>, <paramref name="constraint2"/> or one of the
		/// constraints in <c>constraints</c> had a type incompatible with
		/// <paramref name="genericParameterName"/>.
		/// </exception>
		/// <seealso cref="MockObject.ConstrainGeneric{T}(IMockConstraint)"/>
		public static IMockConstraint Or(string genericParameterName,
			IMockConstraint constraint1, IMockConstraint constraint2, params IMockConstraint[] constraints)
		{
			if (genericParameterName == null)
				throw new ArgumentNullException("genericParameterName");

			if (constraint1 == null)
				throw new ArgumentNullException("constraint1");

			// Each constraint is checked for null and then for a matching name before the next one
			// is looked at, so the first bad argument in order decides which exception is thrown.
			if (!MockConstraintBase.IsEqualTypes(genericParameterName, constraint1.Type, false))
			{
				string message = string.Format(
					null, Resources.MockConstraint_TNotEqualToType, genericParameterName);

				throw new ArgumentException(message, "constraints");
			}

			if (constraint2 == null)
				throw new ArgumentNullException("constraint2");

			if (!MockConstraintBase.IsEqualTypes(genericParameterName, constraint2.Type, false))
			{
				string message = string.Format(
					null, Resources.MockConstraint_TNotEqualToType, genericParameterName);

				throw new ArgumentException(message, "constraints");
			}

			// An explicit null here becomes a single null entry, so it is reported as a null
			// constraint, the same as in the typed overload.
			if (constraints == null)
				constraints = new IMockConstraint[] { null };

			foreach (IMockConstraint constraint in constraints)
			{
				if (constraint == null)
					throw new ArgumentNullException("constraints");

				if (!MockConstraintBase.IsEqualTypes(genericParameterName, constraint.Type, false))
				{
					string message = string.Format(
						null, Resources.MockConstraint_TNotEqualToType, genericParameterName);

					throw new ArgumentException(message, "constraints");
				}
			}

			return new OrConstraint(constraint1, constraint2, constraints);
		}

		/// <summary>
		/// Determines that the provided value meets any of the specified constraints.
		/// </summary>
		/// <param name="genericArguments">
		/// A generic arguments string.  May be <c>null</c> if the method being constrained
		/// is not a generic method.  Can be used to constrain specific types that appear on
		/// a generic method.
		/// </param>
		/// <param name="constraint1">The constraint to apply the 'Or' method against.</param>
		/// <param name="constraint2">The constraint to apply the 'Or' method against.</param>
		/// <param name="constraints">The constraints to apply the 'Or' method against.</param>
		/// <returns>An <see cref="IMockConstraint"/> that matches anything that meets any of the specified constraints.</returns>
		/// <exception cref="ArgumentNullException">
		/// <para>No generic arguments were specified.</para>
		/// <para>-or-</para>
		/// <para>The <paramref name="constraint1"/> was <c>null</c>.</para>
		/// <para>-or-</para>
		/// <para>The <paramref name="constraint2"/> was <c>null</c>.</para>
		/// <para>-or-</para>
		/// <para>One of the constraints in <paramref name="constraints"/> was <c>null</c>.</para>
		/// </exception>
		/// <exception cref="ArgumentException">
		/// <para>The array provided in <paramref name="genericArguments"/> did not consist of
		/// <c>null</c>, <see cref="Type"/> or <see cref="string"/>.</para>
		/// <para>-or-</para>
		/// <para>The <paramref name="constraint1"/>, <paramref name="constraint2"/> or one of the
		/// constraints in <paramref name="constraints"/> had a type incompatible with the provided
		/// generic arguments.</para>
		/// </exception>
		/// <seealso cref="MockObject.ConstrainGeneric{T}(IMockConstraint)"/>
		public static IMockConstraint Or(object[] genericArguments,
			IMockConstraint constraint1, IMockConstraint constraint2, params IMockConstraint[] constraints)
		{
			if (genericArguments == null)
				throw new ArgumentNullException("genericArguments");

			// The generic arguments are validated before any constraint is looked at, so a
			// malformed array wins over a null constraint.
			CheckGenericArguments(genericArguments, false);


			if (constraint1 == null)
				throw new ArgumentNullException("constraint1");

			if (!MockConstraintBase.IsEqualTypes(genericArguments, constraint1.Type, false))
			{
				throw new ArgumentException(string.Format(
					null, Resources.MockConstraint_TNotEqualToType, genericArguments),
					"constraints");
			}

			if (constraint2 == null)
				throw new ArgumentNullException("constraint2");

			if (!MockConstraintBase.IsEqualTypes(genericArguments, constraint2.Type, false))
			{
				throw new ArgumentException(string.Format(
					null, Resources.MockConstraint_TNotEqualToType, genericArguments),
					"constraints");
			}

			if (constraints == null)
				constraints = new IMockConstraint[] { null };

			foreach (IMockConstraint constraint in constraints)
			{
				if (constraint == null)
					throw new ArgumentNullException("constraints");

				if (!MockConstraintBase.IsEqualTypes(genericArguments, constraint.Type, false))
				{
					throw new ArgumentException(string.Format(
						null, Resources.MockConstraint_TNotEqualToType, genericArguments),
						"constraints");
				}
			}

			return new OrConstraint(constraint1, constraint2, constraints);
		}

		#endregion

		#region And

		/// <summary>
		/// Determines that the provided value meets the specified constraints.
		/// </summary>
		/// <typeparam name="T">The type being constrained.</typeparam>
		/// <param name="constraint1">The constraint to apply the 'And' method against.</param>
		/// <param name="constraint2">The constraint to apply the 'And' method against.</param>
		/// <param name="constraints">The constraints to apply the 'And' method against.</param>
		/// <returns>An <see cref="IMockConstraint"/> that matches anything that meets the specified constraints.</returns>
		/// <exception cref="ArgumentNullException">
		/// <para>The <paramref name="constraint1"/> was <c>null</c>.</para>
		/// <para>-or-</para>
		/// <para>The <paramref name="constraint2"/> was <c>null</c>.</para>
		/// <para>-or-</para>
		/// <para>One of the constraints in <paramref name="constraints"/> was <c>null</c>.</para>
		/// </exception>
		/// <exception cref="ArgumentException">
		/// The <paramref name="constraint1"/>, <paramref name="constraint2"/> or one of the
		/// constraints in <paramref name="constraints"/> had a type incompatible with <typeparamref name="T"/>.
		/// </exception>
		/// <seealso cref="MockObject.ConstrainGeneric{T}(IMockConstraint)"/>
		[SuppressMessage("Microsoft.Design", "CA1004:GenericMethodsShouldProvideTypeParameter")]
		public static IMockConstraint And<T>(
			IMockConstraint constraint1, IMockConstraint constraint2, params IMockConstraint[] constraints)
		{
			if (constraint1 == null)
				throw new ArgumentNullException("constraint1");

			if (constraint2 == null)
				throw new ArgumentNullException("constraint2");

			if (!MockConstraintBase.IsEqualTypes(typeof(T), constraint1.Type, false)
				|| !MockConstraintBase.IsEqualTypes(typeof(T), constraint2.Type, false))
			{
				string message = string.Format(
					null, Resources.MockConstraint_TNotEqualToType, typeof(T).FullName);

				throw new ArgumentException(message, "constraints");
			}

			// An explicit null for the params array is reported as a null entry, while an empty
			// array is accepted.
			if (constraints == null)
				constraints = new IMockConstraint[] { null };

			foreach (IMockConstraint constraint in constraints)
			{
				if (constraint == null)
					throw new ArgumentNullException("constraints");

				if (!MockConstraintBase.IsEqualTypes(typeof(T), constraint.Type, false))
				{
					string message = string.Format(
						null, Resources.MockConstraint_TNotEqualToType, typeof(T).FullName);

					throw new ArgumentException(message, "constraints");
				}
			}

			return new AndConstraint(constraint1, constraint2, constraints);
		}

		/// <summary>
		/// Determines that the provided value meets the specified constraints.
		/// </summary>
		/// <param name="genericParameterName">
		/// The name of the generic parameter which the provided condition references.
		/// </param>
		/// <param name="constraint1">The constraint to apply the 'And' method against.</param>
		/// <param name="constraint2">The constraint to apply the 'And' method against.</param>
		/// <param name="constraints">The constraints to apply the 'And' method against.</param>
		/// <returns>An <see cref="IMockConstraint"/> that matches anything that meets the specified constraints.</returns>
		/// <exception cref="ArgumentNullException">
		/// <para>The <paramref name="genericParameterName"/> was <c>null</c>.</para>
		/// <para>-or-</para>
		/// <para>The <paramref name="constraint1"/> was <c>null</c>.</para>
		/// <para>-or-</para>
		/// <para>The <paramref name="constraint2"/> was <c>null</c>.</para>
		/// <para>-or-</para>
		/// <para>One of the constraints in <paramref name="constraints"/> was <c>null</c>.</para>
		/// </exception>
		/// <exception cref="ArgumentException">
		/// The <paramref name="constraint1"/>, <paramref name="constraint2"/> or one of the
		/// constraints in <paramref name="constraints"/> had a type incompatible with
		/// <paramref name="genericParameterName"/>.
		/// </exception>
		/// <seealso cref="MockObject.ConstrainGeneric{T}(IMockConstraint)"/>
		public static IMockConstraint And(string genericParameterName,
			IMockConstraint constraint1, IMockConstraint constraint2, params IMockConstraint[] constraints)
		{
			if (genericParameterName == null)
				throw new ArgumentNullException("genericParameterName");

			if (constraint1 == null)
				throw new ArgumentNullException("constraint1");

			if (!MockConstraintBase.IsEqualTypes(genericParameterName, constraint1.Type, false))
			{
				string message = string.Format(
					null, Resources.MockConstraint_TNotEqualToType, genericParameterName);

				throw new ArgumentException(message, "constraints");
			}

			if (constraint2 == null)
				throw new ArgumentNullException("constraint2");

			if (!MockConstraintBase.IsEqualTypes(genericParameterName, constraint2.Type, false))
			{
				string message = string.Format(
					null, Resources.MockConstraint_TNotEqualToType, genericParameterName);

				throw new ArgumentException(message, "constraints");
			}

			if (constraints == null)
				constraints = new IMockConstraint[] { null };

			foreach (IMockConstraint constraint in constraints)
			{
				if (constraint == null)
					throw new ArgumentNullException("constraints");

				if (!MockConstraintBase.IsEqualTypes(genericParameterName, constraint.Type, false))
				{
					string message = string.Format(
						null, Resources.MockConstraint_TNotEqualToType, genericParameterName);

					throw new ArgumentException(message, "constraints");
				}
			}

			return new AndConstraint(constraint1, constraint2, constraints);
		}

		/// <summary>
		/// Determines that the provided value meets the specified constraints.
		/// </summary>
		/// <param name="genericArguments">
		/// A generic arguments string.  May be <c>null</c> if the method being constrained
		/// is not a generic method.  Can be used to constrain specific types that appear on
		/// a generic method.
		/// </param>
		/// <param name="constraint1">The constraint to apply the 'And' method against.</param>
		/// <param name="constraint2">The constraint to apply the 'And' method against.</param>
		/// <param name="constraints">The constraints to apply the 'And' method against.</param>
		/// <returns>An <see cref="IMockConstraint"/> that matches anything that meets the specified constraints.</returns>
		/// <exception cref="ArgumentNullException">
		/// <para>No generic arguments were specified.</para>
		/// <para>-or-</para>
		/// <para>The <paramref name="constraint1"/> was <c>null</c>.</para>
		/// <para>-or-</para>
		/// <para>The <paramref name="constraint2"/> was <c>null</c>.</para>
		/// <para>-or-</para>
		/// <para>One of the constraints in <paramref name="constraints"/> was <c>null</c>.</para>
		/// </exception>
		/// <exception cref="ArgumentException">
		/// <para>The array provided in <paramref name="genericArguments"/> did not consist of
		/// <c>null</c>, <see cref="Type"/> or <see cref="string"/>.</para>
		/// <para>-or-</para>
		/// <para>The <paramref name="constraint1"/>, <paramref name="constraint2"/> or one of the
		/// constraints in <paramref name="constraints"/> had a type incompatible with the provided
		/// generic arguments.</para>
		/// </exception>
		/// <seealso cref="MockObject.ConstrainGeneric{T}(IMockConstraint)"/>
		public static IMockConstraint And(object[] genericArguments,
			IMockConstraint constraint1, IMockConstraint constraint2, params IMockConstraint[] constraints)
		{
			if (genericArguments == null)
				throw new ArgumentNullException("genericArguments");

			// The argument array is validated first, so an invalid array is reported before any
			// constraint problem.
			CheckGenericArguments(genericArguments, false);


			if (constraint1 == null)
				throw new ArgumentNullException("constraint1");

			if (!MockConstraintBase.IsEqualTypes(genericArguments, constraint1.Type, false))
			{
				throw new ArgumentException(string.Format(
					null, Resources.MockConstraint_TNotEqualToType, genericArguments),
					"constraints");
			}

			if (constraint2 == null)
				throw new ArgumentNullException("constraint2");

			if (!MockConstraintBase.IsEqualTypes(genericArguments, constraint2.Type, false))
			{
				throw new ArgumentException(string.Format(
					null, Resources.MockConstraint_TNotEqualToType, genericArguments),
					"constraints");
			}

			// An explicit null params array becomes a single null entry, so ArgumentNullException
			// is raised for "constraints".
			if (constraints == null)
				constraints = new IMockConstraint[] { null };

			foreach (IMockConstraint constraint in constraints)
			{
				if (constraint == null)
					throw new ArgumentNullException("constraints");

				if (!MockConstraintBase.IsEqualTypes(genericArguments, constraint.Type, false))
				{
					throw new ArgumentException(string.Format(
						null, Resources.MockConstraint_TNotEqualToType, genericArguments),
						"constraints");
				}
			}

			return new AndConstraint(constraint1, constraint2, constraints);
		}

		#endregion

		#endregion

		#region Support methods

		/// <summary>
		/// Checks the specified generic arguments string to ensure that it consists of only <c>null</c>,
		/// <see cref="Type"/> or <see cref="string"/>.  This method can optionally check to ensure
		/// the last argument is an <see cref="IMockConstraint"/>.
		/// </summary>
		/// <param name="genericArguments">The generic arguments string.</param>
		/// <param name="expectConstraint">
		/// <c>true</c> if the last element must be an <see cref="IMockConstraint"/>; otherwise, <c>false</c>.
		/// </param>
		/// <returns>The constraint that was found at the end of <paramref name="genericArguments"/>;
		/// otherwise, <c>null</c> if <paramref name="expectConstraint"/> is <c>false</c>.</returns>
		/// <exception cref="ArgumentException">
		/// <para>No generic arguments were specified.</para>
		/// <para>-or-</para>
		/// <para>The arguments provided in <paramref name="genericArguments"/> did not consist of
		/// <c>null</c>, <see cref="Type"/> or <see cref="string"/>.</para>
		/// </exception>
		/// <seealso cref="MockObject.ConstrainGeneric{T}(IMockConstraint)"/>
		private static IMockConstraint CheckGenericArguments(object[] genericArguments, bool expectConstraint)
		{
			// An empty array is rejected, because a generic argument list needs at least one
			// position. Callers that accept null for "not a generic method" turn it into a
			// one-element array holding null before calling here.
			if (genericArguments.Length == 0)
			{
				throw new ArgumentException(
					Resources.MockConstraint_InvalidGenericArguments, "genericArguments");
			}

			for (int i = 0; i < genericArguments.Length; i++)
			{
				// Each position may hold null, a Type or a string name. Any other object is
				// rejected, unless it is the last element, it is an IMockConstraint, and a
				// trailing constraint was asked for.
				if (genericArguments[i] != null && !(genericArguments[i] is Type) && !(genericArguments[i] is string))
				{
					// The early return stops the scan at the constraint, which is always the final
					// element, so nothing after it is skipped.
					if (expectConstraint && i == genericArguments.Length - 1 && genericArguments[i] is IMockConstraint)
						return genericArguments[i] as IMockConstraint;

					throw new ArgumentException(
						Resources.MockConstraint_InvalidGenericArguments, "genericArguments");
				}
			}

			// When expectConstraint is true and the last element is null, a Type or a string, this
			// returns null. The callers turn that null into an ArgumentNullException.
			return null;
		}

		#endregion

		#region Inner Types

		/// <summary>
		/// A wrapper class that provides default implementations of common methods.
		/// </summary>
		private abstract class MockConstraintBase : IMockQualityConstraint
		{
			#region Fields

			/// <summary>
			/// Internal bookkeeping of the type being constrained by this constraint.
			/// </summary>
			private object _type;

			#endregion

			/// <summary>
			/// Initializes a new instance of the <see cref="MockConstraintBase"/> class.
			/// </summary>
			/// <param name="type">The type being constrained by this constraint.</param>
			protected MockConstraintBase(object type)
			{
				_type = type;
			}

			#region IMockQualityConstraint Members

			/// <summary>
			/// Gets a number representing the quality of the match for this constraint.
			/// </summary>
			/// <value>
			/// The quality of the match for this constraint.  The value is inversely
			/// proportional to how restrictive the constraint is; that is, a constraint
			/// that is certain to match only a single value is less restricted than
			/// a constraint matching anything.  This property is used to order the
			/// evaluation of constraints during a mock execution, where the 'best'
			/// match is always evaluated first.
			/// </value>
			public virtual byte MatchQuality
			{
				get
				{
					// Constraints that do not override this rate 100, the strictest rating. 0 is
					// the loosest.
					return 100;
				}
			}

			#endregion

			#region IMockConstraint Members

			/// <summary>
			/// Determines whether the provided value matches the condition set by this constraint.
			/// </summary>
			/// <param name="value">The value to be examined.</param>
			/// <returns><c>true</c> if the value matches; otherwise, <c>false</c>.</returns>
			public abstract bool Matches(object value);

			/// <summary>
			/// Gets the type being constrained by this constraint.
			/// </summary>
			/// <value>
			/// A <see cref="object"/> that references type being constrained by this constraint.
			/// This value can be <c>null</c> referring to the <c>null</c> constraint; a
			/// <see cref="Type"/> referring to a <c>TYPED</c> constraint; a string referring
			/// to a generic constraint; and <c>object[]</c> referring to a generic constraint
			/// where one or more of the elements are <see cref="Type"/> instances.
			/// </value>
			public object Type
			{
				get
				{
					return _type;
				}
			}

			/// <summary>
			/// Determines whether this instance and another specified <see cref="IMockConstraint"/>
			/// have the same value.
			/// </summary>
			/// <param name="other">The <see cref="IMockConstraint"/> to compare to this instance.</param>
			/// <returns>
			/// <c>true</c> if all the fields in <paramref name="other"/> matched the fields in this instance;
			/// otherwise, <c>false</c>.
			/// </returns>
			public virtual bool Equals(IMockConstraint other)
			{
				// The other constraint must be an instance of this object's run-time class.
				// Subclasses rely on this: after base.Equals returns true, their as-cast of the
				// other constraint is non-null.
				if (GetType().IsInstanceOfType(other))
				{
					// Only the constrained type is compared here. Subclasses add their own fields.
					if (!IsEqualTypes(_type, (other as MockConstraintBase)._type, false))
						return false;
				}
				else
				{
					return false;
				}

				return true;
			}

			#endregion

			/// <summary>
			/// Determines whether two provided types are semantically equal.  Two types are
			/// considered semantically equal if they both represent the <c>null</c> constraint,
			/// both represent constraints to be applied to the n-th element of a generic arguments
			/// array, or both represent <c>TYPED</c> constraints, where both types must be
			/// the same instance.
			/// </summary>
			/// <param name="thisType">A value referring to the type of this instance.</param>
			/// <param name="thatType">A value referring to the type of the other instance.</param>
			/// <param name="expectConstraint">
			/// If <paramref name="thisType"/> or <paramref name="thatType"/> is <c>object[]</c>
			/// value; <c>true</c> if the last element is meant to be an <see cref="IMockConstraint"/>
			/// object, otherwise, <c>false</c>.
			/// </param>
			/// <returns>
			/// <c>true</c> if both <paramref name="thisType"/> and <paramref name="thatType"/> represent
			/// the same constraint type; otherwise, <c>false</c>.
			/// </returns>
			internal static bool IsEqualTypes(object thisType, object thatType, bool expectConstraint)
			{
				// Both values must be non-null, because GetType is called on each. Comparing
				// run-time types first means the as-casts below yield either both null or both
				// non-null. So a Type never compares against a string or an object[].
				if (thisType.GetType() != thatType.GetType())
					return false;

				Type thisTypeType = thisType as Type;
				Type thatTypeType = thatType as Type;

				// Type values must be the same Type object. No assignability is considered here,
				// so a base type and a derived type are unequal.
				if (thisTypeType != null && thisTypeType != thatTypeType)
					return false;

				string thisTypeString = thisType as string;
				string thatTypeString = thatType as string;

				// Generic parameter names compare ordinally: case and culture never make two names
				// equal.
				if (thisTypeString != null && !thisTypeString.Equals(thatTypeString, StringComparison.Ordinal))
					return false;

				object[] thisTypeArray = thisType as object[];
				object[] thatTypeArray = thatType as object[];

				if (thisTypeArray != null)
				{
					// When expectConstraint is true, the left array still carries its trailing
					// constraint element, so it must be exactly one longer. For example, {
					// typeof(int), "T", c } matches { typeof(int), "T" }.
					if (thisTypeArray.Length - (expectConstraint ? 1 : 0) != thatTypeArray.Length)
						return false;

					// Elements compare by reference, up to the right-hand length only, which skips
					// the trailing constraint on the left. Two string elements count as equal only
					// when they are the same string instance.
					for (int i = 0; i < thatTypeArray.Length; i++)
					{
						if (thisTypeArray[i] != thatTypeArray[i])
							return false;
					}
				}

				return true;
			}
		}

		/// <summary>
		/// Represents a constraint used to determine if a given argument is <c>null</c>.
		/// </summary>
		private class NullConstraint : MockConstraintBase
		{
			#region Constructor

			public NullConstraint(Type type)
				: base(type)
			{
				// NOP
			}

			#endregion

			public override bool Matches(object value)
			{
				// Only null matches. The stored type is used only for type comparison.
				return value == null;
			}
		}

		/// <summary>
		/// Represents a constraint used to determine if a given argument is equal
		/// to the default value for a type.
		/// </summary>
		private class DefaultConstraint : MockConstraintBase, IMockGenericConstraint
		{
			#region Constructor

			public DefaultConstraint(object type)
				: base(type)
			{
				// NOP
			}

			#endregion

			public override byte MatchQuality
			{
				get
				{
					// Matching a single default value is rated 5, stricter than a pattern (20) and
					// looser than nothing at all.
					return 5;
				}
			}

			public override bool Matches(object value)
			{
				// Without a bound type there is no default to compare against, so the untyped
				// match always fails. Only the generic match can succeed.
				return false;
			}

			public bool Matches(Type boundType, object value)
			{
				if (boundType == null)
					throw new ArgumentNullException("boundType");

				// For a value type, a fresh instance from the parameterless constructor is the
				// default; for a Nullable<T> that instance boxes to null, which only null equals.
				if (boundType.IsValueType)
					return Object.Equals(Activator.CreateInstance(boundType), value);
				else
					return value == null;
			}
		}

		/// <summary>
		/// Represents a constraint used to determine if a given argument equals a value.
		/// </summary>
		private class EqualConstraint : MockConstraintBase
		{
			#region Fields

			private object _value;

			#endregion

			#region Constructor

			public EqualConstraint(Type type, object value)
				: base(type)
			{
				_value = value;
			}

			#endregion

			public override bool Matches(object value)
			{
				return Object.Equals(_value, value);
			}

			public override bool Equals(IMockConstraint other)
			{
				EqualConstraint otherConstraint = other as EqualConstraint;

				// The values are compared with object.Equals, so null equals null and boxed values
				// compare by value.
				return base.Equals(other) && Object.Equals(_value, otherConstraint._value);
			}
		}

		/// <summary>
		/// Represents a constraint used to determine if a given argument is
		/// the same instance as a value.
		/// </summary>
		private class SameConstraint : MockConstraintBase
		{
			#region Fields

			private object _value;

			#endregion

			#region Constructor

			public SameConstraint(Type type, object value)
				: base(type)
			{
				_value = value;
			}

			#endregion

			public override bool Matches(object value)
			{
				return object.ReferenceEquals(_value, value);
			}

			public override bool Equals(IMockConstraint other)
			{
				SameConstraint otherConstraint = other as SameConstraint;

				// Reference identity is kept in the comparison too: two constraints on equal but
				// distinct objects are unequal.
				return base.Equals(other) && object.ReferenceEquals(_value, otherConstraint._value);
			}
		}

		/// <summary>
		/// Represents a constraint used to determine if a given argument is one
		/// of the provdied values.
		/// </summary>
		private class InConstraint : MockConstraintBase
		{
			#region Fields

			private Array _values;

			#endregion

			#region Constructor

			public InConstraint(Type type, Array values)
				: base(type)
			{
				_values = values;
			}

			#endregion

			public override byte MatchQuality
			{
				get
				{
					// The rating is 100 divided by the number of candidate values, cut to a byte:
					// 1 value gives 100, 3 give 33, 4 give 25. An empty list is treated as one
					// value and gives 100, so an empty set rates as strict as a single value even
					// though it matches nothing.
					return (byte) ((1D / (_values.Length > 0 ? _values.Length : 1)) * 100D);
				}
			}

			public override bool Matches(object value)
			{
				foreach (object objectAny in _values)
				{
					if (object.Equals(value, objectAny))
						return true;
				}

				return false;
			}

			public override bool Equals(IMockConstraint other)
			{
				InConstraint otherConstraint = other as InConstraint;

				// The sets must have the same values in the same order. A reordered set counts as
				// a different constraint.
				if (!base.Equals(other) || _values.Length != otherConstraint._values.Length)
					return false;

				for (int i = 0; i < _values.Length; i++)
				{
					if (!object.Equals(_values.GetValue(i), otherConstraint._values.GetValue(i)))
						return false;
				}

				return true;
			}
		}

		/// <summary>
		/// Represents a constraint used to determine if a given argument is an
		/// instance of one of the types in the provided array.
		/// </summary>
		private class AnyTypeConstraint : MockConstraintBase, IMockGenericConstraint
		{
			#region Fields

			private Type[] _values;

			#endregion

			#region Constructor

			public AnyTypeConstraint(object type, Type[] values)
				: base(type)
			{
				_values = values;
			}

			#endregion

			public override byte MatchQuality
			{
				get
				{
					// This rating is 100 divided by the number of types: 1 type gives 100, 2 give
					// 50, 3 give 33. The public factories reject an empty type list before
					// building this constraint, so the divisor is at least 1 when the constraint
					// comes from them.
					return (byte) (1D / _values.Length * 100D);
				}
			}

			public override bool Matches(object value)
			{
				foreach (Type type in _values)
				{
					if (type.IsInstanceOfType(value))
						return true;
				}

				return false;
			}

			public override bool Equals(IMockConstraint other)
			{
				AnyTypeConstraint otherConstraint = other as AnyTypeConstraint;

				if (!base.Equals(other) || _values.Length != otherConstraint._values.Length)
					return false;

				for (int i = 0; i < _values.Length; i++)
				{
					// The types must be the same Type objects in the same order.
					if (_values[i] != otherConstraint._values[i])
						return false;
				}

				return true;
			}

			public bool Matches(Type boundType, object value)
			{
				if (boundType == null)
					throw new ArgumentNullException("boundType");

				// The argument must be an instance of the bound type and also of one of the listed
				// types.
				return boundType.IsInstanceOfType(value) && Matches(value);
			}
		}

		/// <summary>
		/// Represents a constraint used to determine if a given argument can be
		/// anything.
		/// </summary>
		private class AnythingConstraint : MockConstraintBase
		{
			#region Constructor

			public AnythingConstraint(object type)
				: base(type)
			{
				// NOP
			}

			#endregion

			public override byte MatchQuality
			{
				get
				{
					// This matcher is as good as it gets.
					return 0;
				}
			}

			public override bool Matches(object value)
			{
				return true;
			}
		}

		/// <summary>
		/// Represents a constraint used to determine if a given argument matches
		/// some rule as determined by a supplied <see cref="Predicate{T}"/>.
		/// This constraint allows arbitrary selection of arguments to meet very
		/// specific rules.
		/// </summary>
		/// <typeparam name="T">The type for the constraint.</typeparam>
		private class MatchConstraint<T> : MockConstraintBase
		{
			private Predicate<T> _predicate;

			public MatchConstraint(Predicate<T> predicate)
				: base(typeof(T))
			{
				_predicate = predicate;
			}

			public override bool Matches(object value)
			{
				// The argument is cast to T. An argument of another type, or null when T is a
				// value type, throws instead of returning false.
				return _predicate((T)value);
			}

			public override bool Equals(IMockConstraint other)
			{
				MatchConstraint<T> otherConstraint = other as MatchConstraint<T>;

				// Delegates compare by target and method, so two constraints built from the same
				// method on the same target are equal.
				return base.Equals(other) && (_predicate == otherConstraint._predicate);
			}
		}

		/// <summary>
		/// Represents a constraint used to determine if a given argument is
		/// equal to a value in a string comparison, using the specified culture
		/// and whether the comparison is case-sensitive.
		/// </summary>
		private class StringEqualConstraint : MockConstraintBase
		{
			#region Fields

			private string _value;
			private bool _ignoreCase;
			private CultureInfo _culture;

			#endregion

			#region Constructor

			public StringEqualConstraint(string value, bool ignoreCase, CultureInfo culture)
				: base(typeof(string))
			{
				_value = value;
				_ignoreCase = ignoreCase;
				_culture = culture;
			}

			#endregion

			public override byte MatchQuality
			{
				get
				{
					// A case-insensitive comparison accepts more texts, so it rates half as
					// strict.
					return (byte) (_ignoreCase ? 50 : 100);
				}
			}

			public override bool Matches(object value)
			{
				// A non-string argument becomes null here, and string.Compare ranks null equal
				// only to null. So a null expected text matches a null or non-string argument, and
				// a non-null expected text never matches one.
				return string.Compare(_value, value as string, _ignoreCase, _culture) == 0;
			}

			public override bool Equals(IMockConstraint other)
			{
				StringEqualConstraint otherConstraint = other as StringEqualConstraint;

				// Expected texts compare ordinally, and cultures compare by reference. Two equal
				// cultures from separate CultureInfo objects make the constraints unequal.
				return base.Equals(other) && string.CompareOrdinal(_value, otherConstraint._value) == 0
					&& _ignoreCase == otherConstraint._ignoreCase && _culture == otherConstraint._culture;
			}
		}

		/// <summary>
		/// Represents a constraint used to determine if the value of a string matches
		/// a regular expression.
		/// </summary>
		private class StringMatchConstraint : MockConstraintBase
		{
			#region Fields

			private string _pattern;
			private RegexOptions _options;

			#endregion

			#region Constructor

			public StringMatchConstraint(string pattern, RegexOptions options)
				: base(typeof(string))
			{
				_pattern = pattern;
				_options = options;
			}

			#endregion

			public override byte MatchQuality
			{
				get
				{
					// A pattern can match many texts, so it rates 20, between a default-value
					// check (5) and an exact text (100).
					return 20;
				}
			}

			public override bool Matches(object value)
			{
				string valueString = value as string;
				// Null and non-string arguments never match, whatever the pattern is. The pattern
				// is parsed on every call, so an invalid pattern only fails at match time.
				return (valueString == null) ? false : Regex.Match(valueString, _pattern, _options).Success;
			}

			public override bool Equals(IMockConstraint other)
			{
				StringMatchConstraint otherConstraint = other as StringMatchConstraint;

				return base.Equals(other) && string.CompareOrdinal(_pattern, otherConstraint._pattern) == 0
					&& _options == otherConstraint._options;
			}
		}

		/// <summary>
		/// Represents a constraint used to determine if a given argument is
		/// an instance of a type and that instance meets some constraint.
		/// </summary>
		private class TypeAndConstraint : MockConstraintBase, IMockGenericConstraint
		{
			#region Fields

			private IMockConstraint _constraint;

			#endregion

			#region Constructor

			public TypeAndConstraint(object type, IMockConstraint constraint)
				: base(type)
			{
				_constraint = constraint;
			}

			#endregion

			public override byte MatchQuality
			{
				get
				{
					// When the inner constraint does not rate itself, this defaults to the
					// strictest rating.
					byte matchQuality = 100;

					IMockQualityConstraint qualityConstraint = _constraint as IMockQualityConstraint;
					if (qualityConstraint != null)
						matchQuality = qualityConstraint.MatchQuality;

					return matchQuality;
				}
			}

			public override bool Matches(object value)
			{
				return _constraint.Matches(value);
			}

			public override bool Equals(IMockConstraint other)
			{
				TypeAndConstraint otherConstraint = other as TypeAndConstraint;

				// The equality is structural: the inner constraints are compared recursively.
				return base.Equals(other) && _constraint.Equals(otherConstraint._constraint);
			}

			public bool Matches(Type boundType, object value)
			{
				if (boundType == null)
					throw new ArgumentNullException("boundType");

				// When the inner constraint is itself generic, it alone decides and the bound type
				// check below is skipped.
				IMockGenericConstraint genericConstraint = _constraint as IMockGenericConstraint;
				if (genericConstraint != null)
					return genericConstraint.Matches(boundType, value);

				// Otherwise, the argument must be an instance of the bound type and satisfy the
				// inner constraint's plain match.
				return boundType.IsInstanceOfType(value) && Matches(value);
			}
		}

		/// <summary>
		/// Represents a constraint used to determine if a given argument does not
		/// meet some simple constraint.
		/// </summary>
		private class NotConstraint : MockConstraintBase, IMockGenericConstraint
		{
			#region Fields

			private IMockConstraint _constraint;

			#endregion

			#region Constructor

			/// <summary>
			/// The 'not' takes its inner constraint's type, so nested type checks see the same
			/// value.
			/// </summary>
			public NotConstraint(IMockConstraint constraint)
				: base(constraint.Type)
			{
				_constraint = constraint;
			}

			#endregion

			public override byte MatchQuality
			{
				get
				{
					// A 'not' rates 0 (as loose as anything) unless its inner constraint rates 0.
					// In that case 'not anything' is treated as strict and rates 100.
					byte matchQuality = 0;

					IMockQualityConstraint qualityConstraint = _constraint as IMockQualityConstraint;
					if (qualityConstraint != null && qualityConstraint.MatchQuality == 0)
					{
						// Double-negative; 'not' (anything) == 'nothing'
						matchQuality = 100;

						// For a double negative, the rating comes from the innermost constraint.
						// For example, Not(Not(IsDefault)) rates 5: the inner 'not' rates 0, this
						// one starts at 100, then takes the 5 of the default constraint.
						NotConstraint notConstraint = _constraint as NotConstraint;
						if (notConstraint != null)
						{
							qualityConstraint = notConstraint._constraint as IMockQualityConstraint;
							if (qualityConstraint != null)
								matchQuality = qualityConstraint.MatchQuality;
						}
					}

					return matchQuality;
				}
			}

			public override bool Matches(object value)
			{
				return !_constraint.Matches(value);
			}

			public override bool Equals(IMockConstraint other)
			{
				NotConstraint otherConstraint = other as NotConstraint;

				return base.Equals(other) && _constraint.Equals(otherConstraint._constraint);
			}

			public bool Matches(Type boundType, object value)
			{
				// When the inner constraint is not generic, its plain match is negated.
				bool result = false;

				IMockGenericConstraint genericConstraint = _constraint as IMockGenericConstraint;
				if (genericConstraint != null)
					result = !genericConstraint.Matches(boundType, value);
				else
					result = !_constraint.Matches(value);

				return result;
			}
		}

		/// <summary>
		/// Represents a constraint used to determine if a given argument meets
		/// some constraint.
		/// </summary>
		private class OrConstraint : MockConstraintBase, IMockGenericConstraint
		{
			#region Fields

			private IMockConstraint _constraint1;
			private IMockConstraint _constraint2;
			private IMockConstraint[] _constraints;

			#endregion

			#region Constructor

			/// <summary>
			/// The whole 'or' carries the type of the first child. The factories check that every
			/// child agrees.
			/// </summary>
			public OrConstraint(IMockConstraint constraint1, IMockConstraint constraint2, IMockConstraint[] constraints)
				: base(constraint1.Type)
			{
				_constraint1 = constraint1;
				_constraint2 = constraint2;
				_constraints = constraints;
			}

			#endregion

			public override byte MatchQuality
			{
				get
				{
					// Each child with a non-zero rating adds 100 divided by its rating, cut to an
					// int. For example, 100 adds 1, 50 adds 2, 25 adds 4 and 5 adds 20. Children
					// with a rating of 0 (match anything) and children that do not rate themselves
					// add nothing.
					int totalQuality = 0;

					IMockQualityConstraint qualityConstraint = _constraint1 as IMockQualityConstraint;
					if (qualityConstraint != null && qualityConstraint.MatchQuality > 0)
						totalQuality += (int) (1D / (qualityConstraint.MatchQuality / 100D));

					qualityConstraint = _constraint2 as IMockQualityConstraint;
					if (qualityConstraint != null && qualityConstraint.MatchQuality > 0)
						totalQuality += (int) (1D / (qualityConstraint.MatchQuality / 100D));

					foreach (IMockConstraint constraint in _constraints)
					{
						qualityConstraint = constraint as IMockQualityConstraint;
						if (qualityConstraint != null && qualityConstraint.MatchQuality > 0)
							totalQuality += (int) (1D / (qualityConstraint.MatchQuality / 100D));
					}

					// The sum turns back into a rating as 100 divided by the sum. Children rated
					// 50 and 25 give 2 + 4 = 6, then 100 / 6 = 16, so an 'or' always rates looser
					// than its strictest child. Two children rated 100 give 1 + 1 = 2 and a rating
					// of 50. A sum of 0 rates 0, as loose as anything.
					return (byte) (totalQuality == 0 ? 0 : (1D / totalQuality) * 100D);
				}
			}

			public override bool Matches(object value)
			{
				// The first child that matches ends evaluation.
				if (_constraint1.Matches(value) || _constraint2.Matches(value))
					return true;

				foreach (IMockConstraint constraint in _constraints)
				{
					if (constraint.Matches(value))
						return true;
				}

				return false;
			}

			public override bool Equals(IMockConstraint other)
			{
				OrConstraint otherConstraint = other as OrConstraint;
				if (!base.Equals(other))
					return false;

				if (!_constraint1.Equals(otherConstraint._constraint1) ||
					!_constraint2.Equals(otherConstraint._constraint2))
					return false;

				// The extra constraints must match one for one, in order.
				if (_constraints.Length != otherConstraint._constraints.Length)
					return false;

				for (int i = 0; i < _constraints.Length; i++)
				{
					if (!_constraints[i].Equals(otherConstraint._constraints[i]))
						return false;
				}

				return true;
			}

			public bool Matches(Type boundType, object value)
			{
				// Evaluate generic constraint first

				IMockGenericConstraint genericConstraint = _constraint1 as IMockGenericConstraint;

				// Each child passes if its generic match succeeds or, failing that, its plain
				// match does. The first passing child ends the search, so later children are not
				// evaluated.
				if ((genericConstraint != null && genericConstraint.Matches(boundType, value)) ||
					_constraint1.Matches(value))
				{
					return true;
				}

				genericConstraint = _constraint2 as IMockGenericConstraint;

				if ((genericConstraint != null && genericConstraint.Matches(boundType, value)) ||
					_constraint2.Matches(value))
				{
					return true;
				}

				foreach (IMockConstraint constraint in _constraints)
				{
					genericConstraint = constraint as IMockGenericConstraint;

					if ((genericConstraint != null && genericConstraint.Matches(boundType, value)) ||
						constraint.Matches(value))
					{
						return true;
					}
				}

				return false;
			}
		}

		/// <summary>
		/// Represents a constraint used to determine if a given argument meets
		/// a series of constraints.
		/// </summary>
		private class AndConstraint : MockConstraintBase, IMockGenericConstraint
		{
			#region Fields

			private IMockConstraint _constraint1;
			private IMockConstraint _constraint2;
			private IMockConstraint[] _constraints;

			#endregion

			#region Constructor

			/// <summary>
			/// The combined constraint carries the type of the first child.
			/// </summary>
			public AndConstraint(IMockConstraint constraint1, IMockConstraint constraint2, IMockConstraint[] constraints)
				: base(constraint1.Type)
			{
				_constraint1 = constraint1;
				_constraint2 = constraint2;
				_constraints = constraints;
			}

			#endregion

			public override byte MatchQuality
			{
				get
				{
					int totalQuality = 0;

					IMockQualityConstraint qualityConstraint = _constraint1 as IMockQualityConstraint;
					if (qualityConstraint != null && qualityConstraint.MatchQuality > 0)
						totalQuality += (int) (1D / (qualityConstraint.MatchQuality / 100D));

					qualityConstraint = _constraint2 as IMockQualityConstraint;
					if (qualityConstraint != null && qualityConstraint.MatchQuality > 0)
						totalQuality += (int) (1D / (qualityConstraint.MatchQuality / 100D));

					foreach (IMockConstraint constraint in _constraints)
					{
						qualityConstraint = constraint as IMockQualityConstraint;
						if (qualityConstraint != null && qualityConstraint.MatchQuality > 0)
							totalQuality += (int) (1D / (qualityConstraint.MatchQuality / 100D));
					}

					// Unlike 'or', the sum is averaged over the child count (2 plus the extra
					// ones), with integer division. Children rated 50 and 25 give (2 + 4) / 2 = 3,
					// then 100 / 3 = 33. Two children rated 100 give 2 / 2 = 1 and a rating of
					// 100. An average cut to 0 counts as 1, so a child rated 100 beside one rated
					// 0 gives 100; a sum of 0 rates 0, as loose as anything.
					if (totalQuality > 0)
						totalQuality = Math.Max(1, totalQuality / (2 + _constraints.Length));

					return (byte) (totalQuality == 0 ? 0 : (1D / totalQuality) * 100D);
				}
			}

			public override bool Matches(object value)
			{
				// Children are evaluated in order, and evaluation stops at the first failure, so
				// later constraints never see the argument.
				if (!_constraint1.Matches(value) || !_constraint2.Matches(value))
					return false;

				foreach (IMockConstraint constraint in _constraints)
				{
					if (!constraint.Matches(value))
						return false;
				}

				return true;
			}

			public override bool Equals(IMockConstraint other)
			{
				AndConstraint otherConstraint = other as AndConstraint;
				if (!base.Equals(other))
					return false;

				if (!_constraint1.Equals(otherConstraint._constraint1) ||
					!_constraint2.Equals(otherConstraint._constraint2))
					return false;

				// The order of the children matters for equality even though it does not change
				// the match result.
				if (_constraints.Length != otherConstraint._constraints.Length)
					return false;

				for (int i = 0; i < _constraints.Length; i++)
				{
					if (!_constraints[i].Equals(otherConstraint._constraints[i]))
						return false;
				}

				return true;
			}

			public bool Matches(Type boundType, object value)
			{
				// Evaluate generic constraint first

				IMockGenericConstraint genericConstraint = _constraint1 as IMockGenericConstraint;

				// A child fails only when both its generic match (if it has one) and its plain
				// match fail. The first failing child ends the check.
				if ((genericConstraint == null || !genericConstraint.Matches(boundType, value)) &&
					!_constraint1.Matches(value))
				{
					return false;
				}

				genericConstraint = _constraint2 as IMockGenericConstraint;

				if ((genericConstraint == null || !genericConstraint.Matches(boundType, value)) &&
					!_constraint2.Matches(value))
				{
					return false;
				}

				foreach (IMockConstraint constraint in _constraints)
				{
					genericConstraint = constraint as IMockGenericConstraint;

					if ((genericConstraint == null || !genericConstraint.Matches(boundType, value)) &&
						!constraint.Matches(value))
					{
						return false;
					}
				}

				return true;
			}
		}

		#endregion
	}
}
