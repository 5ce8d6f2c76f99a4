using System;
using System.Collections.Generic;
using System.Reflection;

namespace Microsoft.VisualStudio.TestTools.MockObjects
{
	/// <summary>
	///   This class implements the logic to resolve a methodId to a specific defined method.
	/// </summary>
	internal static class MockMethodResolver
	{
		#region resolve defined methods

		/// <summary>
		///   This method returns the method info that matches a given combination of 
		///   mock method id and arguments.
		/// </summary>
		/// <param name="methodId"> Method id. </param>
		/// <param name="arguments"> Arguments. </param>
		/// <param name="searchInternals"> If true returns also internal methods for mocking. </param>
		/// <returns> The method info. </returns>
		/// <exception cref="AmbiguousMatchException">An ambiguous match has been found.</exception>
		public static MethodInfo FindDefinedMethod(MethodId methodId, object[] arguments, bool searchInternals)
		{
			MethodInfo[] methods = null;

			// A method fixed in the id skips the search by name and visibility listing.
			if (methodId.Method != null)
			{
				methods = new MethodInfo[] { methodId.Method };
			}
			else
			{
				// Static methods are not listed, so only instance members can resolve.
				methods = methodId.Type.GetMethods(
				  BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);

				// Type.GetMethods() does not enumerate the inherited members of implemented interfaces.
				// Emulate this case by walking the implemented interfaces manually.
				if (methodId.Type.IsInterface)
				{
					Type[] interfaces = methodId.Type.GetInterfaces();
					// Interfaces with no base interfaces keep the plain GetMethods result.
					if (interfaces.Length > 0)
					{
						List<MethodInfo> allMethods = new List<MethodInfo>();
						allMethods.AddRange(methods);
						foreach (Type interfaceType in interfaces)
						{
							allMethods.AddRange(interfaceType.GetMethods(
							  BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic));
						}

						methods = allMethods.ToArray();
					}
				}
			}


			IList<MethodInfo> matchedMethods = new List<MethodInfo>();

			foreach (MethodInfo definedMethod in methods)
			{
				// We skip methods that cannot be mocked
				MethodInfo matchingDefinedMethod = null;
				// The generic check yields the closed method, and its parameters, not those of the
				// open definition, are checked against the arguments.
				if (CanMock(definedMethod, searchInternals)
						&& NamesAreEqual(definedMethod.Name, methodId.MethodName)
						&& GenericArgumentsMatch(
						  definedMethod,
						  definedMethod.GetGenericArguments(),
						  methodId.GenericArguments as Type[],
						  out matchingDefinedMethod)
						&& ArgumentTypesMatch(matchingDefinedMethod.GetParameters(), arguments, false))
				{
					matchedMethods.Add(matchingDefinedMethod);
				}
			}

			// Zero or one match needs no tie-breaking; zero resolves to null, not an exception.
			if (matchedMethods.Count > 1)
			{
				// while also "implemented" methods may match, we ignore these
				if (methodId.Type.IsInterface)
				{
					// For an interface, matches gathered from base interfaces are dropped and only
					// those declared on the interface itself survive.
					for (int currentIndex = 0; currentIndex < matchedMethods.Count; currentIndex++)
					{
						if (matchedMethods[currentIndex].ReflectedType != methodId.Type)
						{
							matchedMethods.RemoveAt(currentIndex);
							// Stepping back keeps the element that slid into the removed slot from
							// being skipped.
							currentIndex--;
						}
					}
				}

				// Two or more methods still left, or none left after filtering, counts as
				// ambiguous.
				if (matchedMethods.Count != 1)
				{
					throw new AmbiguousMatchException();
				}
			}

			return matchedMethods.Count == 1 ? matchedMethods[0] : null;
		}

		#endregion

		#region Resolve Queries

		/// <summary>
		/// Search an entry inside the given dictionary
		/// </summary>
		/// <param name="entries">dictionary</param>
		/// <param name="methodId">method id</param>
		/// <param name="arguments">arguments</param>
		/// <returns>the method entry, otherwise null</returns>
		public static MockMethodEntry FindEqualMethodEntry(
		  IDictionary<MockMethodEntry, IMockHandler> entries,
		  MethodId methodId,
		  object[] arguments)
		{
			ICollection<MockMethodEntry> methodEntries = null;

