/*
 * Contract for an alarm input. It raises StateChanged with itself as the sender, exposes its
 * element and a not-operator byte, and manages subscriptions by poll time and dead band.
 */
namespace Torleren.PelnoVik.Alarm.Server
{
    public interface IAlarmInput
    {
        event    StateChangedHandler    StateChanged;
        unsafe   ELEMENT *              GetElement();
        byte                            NotOperator();
        void                            Subscribe(int pollTime, double deadBand);
        void                            Unsubscribe();
        unsafe   void                   SubscribeTransfer(void *pInput);
        int                             GetSubscriptionCount();

        public delegate void StateChangedHandler(IAlarmInput sender);
    }
}
