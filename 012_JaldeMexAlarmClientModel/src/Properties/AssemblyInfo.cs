using System.Runtime.CompilerServices;

// The legacy adaptor (010) uses the model's internal view classes; the tests build the model as AlarmModel does.
[assembly: InternalsVisibleTo("JaldeMex")]
[assembly: InternalsVisibleTo("Tests")]