			// With a fixed method only entries for that exact MethodInfo are compared; otherwise
			// every entry is.
			if (methodId.Method != null)
			{
				IList<MockMethodEntry> matchingMethodEntries = new List<MockMethodEntry>();
				foreach (MockMethodEntry entry in entries.Keys)
				{
					if (entry.Method == methodId.Method)
					{
						matchingMethodEntries.Add(entry);
					}
				}
				methodEntries = matchingMethodEntries;
			}
			else
			{
				methodEntries = entries.Keys;
			}

			foreach (MockMethodEntry entry in methodEntries)
			{
				MethodInfo matchingDefinedMethod = null;
				// The first entry that equals the call exactly wins; entries are not ranked here.
				if (entry.Method.ReflectedType == methodId.Type
						&& NamesAreEqual(entry.Method.Name, methodId.MethodName)
						&& GenericArgumentsAreEqual(
						  entry.Method,
						  entry.Method.GetGenericArguments(),
						  methodId.GenericArguments as Type[],
						  out matchingDefinedMethod)
						&& ArgumentsAreEqual(entry.Arguments as object[], arguments))
				{
					return entry;
				}
			}

			return null;
		}

		/// <summary>
		/// Search matching entries that match the given criterion, uses arguments matching algo
		/// </summary>
		/// <param name="entries">dictionary</param>
		/// <param name="method">method</param>
		/// <param name="arguments">the arguments</param>
		/// <returns>a collection of entries, otherwise an empty one</returns>
		public static ICollection<MockMethodEntry> FindMatchingMethodEntries(
		  IDictionary<MockMethodEntry, IMockHandler> entries,
		  MethodInfo method,
		  object[] arguments)
		{
			IList<MockMethodEntry> matchingMethodEntries = new List<MockMethodEntry>();
			foreach (MockMethodEntry entry in entries.Keys)
			{
				// This piece of code must use ==, not an Equals(), because
				// a generic method definition may return true for Equals() with probing methods
				if (entry.Method == method ||
					entry.Method.IsGenericMethod &&
					method.IsGenericMethod &&
					entry.Method.GetGenericMethodDefinition() == method.GetGenericMethodDefinition())
				{
					matchingMethodEntries.Add(entry);
				}
			}

			IList<MockMethodEntry> matchingEntries = new List<MockMethodEntry>();

			{
				// queries don't have output arguments
				IList<int> qualities = new List<int>();
				foreach (MockMethodEntry entry in matchingMethodEntries)
				{
					MethodInfo matchingDefinedMethod = null;
					// Both quality values are overwritten by the matching calls; the starting
					// values only matter on a failed match.
					int methodQuality = 100;
					int argumentsQuality = 0;

					if (entry.Method.ReflectedType == method.ReflectedType &&
						NamesAreEqual(entry.Method.Name, method.Name) &&
						GenericArgumentsMatch(entry.Method, entry.Method.GetGenericArguments(), method.GetGenericArguments(), out methodQuality, out matchingDefinedMethod) &&
						ArgumentsMatch(matchingDefinedMethod, entry.Arguments as object[], arguments, out argumentsQuality))
					{
						matchingEntries.Add(entry);
						// The score averages generic quality and summed argument quality, for
						// example (50 + 200) / 2 = 125.
						qualities.Add((methodQuality + argumentsQuality) / 2);
					}
				}

				MockMethodEntry[] result = new MockMethodEntry[matchingEntries.Count];
				matchingEntries.CopyTo(result, 0);

				int[] secondarySortingKey = new int[qualities.Count];
				qualities.CopyTo(secondarySortingKey, 0);

				// Sorting the scores ascending carries the entries along, and reversing puts the
				// best score first. Array.Sort is not stable, so equal scores keep no set order.
				Array.Sort(secondarySortingKey, result);
				Array.Reverse(result);

				return result;
			}
		}

		#endregion

		#region Method matching logic

		/// <summary>
		///   This method checks whether or not an extern (DLLImport) method can be mocked.
		///   It also checks whether or not a method can be mocked based on the
		///   "searchNonPublic" parameter.
		/// </summary>
		/// <param name="method"> Method to check. </param>
		/// <param name="searchInternals"> The search non public. </param>
		/// <returns> True if the method can be mocked, false otherwise. </returns>
		public static bool CanMock(MethodInfo method, bool searchInternals)
		{
			// Only members a derived type can override qualify: visible, virtual and not sealed.
			// Internal ones count only when searchInternals is set.
			return 
				(method.IsPublic || method.IsFamily || (searchInternals && (method.IsFamilyOrAssembly || method.IsAssembly))) &&
				// Cannot override non - virtual methods
				method.IsVirtual &&
				// Cannot override final methods
				!method.IsFinal &&
				// never attemmpt to override: proteced virtual override void Finalize()
				// do this, because some folks may like to mock inside the caller entry assemblies the System.MarshalByRefObject
				!(method.Name.Equals("Finalize") && method.GetParameters().Length == 0);
		}

