using System;

namespace Microsoft.VisualStudio.TestTools.MockObjects
{
	/// <summary>
	/// This interface represents a parameter constraint that 
	/// can be setup while telling what type the constraint is
	/// </summary>
	public interface IMockConstraint : IEquatable<IMockConstraint>
	{
		/// <summary>
		/// declare the type of the constraint
		/// </summary>
		/// <remarks>
		/// You can declare it either by Type, non interned String or object array containing both types and strings as nested generics
		/// </remarks>
		object Type { get; }

		/// <summary>
		/// matches arguments
		/// </summary>
		/// <param name="value">argument value</param>
		/// <returns>true if matches</returns>
		bool Matches(object value);

	}

	/// <summary>
	/// This interface represents a generic parameter constraint
	/// </summary>
	public interface IMockGenericConstraint
	{
		/// <summary>
		/// matches the values based on bound type and value set
		/// </summary>
		/// <param name="boundType">the type to match</param>
		/// <param name="value">argument value</param>
		/// <returns>true if matches</returns>
		bool Matches(Type boundType, object value);
	}

	/// <summary>
	/// This interface represents a constraint with a given "match quality"
	/// </summary>
	public interface IMockQualityConstraint : IMockConstraint
	{
		/// <summary>
		/// gets match quality
		/// </summary>
		byte MatchQuality { get; }
	}
}
