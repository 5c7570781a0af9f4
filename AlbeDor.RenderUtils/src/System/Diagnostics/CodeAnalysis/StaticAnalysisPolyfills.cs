namespace System.Diagnostics.CodeAnalysis
{
    /// <summary>Specifies that a reference to a by-ref value may escape the current scope.</summary>
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Parameter, AllowMultiple = false, Inherited = false), ExcludeFromCodeCoverage]
    internal sealed class UnscopedRefAttribute : Attribute
    {
        /// <summary>Initializes the <see cref="UnscopedRefAttribute"/> class.</summary>
        public UnscopedRefAttribute() { }
    }

    /// <summary>Specifies that a method that will never return under any circumstance.</summary>
    /// <remarks>
    /// This is used to satisfy API Compatibility requirements where some existing implementations have this applied.
    /// </remarks>
    [AttributeUsage(AttributeTargets.Method, Inherited = false), ExcludeFromCodeCoverage]
    internal sealed class DoesNotReturnAttribute : Attribute
    {
        /// <summary>Initializes the <see cref="DoesNotReturnAttribute"/> class.</summary>
        public DoesNotReturnAttribute() { }
    }

    /// <summary>Specifies that an output is not <see langword="null"/> even if the corresponding type allows it.</summary>
    /// <remarks>
    /// This is used to satisfy API Compatibility requirements where some existing implementations have this applied.
    /// </remarks>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Parameter | AttributeTargets.ReturnValue, Inherited = false), ExcludeFromCodeCoverage]
    internal sealed class NotNullAttribute : Attribute
    {
        /// <summary>Initializes the <see cref="NotNullAttribute"/> class.</summary>
        public NotNullAttribute() { }
    }

    /// <summary>Specifies that the method or property will ensure that the listed field and property members have not-<see langword="null"/> or non-empty values.</summary>
    /// <remarks>
    /// This is used to satisfy API Compatibility requirements where some existing implementations have this applied.
    /// </remarks>
    [AttributeUsage(AttributeTargets.Parameter, Inherited = false), ExcludeFromCodeCoverage]
    internal sealed class NotNullWhenAttribute : Attribute
    {
        /// <summary>Initializes the attribute with the specified return value condition.</summary>
        /// <param name="returnValue">
        /// The return value condition. If the method returns this value, the associated parameter will not be <see langword="null"/>.
        /// </param>
        public NotNullWhenAttribute(bool returnValue) => ReturnValue = returnValue;

        /// <summary>Gets the return value condition.</summary>
        /// <value>The return value condition. If the method returns this value, the associated parameter will not be <see langword="null"/>.</value>
        public bool ReturnValue { get; }
    }

    /// <summary>Specifies that an output may be <see langword="null"/> even if the corresponding type disallows it.</summary>
    /// <remarks>
    /// This is used to satisfy API Compatibility requirements where some existing implementations have this applied.
    /// </remarks>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Parameter, Inherited = false), ExcludeFromCodeCoverage]
    internal sealed class AllowNullAttribute : Attribute
    {
        /// <summary>Initializes the <see cref="AllowNullAttribute"/> class.</summary>
        public AllowNullAttribute() { }
    }

    /// <summary>Specifies that the method will not return if the associated parameter is passed the specified value.</summary>
    /// <remarks>
    /// This is used to satisfy API Compatibility requirements where some existing implementations have this applied.
    /// </remarks>
    [AttributeUsage(AttributeTargets.Parameter, Inherited = false), ExcludeFromCodeCoverage]
    internal sealed class DoesNotReturnIfAttribute : Attribute
    {
        /// <summary>Initializes the attribute with the specified parameter value.</summary>
        /// <param name="parameterValue">
        /// The condition parameter value. Code after the method will be considered unreachable by diagnostics if the argument to
        /// the associated parameter matches this value.
        /// </param>
        public DoesNotReturnIfAttribute(bool parameterValue) => ParameterValue = parameterValue;

        /// <summary>Gets the condition parameter value.</summary>
        /// <value>The condition parameter value. Code after the method is considered unreachable by diagnostics if the argument to the associated parameter matches this value.</value>
        public bool ParameterValue { get; }
    }

    /// <summary>Specifies that when a method returns <see cref="ReturnValue"/>, the parameter may be <see langword="null"/> even if the corresponding type disallows it.</summary>
    /// <remarks>
    /// This is used to satisfy API Compatibility requirements where some existing implementations have this applied.
    /// </remarks>
    [AttributeUsage(AttributeTargets.Parameter, Inherited = false), ExcludeFromCodeCoverage]
    internal sealed class MaybeNullWhenAttribute : Attribute
    {
        /// <summary>Initializes the attribute with the specified return value condition.</summary>
        /// <param name="returnValue">
        /// The return value condition. If the method returns this value, the associated parameter may be <see langword="null"/>.
        /// </param>
        public MaybeNullWhenAttribute(bool returnValue) => ReturnValue = returnValue;

        /// <summary>Gets the return value condition.</summary>
        /// <value>The return value condition. If the method returns this value, the associated parameter may be <see langword="null"/>.</value>
        public bool ReturnValue { get; }
    }

    /// <summary>Specifies that a constructor sets all required members for the current type, and callers do not need to set any required members themselves.</summary>
    /// <remarks>
    /// This is used to satisfy API Compatibility requirements where some existing implementations have this applied.
    /// </remarks>
    [AttributeUsage(AttributeTargets.Constructor, AllowMultiple = false, Inherited = false), ExcludeFromCodeCoverage]
    internal sealed class SetsRequiredMembersAttribute : Attribute
    {
        /// <summary>Initializes the <see cref="SetsRequiredMembersAttribute"/>.</summary>
        public SetsRequiredMembersAttribute() { }
    }

    /// <summary>Indicates that the specified method parameter expects a constant.</summary>
    /// <remarks>
    /// This is used to satisfy API Compatibility requirements where some existing implementations have this applied.
    /// </remarks>
    [AttributeUsage(AttributeTargets.Parameter, Inherited = false), ExcludeFromCodeCoverage]
    internal sealed class ConstantExpectedAttribute : Attribute
    {
        /// <summary>The minimum inclusive value.</summary>
        public object? Min { get; set; }
        /// <summary>The maximum inclusive value.</summary>
        public object? Max { get; set; }

        /// <summary>Initializes a new instance of the <see cref="ConstantExpectedAttribute"/> class.</summary>
        public ConstantExpectedAttribute() { }
    }

    /// <summary>Specifies that the output will be non-<see langword="null"/> if the named parameter is non-<see langword="null"/>.</summary>
    /// <remarks>
    /// This is used to satisfy API Compatibility requirements where some existing implementations have this applied.
    /// </remarks>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Parameter | AttributeTargets.ReturnValue, AllowMultiple = true, Inherited = false), ExcludeFromCodeCoverage]
    internal sealed class NotNullIfNotNullAttribute : Attribute
    {
        /// <summary>Initializes the attribute with the associated parameter name.</summary>
        /// <param name="parameterName">
        /// The associated parameter name.  The output will be non-<see langword="null"/> if the argument to the parameter specified is non-<see langword="null"/>.
        /// </param>
        public NotNullIfNotNullAttribute(string parameterName) => ParameterName = parameterName;

        /// <summary>Gets the associated parameter name.</summary>
        /// <value>The associated parameter name.  The output will be non-<see langword="null"/> if the argument to the parameter specified is non-<see langword="null"/>.</value>
        public string ParameterName { get; }
    }

    /// <summary>Specifies that a reference type member will not be <see langword="null"/>.</summary>
    /// <remarks>
    /// This is used to satisfy API Compatibility requirements where some existing implementations have this applied.
    /// </remarks>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Parameter, Inherited = false), ExcludeFromCodeCoverage]
    internal sealed class DisallowNullAttribute : Attribute
    {
        /// <summary>Initializes a new instance of the <see cref="DisallowNullAttribute"/> class.</summary>
        public DisallowNullAttribute() { }
    }

    /// <summary>Specifies that a reference type member can be <see langword="null"/>.</summary>
    /// <remarks>
    /// This is used to satisfy API Compatibility requirements where some existing implementations have this applied.
    /// </remarks>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Parameter | AttributeTargets.ReturnValue, Inherited = false), ExcludeFromCodeCoverage]
    internal sealed class MaybeNullAttribute : Attribute
    {
        /// <summary>Initializes a new instance of the <see cref="MaybeNullAttribute"/> class.</summary>
        public MaybeNullAttribute() { }
    }
}
