[assembly: System.Runtime.CompilerServices.AssemblyVersion("0.0.0.0")]
