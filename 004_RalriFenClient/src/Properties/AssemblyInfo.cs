using System.Reflection;
using System.Runtime.CompilerServices;

// The client sends its version to the server in the handshake.
[assembly: AssemblyVersion("6.72.4100.0")]
[assembly: InternalsVisibleTo("Tests")]