		/// <summary>
		///   This method checks if the two method names are equal.
		/// </summary>
		/// <param name="definedMethodName"> The name as defined in the interface or class. </param>
		/// <param name="candidateMethodName"> The name of the candidate match. </param>
		/// <returns> True if the names are equal, false otherwise. </returns>
		public static bool NamesAreEqual(string definedMethodName, string candidateMethodName)
		{
			// Names compare ordinally and case-sensitively.
			return definedMethodName.Equals(candidateMethodName, StringComparison.Ordinal);
		}

		/// <summary>
		///   This method checks whether the two sets of generic arguments are equal,
		///   if the user has supplied generic arguments and if the type of the
		///   arguments are the same.
		/// </summary>
		/// <param name="method"> Defined method. </param>
		/// <param name="genericParameters"> The generic parameters as defined in the method. </param>
		/// <param name="genericArguments"> The generic arguments as specified in the programmatic call. </param>
		/// <param name="resultingMethod"> Resulting method. </param>
		/// <returns> True if they match, false otherwise. </returns>
		private static bool GenericArgumentsMatch(MethodInfo method, Type[] genericParameters, Type[] genericArguments, out MethodInfo resultingMethod)
		{
			int quality;
			return GenericArgumentsMatch(method, genericParameters, genericArguments, out quality, out resultingMethod);
		}

		/// <summary>
		/// Determine if generic arguments match
		/// </summary>
		/// <param name="method">method</param>
		/// <param name="genericParameters">params</param>
		/// <param name="genericArguments">arguments</param>
		/// <param name="quality">matching quality</param>
		/// <param name="resultingMethod">result</param>
		/// <returns>true if match</returns>
		public static bool GenericArgumentsMatch(MethodInfo method, Type[] genericParameters, Type[] genericArguments, out int quality, out MethodInfo resultingMethod)
		{
			quality = 100;
			resultingMethod = method;

			// No generic arguments in the query means any method passes, with full quality and the
			// method itself as result.
			if (genericArguments == null)
			{
				return true;
			}

			if (!method.IsGenericMethod)
			{
				return (genericArguments.Length == 0);
			}

			if (genericParameters.Length != genericArguments.Length)
			{
				return false;
			}

			Type[] mixedArguments = new Type[genericArguments.Length];

			if (genericParameters.Length > 0)
			{
				// Quality is 100 per generic parameter already closed on the method, averaged over
				// all of them. Two parameters with one closed give 100 / 2 = 50.
				quality = 0;
			}
			// go through each of the arguments and the parameters to see if they are the same
			// if argument is not set, we are trying to probe, so query then about the parameter type itself
			for (int argumentIndex = 0; argumentIndex < genericParameters.Length; argumentIndex++)
			{
				if (!genericParameters[argumentIndex].IsGenericParameter)
				{
					quality += 100;
				}

				mixedArguments[argumentIndex] = genericArguments[argumentIndex];
				// A null query argument acts as a wildcard and keeps the method's own parameter in
				// that slot.
				if (mixedArguments[argumentIndex] != null &&
					!genericParameters[argumentIndex].IsGenericParameter &&
					mixedArguments[argumentIndex] != genericParameters[argumentIndex])
				{
					return false;
				}
				else if (mixedArguments[argumentIndex] == null)
				{
					mixedArguments[argumentIndex] = genericParameters[argumentIndex];
				}
			}
			if (genericParameters.Length > 0)
			{
				quality /= genericParameters.Length;
			}

			try
			{
				// MakeGenericMethod throws ArgumentException when a type breaks a generic
				// constraint, which counts as no match.
				resultingMethod = method.GetGenericMethodDefinition().MakeGenericMethod(mixedArguments);
			}
			catch (ArgumentException)
			{
				resultingMethod = null;
				return false;
			}

			return true;
		}

