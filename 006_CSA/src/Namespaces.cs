// Namespaces the decompiled files import; the types the code names from them are declared where
// the code needs them. An empty declaration makes the namespace known.
namespace Torleren.Platform.PSI.Interfaces { }
