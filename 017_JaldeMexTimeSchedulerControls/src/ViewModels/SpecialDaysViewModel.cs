/*
 * Loads the special days through an injected loader and exposes them as a bindable collection.
 * SpecialDays stays null until the loader invokes LoadCompleted.
 */
using System.Collections.ObjectModel;
using JaldeMex.TimeSchedulerControls.DataModels;

using GalaSoft.MvvmLight;

namespace JaldeMex.TimeSchedulerControls.ViewModels
{

    public class SpecialDaysViewModel : ViewModelBase
    {
        #region Private Members
        ILoader<SpecialDay> _loader;
        #endregion

        #region Public Properties
        public ObservableCollection<SpecialDay> SpecialDays { get; private set; }
        #endregion

        #region Constructor
        public SpecialDaysViewModel(ILoader<SpecialDay> loader)
        {
            _loader = loader;
        }
        #endregion

        public void Load()
        {
            _loader.Load(LoadCompleted);
        }

        /// <summary>
        /// Replaces the whole collection rather than updating it. Because the setter is private and
        /// raises no notification itself, the explicit RaisePropertyChanged is what tells bindings
        /// about the new instance.
        /// </summary>
        private void LoadCompleted(System.Collections.Generic.List<SpecialDay> specialDays)
        {
            SpecialDays = new ObservableCollection<SpecialDay>();
            foreach(SpecialDay specialDay in specialDays)
            {
                SpecialDays.Add(specialDay);
            }
            RaisePropertyChanged("SpecialDays");
        }
    }
}
