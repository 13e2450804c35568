using System.Reflection;
using System.Runtime.CompilerServices;

[assembly: AssemblyTitle("Six.Renlefen.Client1")]
[assembly: AssemblyVersion("1.0.0.0")]
[assembly: AssemblyFileVersion("1.0.0.0")]
[assembly: InternalsVisibleTo("Tests")]
