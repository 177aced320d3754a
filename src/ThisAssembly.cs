/*
 * Compile-time constants that describe the build: configuration, file and informational versions,
 * assembly name and title, source commit identity and release flags. Other code in the assembly
 * can read them without reflection.
 */
namespace Resto.Front.Api.HtmlForge
{
    using System;
    using System.Reflection;

    /// <summary>
    /// The assembly attributes, extracted from the project file.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Nerdbank.GitVersioning.Tasks", "3.6.133.12845")]
    [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    internal static class ThisAssembly
    {
        internal const string AssemblyConfiguration = "Release";
        internal const string AssemblyFileVersion = "1.1.103.62654";
        /// <summary>
        /// Joins the version number and a commit identifier with a plus sign.
        /// </summary>
        internal const string AssemblyInformationalVersion = "1.1.103+f4beea95f2";
        internal const string AssemblyName = "Resto.Front.Api.HtmlForge";
        internal const string AssemblyTitle = "Resto.Front.Api.HtmlForge";
        internal const string AssemblyVersion = "1.1.0.0";
        internal const string GitCommitId = "f4beea95f225ae7aa2d49c9be1390c511b60f0fb";
        internal const bool IsPrerelease = false;
        internal const bool IsPublicRelease = true;

        /// <summary>
        /// Built from a UTC tick count, so it is a fixed instant rather than a local time. It is
        /// static readonly because a DateTime cannot be a const.
        /// </summary>
        internal static readonly System.DateTime GitCommitDate = new System.DateTime(639306808600000000L, DateTimeKind.Utc);
        internal const string RootNamespace = "Resto.Front.Api.HtmlForge";
    }
}
