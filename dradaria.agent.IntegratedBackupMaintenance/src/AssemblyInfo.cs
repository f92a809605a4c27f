using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("dradaria.agent.Tests")]
