/*
 * Defines a minimal dialog abstraction that view models open and close without knowing the window
 * type.
 */
namespace JaldeMex.TimeSchedulerControls.Services
{
    public interface IDialogService
    {
        void Show();
        void Close();
    }
}
