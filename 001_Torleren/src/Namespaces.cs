// Namespaces the decompiled files import; the types the code names from them are declared where
// the code needs them. An empty declaration makes the namespace known.
namespace c { }
namespace ScxSyncLcl { }
namespace JaldeMex.Alarm.DB.Common { }
namespace Torleren.Diagnostics { }
namespace Torleren.PelnoVik.Alarm.Client.Contract { }
namespace Torleren.PelnoVik.CC { }
namespace Torleren.PelnoVik.Client { }
namespace Torleren.PelnoVik.DSServers { }
namespace Torleren.PelnoVik.Dsclient { }
namespace Torleren.PelnoVik.Export.Services { }
namespace Torleren.PelnoVik.Listen { }
namespace Torleren.PelnoVik.Platform { }
namespace Torleren.PelnoVik.Variable { }
namespace Torleren.Platform.Collections.Pools { }
namespace Torleren.Platform.PSI.Interfaces { }
namespace Torleren.Platform.Transport.Interfaces { }