		/// <summary>
		///   This method checks if the parameters match the passed arguments.
		/// </summary>
		/// <param name="parameters"> Parameters to a method. </param>
		/// <param name="arguments"> Arguments passed by the program. </param>
		/// <param name="outputArguments"> True if we are matching output argument types. </param>
		/// <returns> True if the arguments match, false otherwise. </returns>
		public static bool ArgumentTypesMatch(ParameterInfo[] parameters, object[] arguments, bool outputArguments)
		{
			// Counts must agree exactly; a null arguments array throws here instead of failing the
			// match.
			if (parameters.Length != arguments.Length)
			{
				return false;
			}

			for (int currentParameter = 0; currentParameter < parameters.Length; currentParameter++)
			{
				Type parameterType = parameters[currentParameter].ParameterType;

				// ParameterInfo.ParameterType is a Type object that identifies the type
				// of the parameter. The type object will be a ByRef type for a parameter
				// passed by reference. This needs to be converted into an element type before isinst.
				if (parameterType.IsPointer || parameterType.IsArray || !parameterType.HasElementType)
				{
					// only by-reference parameters carry output arguments
					if (outputArguments)
					{
						// Output matching ignores parameters that are not by-reference.
						continue;
					}
				}
				else
				{
					parameterType = parameterType.GetElementType();
				}

				// query for null also - imagine mocking an interface and passing it null
				if (!ArgumentTypeMatches(parameterType, arguments[currentParameter], outputArguments))
				{
					return false;
				}
			}

			return true;
		}

		/// <summary>
		///   This method checks if the method argument type matches the passed argument.
		/// </summary>
		/// <param name="type"> Type to check for. </param>
		/// <param name="value"> Value to check. </param>
		/// <param name="outputArgument"> True if we are matching an output argument type. </param>
		/// <returns> True if they match, false if not. </returns>
		public static bool ArgumentTypeMatches(Type type, object value, bool outputArgument)
		{
			// allow constraint to match types, too
			IMockConstraint constraint = value as IMockConstraint;
			// An input constraint is matched by its declared type, not by its runtime type. For
			// outputs it is an ordinary value.
			if (constraint != null && !outputArgument)
			{
				return ConstraintTypeMatches(type, constraint.Type);
			}

			// this is to allow mocking of void methods matching the type "null"
			if (type == typeof(void))
			{
				return value == null;
			}

			// A value type rejects null, unless it is a Nullable<T>; a reference type accepts null
			// as a match.
			if (type.IsValueType)
			{
				if (value == null ? Nullable.GetUnderlyingType(type) == null : !type.IsInstanceOfType(value))
				{
					return false;
				}
			}
			else if (value != null && !type.IsInstanceOfType(value))
			{
				return false;
			}

			return true;
		}

		private static bool ConstraintTypeMatches(Type type, object constraintType)
		{
			Type expected = constraintType as Type;
			if (expected != null)
			{
				return type == expected;
			}

			string placeholder = constraintType as string;
			if (placeholder != null)
			{
				// A string names a generic placeholder and matches only a generic parameter with
				// that exact name.
				return type.IsGenericParameter && type.Name.Equals(placeholder, StringComparison.Ordinal);
			}

			object[] genericArguments = constraintType as object[];
			if (genericArguments != null)
			{
				int index = 0;
				// The whole array must be consumed, so trailing extra entries fail the match.
				return ConstraintTypeMatches(type, genericArguments, ref index) && index == genericArguments.Length;
			}

			return false;
		}

		private static bool ConstraintTypeMatches(Type type, object[] genericArguments, ref int index)
		{
			// no more constraint arguments
			if (genericArguments.Length == index)
			{
				return false;
			}

			// type definition does not match
			if (genericArguments[index] != (type.IsGenericType ? type.GetGenericTypeDefinition() : type))
			{
				return false;
			}
			++index;

			Type[] typeArguments = type.GetGenericArguments();
			for (int currentArgument = 0; currentArgument < typeArguments.Length; currentArgument++)
			{
				if (genericArguments.Length == index)
				{
					return false;
				}

				// A null entry accepts any type argument in that position.
				if (genericArguments[index] == null)
				{
					++index;
				}
				else if (!typeArguments[currentArgument].ContainsGenericParameters)
				{
					// compare specialized generic parameters
					if (genericArguments[index] != typeArguments[currentArgument])
					{
						return false;
					}
					++index;
				}
				else if (typeArguments[currentArgument].IsGenericParameter)
				{
					// compare generic placeholders
					if (!typeArguments[currentArgument].Name.Equals(
						genericArguments[index] as string, StringComparison.Ordinal))
					{
						return false;
					}
					++index;
				}
				else if (!ConstraintTypeMatches(typeArguments[currentArgument], genericArguments, ref index))
				{
					// compare nested subtypes
					return false;
				}
			}

			return true;
		}


