using System.Reflection;
using FenveNor.VersionModel;

[assembly: AssemblyVersion(VersionClass.ASSEMBLY_VERSION_NUMBER)]
[assembly: AssemblyFileVersion(VersionClass.ASSEMBLY_VERSION_NUMBER)]
