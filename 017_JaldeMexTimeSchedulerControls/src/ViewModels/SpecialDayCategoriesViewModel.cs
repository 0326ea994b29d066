/*
 * Holds the special-day categories for the recurrence dialog and converts their selection to and
 * from a comma-separated list of ids. Load passes the callback straight to the loader, and the
 * caller must hand the result to LoadCompleted before calling GetSelectedCategories or
 * SetSelectedCategories, since both walk Categories.
 */
using System.Collections.ObjectModel;
using System;
using GalaSoft.MvvmLight;
using JaldeMex.TimeSchedulerControls.DataModels;

namespace JaldeMex.TimeSchedulerControls.ViewModels
{
    public class SpecialDayCategoriesViewModel : ViewModelBase
    {
        private ILoader<SpecialDayCategory> _loader;

        public ObservableCollection<SpecialDayCategory> Categories { get; private set; }

        public SpecialDayCategoriesViewModel(JaldeMex.TimeSchedulerControls.DataModels.ILoader<JaldeMex.TimeSchedulerControls.DataModels.SpecialDayCategory> loader)
        {
            _loader = loader;
        }

        public void Load(LoadedEventHandler<SpecialDayCategory> loaded)
        {
            _loader.Load(loaded);
        }

        /// <summary>
        /// Joins the Ids of selected categories with commas in invariant culture; for example,
        /// selected Ids 3 and 12 give "3,12", and no selection gives an empty string.
        /// </summary>
        public string GetSelectedCategories()
        {
            string sel = "";
            foreach (SpecialDayCategory cat in Categories)
            {
                if (cat.Selected)
                {
                    if (sel.Length > 0)
                    {
                        sel += ",";
                    }
                    sel += cat.Id.ToString(System.Globalization.CultureInfo.InvariantCulture);
                }
            }

            return sel;
        }

        /// <summary>
        /// Only adds selections: each trimmed piece that parses as an integer marks the first
        /// category with that Id, so " 3, x,,12" selects 3 and 12. Empty pieces, non-numbers and
        /// unknown Ids are skipped, and nothing is ever unselected.
        /// </summary>
        public void SetSelectedCategories(string selected)
        {
            string[] cats = selected.Split(',');

            foreach (string cat in cats)
            {
                string c = cat.Trim();
                if (!String.IsNullOrEmpty(c))
                {
                    int id = 0;
                    try
                    {
                        id = Convert.ToInt32(c);
                    }
                    catch (Exception)
                    {
                        continue;
                    }

                    foreach (SpecialDayCategory scat in Categories)
                    {
                        if (scat.Id == id)
                        {
                            scat.Selected = true;
                            break;
                        }
                    }
                }
            }
        }

        public void LoadCompleted(System.Collections.Generic.List<SpecialDayCategory> categories)
        {
            // Replaced wholly, then a change notification is raised so bindings made before loading
            // pick up the new collection.
            Categories = new ObservableCollection<SpecialDayCategory>();
            foreach (var cat in categories)
            {
                Categories.Add(cat);
            }
            RaisePropertyChanged("Categories");
        }
    }
}
