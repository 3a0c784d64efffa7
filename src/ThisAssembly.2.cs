using System.CodeDom.Compiler;

[GeneratedCode("Nerdbank.GitVersioning.Tasks", "3.3.37.35081")]
[System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
internal static class ThisAssembly
{
    internal const string AssemblyVersion = "1.3.68.9152";
    internal const string AssemblyFileVersion = "1.3.68.9152";
    internal const string AssemblyInformationalVersion = "1.3.68+c023a5c16f";
    internal const string AssemblyName = "Ixdalin.AmcNetworkLib";
    internal const string AssemblyTitle = "Ixdalin.AmcNetworkLib";
    internal const string AssemblyConfiguration = "Release";
    internal const string GitCommitId = "c023a5c16f9f8050925c4f7fff6cd6ccb78213d5";
    internal const bool IsPublicRelease = true;
    internal const bool IsPrerelease = false;
    internal const string RootNamespace = "Ixdalin.Net.Amc.Communications";
    internal static readonly System.DateTime GitCommitDate = new System.DateTime(637703376270000000L, System.DateTimeKind.Utc);
}
