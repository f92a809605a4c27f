// Stand-in for the DS-Client backup API library: its file version, which the backup discovery
// passes to ApiFactory.CreateConnection as the API version.
using System.Reflection;

[assembly: AssemblyVersion("2.0.0.0")]
[assembly: AssemblyFileVersion("2.0.0.0")]
