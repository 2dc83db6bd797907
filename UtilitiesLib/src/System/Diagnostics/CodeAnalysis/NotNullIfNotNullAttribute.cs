namespace System.Diagnostics.CodeAnalysis {
	/// <summary>
	/// .NET Framework 4.8 lacks this nullable-analysis attribute; declared internal so the compiler
	/// finds it by name. It has no behaviour at run time.
	/// </summary>
	[AttributeUsage(AttributeTargets.Parameter | AttributeTargets.Property | AttributeTargets.ReturnValue, AllowMultiple = true, Inherited = false)]
	internal sealed class NotNullIfNotNullAttribute : Attribute {
		public NotNullIfNotNullAttribute(string parameterName) {
			ParameterName = parameterName;
		}

		public string ParameterName { get; }
	}
}
