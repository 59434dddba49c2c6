/*
 * Declares five sealed, empty attributes that AttributeUsage(All) allows on any kind of target.
 * None has properties, so applying one records only its presence in metadata.
 */
using System;

namespace Common.Annotations
{
    /// <summary>
    /// Code-analysis markers; they carry no behaviour at run time.
    /// </summary>
    [AttributeUsage(AttributeTargets.All)]
    public sealed class NotNullAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.All)]
    public sealed class CanBeNullAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.All)]
    public sealed class ItemNotNullAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.All)]
    public sealed class PublicAPIAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.All)]
    public sealed class UsedImplicitlyAttribute : Attribute
    {
    }
}
