[assembly: System.Reflection.AssemblyVersion("0.0.0.0")]
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Tests")]
