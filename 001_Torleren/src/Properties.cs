// The example host and the tests set the native half's settings (Module1's globals), as the host does.
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("AlarmEvaluators")]
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Tests")]
