/*
 * Declares three internal attributes, and each stores the value it is built with in a public
 * readonly field: per-type nullability flags, a single context flag and a module-level version
 * number. None does anything beyond that assignment. Their AttributeUsage settings limit where
 * each can be applied. None of them can be repeated on one target or inherited.
 */
#nullable enable
#pragma warning disable CS0436  // allowed: these stand in for attributes the analyzers reference and the compiler otherwise only synthesizes.

namespace System.Runtime.CompilerServices;

[AttributeUsage(
    AttributeTargets.Class | AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Event |
    AttributeTargets.Parameter | AttributeTargets.ReturnValue | AttributeTargets.GenericParameter,
    AllowMultiple = false,
    Inherited = false)]
internal sealed class NullableAttribute : Attribute
{
    public readonly byte[] NullableFlags;

    /// <summary>
    /// A single flag is wrapped in a one-element array, so readers of NullableFlags handle both
    /// constructors the same way.
    /// </summary>
    public NullableAttribute(byte flag)
    {
        this.NullableFlags = new byte[] { flag };
    }

    /// <summary>
    /// The caller's array reference is stored as it is, so later changes to that array show through
    /// NullableFlags.
    /// </summary>
    public NullableAttribute(byte[] flags)
    {
        this.NullableFlags = flags;
    }
}

[AttributeUsage(
    AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Method |
    AttributeTargets.Interface | AttributeTargets.Delegate,
    AllowMultiple = false,
    Inherited = false)]
internal sealed class NullableContextAttribute : Attribute
{
    public readonly byte Flag;

    public NullableContextAttribute(byte flag)
    {
        this.Flag = flag;
    }
}

[AttributeUsage(AttributeTargets.Module, AllowMultiple = false, Inherited = false)]
internal sealed class RefSafetyRulesAttribute : Attribute
{
    public readonly int Version;

    public RefSafetyRulesAttribute(int version)
    {
        this.Version = version;
    }
}

#pragma warning restore CS0436
#nullable restore
