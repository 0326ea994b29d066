/*
 * Declares a loader contract whose Load hands the loaded items to a caller-supplied callback.
 */
using System.Collections.Generic;

namespace JaldeMex.TimeSchedulerControls.DataModels
{

    public delegate void LoadedEventHandler<T>(List<T> loadedItems);

    public interface ILoader<T>
    {
        void Load(LoadedEventHandler<T> loaded);
    }
}
