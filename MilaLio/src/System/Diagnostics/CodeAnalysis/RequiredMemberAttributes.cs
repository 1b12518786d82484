using System;

namespace System.Diagnostics.CodeAnalysis
{
    /// <summary>
    /// Declared here so that required members and SetsRequiredMembers compile on .NET Framework
    /// 4.8, which does not ship these attributes.
    /// </summary>
    [AttributeUsage(System.AttributeTargets.Constructor, AllowMultiple = false, Inherited = false)]
    public sealed class SetsRequiredMembersAttribute : Attribute
    {
    }
}

namespace System.Runtime.CompilerServices
{
    public class RequiredMemberAttribute : Attribute
    {

    }

    public class CompilerFeatureRequiredAttribute : Attribute
    {
        /// <summary>
        /// The feature name is accepted but not stored; the compiler only needs the attribute to
        /// exist.
        /// </summary>
        public CompilerFeatureRequiredAttribute(string name)
        {

        }
    }
}