		/// <summary>
		///   Checks whether the two sets of generic arguments are equal
		/// </summary>
		/// <param name="method"> Defined method. </param>
		/// <param name="genericParameters"> The generic parameters as defined in the method. </param>
		/// <param name="genericArguments"> The generic arguments as specified in the programmatic call. </param>
		/// <param name="resultingMethod"> Method resulting from matching. </param>
		/// <returns> True if they match, false otherwise. </returns>
		private static bool GenericArgumentsAreEqual(MethodInfo method, Type[] genericParameters, Type[] genericArguments, out MethodInfo resultingMethod)
		{
			resultingMethod = method;

			if (genericArguments == null)
			{
				return true;
			}

			if (!method.IsGenericMethod)
			{
				return (genericArguments.Length == 0);
			}

			if (genericParameters.Length != genericArguments.Length)
			{
				return false;
			}

			Type[] mixedArguments = new Type[genericArguments.Length];

			// go through each of the arguments and the parameters to see if they are the same
			// if argument is not set, we are trying to probe, so query then about the parameter type itself
			for (int argumentIndex = 0; argumentIndex < genericParameters.Length; argumentIndex++)
			{
				mixedArguments[argumentIndex] = genericArguments[argumentIndex];
				if (mixedArguments[argumentIndex] == null)
				{
					mixedArguments[argumentIndex] = genericParameters[argumentIndex];
				}
			}

			return ArraysAreEqual(genericParameters, mixedArguments);
		}

		/// <summary>
		///   This method checks if the arguments are equal.
		/// </summary>
		/// <param name="entryArgs"> The arguments specified when setting an expectation. </param>
		/// <param name="candidateArgs"> Arguments passed by the program. </param>
		/// <returns> True if the arguments are equal, false otherwise. </returns>
		private static bool ArgumentsAreEqual(object[] entryArgs, object[] candidateArgs)
		{
			// The user should only pass null when he really does not care about any arguments,
			// in which case the lengths will differ
			if (entryArgs.Length != candidateArgs.Length)
			{
				return false;
			}

			for (int currentArg = 0; currentArg < entryArgs.Length; currentArg++)
			{
				if (!ArgumentIsEqual(entryArgs[currentArg], candidateArgs[currentArg]))
				{
					return false;
				}
			}

			return true;
		}

		/// <summary>
		///   Determines whether the entry argument and the invoked parameter, which can be either of them, 
		///   "Equals()" attributes
		/// </summary>
		/// <param name="entryArg"> argument one (either entry or invocation, doesn't matter order) </param>
		/// <param name="candidateArg"> argument two (either entry or invocation, doesn't matter order) </param>
		/// <returns> true if argument is equal </returns>
		private static bool ArgumentIsEqual(object entryArg, object candidateArg)
		{
			IMockConstraint entryConstraint = entryArg as IMockConstraint;
			IMockConstraint candidateConstraint = candidateArg as IMockConstraint;

			if (entryConstraint != null && candidateConstraint != null)
			{
				return entryConstraint.Equals(candidateConstraint);
			}

			Array entryArray = entryArg as Array;
			Array candidateArray = candidateArg as Array;
			if (entryArray != null && candidateArray != null)
			{
				return ArraysAreEqual(entryArray, candidateArray);
			}

			return Object.Equals(entryArg, candidateArg);
		}

		/// <summary>
		/// Find the "matching quality" of two sets of method parameters
		/// </summary>
		/// <param name="method">method (used for generic constraints only)</param>
		/// <param name="entryArgs">entry arguments</param>
		/// <param name="actualArgs">actual arguments</param>
		/// <param name="quality">quality</param>
		/// <returns>whether the matches</returns>
		public static bool ArgumentsMatch(MethodInfo method, object[] entryArgs, object[] actualArgs, out int quality)
		{
			quality = 100;

			// The user should only pass null when he really does not care about any arguments,
			// in which case the lengths will differ
			if (entryArgs.Length != actualArgs.Length)
			{
				return false;
			}

			// An empty argument list keeps quality 100. Otherwise the result is the sum of
			// per-argument qualities, not their average, so two full matches give 200.
			if (entryArgs.Length > 0)
			{
				quality = 0;
			}

			for (int currentArg = 0; currentArg < entryArgs.Length; currentArg++)
			{
				byte parameterQuality = 0;
				if (!ArgumentMatches(method, currentArg, entryArgs[currentArg], actualArgs[currentArg], out parameterQuality))
				{
					return false;
				}

				quality += parameterQuality;
			}

			return true;
		}

