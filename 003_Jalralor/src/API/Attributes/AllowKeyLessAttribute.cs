using System;

namespace Jalralor.API.Attributes;

/// <summary>
/// Attribute container to bypass ApiKey check
/// </summary>
[AttributeUsage(AttributeTargets.All, Inherited = false, AllowMultiple = false)]
public sealed class AllowKeyLessAttribute : Attribute
{
}
