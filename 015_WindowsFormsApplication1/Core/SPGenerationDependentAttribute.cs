using System;

namespace FenmeBex.Installer.Core
{
    /// <summary>
    /// Marks code that depends on the SharePoint generations named.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
    public sealed class SPGenerationDependentAttribute : Attribute
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="SPGenerationDependentAttribute"/> class.
        /// </summary>
        public SPGenerationDependentAttribute(bool DependsOnSP2007, bool DependsOnSP2010, bool DependsOnSP2013, bool DependsOnSP2016, bool DependsOnSP2019)
        {
        }
    }
}