		/// <summary>
		/// Determines whether a flexible argument matches its real query counterpart
		/// </summary>
		/// <param name="method">method (used for generic constraints only)</param>
		/// <param name="parameterIndex">index of parameter (generic constraint)</param>
		/// <param name="entryArg">entry argument (constraints)</param>
		/// <param name="actualArg">actual argument (the source to match)</param>
		/// <param name="quality">matching quality</param>
		/// <returns>true if match</returns>
		public static bool ArgumentMatches(MethodInfo method, int parameterIndex, object entryArg, object actualArg, out byte quality)
		{
			quality = 100;

			// Check for constraints
			IMockConstraint entryConstraint = entryArg as IMockConstraint;
			if (entryConstraint != null)
			{
				bool match = false;
				IMockGenericConstraint genericConstraint = entryArg as IMockGenericConstraint;
				// A negative index marks an array element, which has no parameter type to bind, so
				// the plain Matches is used.
				if (parameterIndex < 0 || !method.IsGenericMethod || genericConstraint == null)
				{
					match = entryConstraint.Matches(actualArg);
				}
				else
				{
					match = genericConstraint.Matches(
					  method.GetParameters()[parameterIndex].ParameterType,
					  actualArg);
				}

				// Constraints without their own quality, and plain values, score 100.
				IMockQualityConstraint qualityConstraint = entryArg as IMockQualityConstraint;
				if (match && qualityConstraint != null)
				{
					quality = qualityConstraint.MatchQuality;
				}

				return match;
			}

			// Check for arrays
			Array entryArray = entryArg as Array;
			Array actualArray = actualArg as Array;
			if (entryArray != null && actualArray != null)
			{
				return ArraysMatch(method, entryArray, actualArray, out quality);
			}

			// Equality check
			return Object.Equals(entryArg, actualArg);
		}

		/// <summary>
		///   Checks if the two arrays are equal.
		/// </summary>
		/// <param name="entryArray"> Array as specified by a mock. </param>
		/// <param name="candidateArray"> Array as passed by the caller. </param>
		/// <returns> True if the two arrays are equal, false otherwise. </returns>
		private static bool ArraysAreEqual(Array entryArray, Array candidateArray)
		{
			if (entryArray.Length != candidateArray.Length)
			{
				return false;
			}

			for (int currentArrayIndex = 0; currentArrayIndex < entryArray.Length; currentArrayIndex++)
			{
				if (!ArgumentIsEqual(
					entryArray.GetValue(currentArrayIndex),
					candidateArray.GetValue(currentArrayIndex)))
				{
					return false;
				}
			}

			return true;
		}

		/// <summary>
		/// Match two arrays
		/// </summary>
		/// <param name="method">method (generic constraints)</param>
		/// <param name="entryArray">the array to converge to</param>
		/// <param name="actualArray">the array to converge from</param>
		/// <param name="quality">resulting quality</param>
		/// <returns>true if arrays match</returns>
		private static bool ArraysMatch(MethodInfo method, Array entryArray, Array actualArray, out byte quality)
		{
			quality = 100;
			if (entryArray.Length != actualArray.Length)
			{
				return false;
			}

			int totalQuality = 0;
			for (int currentArrayIndex = 0; currentArrayIndex < entryArray.Length; currentArrayIndex++)
			{
				byte parameterQuality = 0;
				if (!ArgumentMatches(
					method,
					-1,
					entryArray.GetValue(currentArrayIndex),
					actualArray.GetValue(currentArrayIndex),
					out parameterQuality))
				{
					return false;
				}

				totalQuality += parameterQuality;
			}

			if (entryArray.Length > 0)
			{
				// Element qualities are averaged, so elements scoring 100 and 50 give 75. An empty
				// array keeps 100.
				quality = (byte)(totalQuality / entryArray.Length);
			}

			return true;
		}

		#endregion
	}
}
