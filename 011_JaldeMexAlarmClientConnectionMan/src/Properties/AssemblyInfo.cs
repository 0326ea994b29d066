using System.Runtime.CompilerServices;

// The tests build data accesses over a redundancy connector as its data access factory does.
[assembly: InternalsVisibleTo("Tests")]
