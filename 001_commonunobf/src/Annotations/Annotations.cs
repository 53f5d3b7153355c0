using System;

namespace common.Annotations
{
	// Marks a method that raises PropertyChanged for the name it is given (a marker for code tools).
	[AttributeUsage( AttributeTargets.Method )]
	public sealed class NotifyPropertyChangedInvocatorAttribute : Attribute
	{
		public NotifyPropertyChangedInvocatorAttribute()
		{
		}

		public NotifyPropertyChangedInvocatorAttribute( string parameterName )
		{
			ParameterName = parameterName;
		}

		public string ParameterName { get; }
	}
}
