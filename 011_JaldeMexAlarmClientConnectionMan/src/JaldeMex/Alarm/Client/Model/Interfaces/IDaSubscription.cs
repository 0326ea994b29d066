/*
 * Defines releasable data subscriptions that subscribe to items by name, refresh, and report value
 * changes as name-value pairs, plus the providers that create them; the redundant form can switch
 * to another provider.
 */
namespace JaldeMex.Alarm.Client.Model.Interfaces
{
    public interface IDaSubscription : IReleasable
    {
        Torleren.Platform.Tasks.IRegisterTaskCallback<IDataChangedEventArgs> DataChanged { get; }
        Torleren.Platform.Tasks.ITask Subscribe(string itemName);
        Torleren.Platform.Tasks.ITask Subscribe(string[] itemNames);
        Torleren.Platform.Tasks.ITask Refresh();
    }

    public interface IDaSubscriptionProvider
    {
        Torleren.Platform.Tasks.ITask<IDaSubscription> GetDaSubscription();
    }

    public interface IDataChangedEventArgs
    {
        System.Collections.Generic.KeyValuePair<string, object> ItemValue { get; }
    }

    public interface IRedundantDaSubscription : IDaSubscription, IReleasable
    {
        Torleren.Platform.Tasks.ITask ChangeSubscriptionProvider(IDaSubscriptionProvider provider);
    }
}
