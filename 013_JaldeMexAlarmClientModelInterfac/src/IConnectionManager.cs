namespace JaldeMex.Alarm.Client.Model.Interfaces
{
    /// <summary>
    /// What the alarm model is started with: it logs users in and out and finds their sessions,
    /// takes the model's configuration, and is released with the model.
    /// </summary>
    public interface IConnectionManager : IUserServices, IConfigurationServices, IReleasable
    {
    }
}
