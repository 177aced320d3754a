/*
 * Stand-in for the host POS program's plug-in API: the interface that the host creates a plug-in
 * through, and the attribute and exception of its licence check.
 */
namespace Resto.Front.Api
{
    using System;

    public interface IFrontPlugin : IDisposable
    {
    }
}

namespace Resto.Front.Api.Attributes
{
    using System;

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginLicenseModuleIdAttribute : Attribute
    {
        public PluginLicenseModuleIdAttribute(int moduleId)
        {
            ModuleId = moduleId;
        }

        public int ModuleId { get; }
    }
}

namespace Resto.Front.Api.Exceptions
{
    using System;

    public class LicenseRestrictionException : Exception
    {
        public LicenseRestrictionException(string message) : base(message)
        {
        }
    }
}
