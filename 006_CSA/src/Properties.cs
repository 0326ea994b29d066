// The tests drive the value cache and the licence count through Module1's members, as the native half does.
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Tests")]
