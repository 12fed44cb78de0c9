using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("WorkstationAgent.Tests")]
