// Names the code uses for types the platform (or Module1) holds under other names.

// The kernel calls the buffers make are the native half's, imported in Module1.
global using KernelApi = Module1;
// A tag of either kind (local or remote) is the platform's tag proxy.
global using ITag = Torleren.Platform.PSI.Client.ITagProxy;
// The subscriptions in the instance's subscription table (to a tag, or to a constant) are the
// platform's subscriptions.
global using SubscriptionProxy = Torleren.Platform.PSI.Client.ISubscription;
global using BaseSubscription = Torleren.Platform.PSI.Client.ISubscription;
// The outcome of a tag write is the platform's operation status.
global using TagWriteStatus = Torleren.Platform.PSI.OperationStatus;
