/*
 * Carries an inherited data context into a Freezable. The constructor binds DataContextProperty
 * with an empty Binding, which resolves to the data context itself. Coercion then replaces a
 * collection with its default view's current item while IsSynchronizedWithCurrentItem is true.
 */
using System.Windows;

namespace JaldeMex.TimeSchedulerControls.Views
{
    /// <summary>
    /// Helper class that allows us to inherit DataContext.
    /// </summary>
    public class DataContextSpy : Freezable
    {
        public bool IsSynchronizedWithCurrentItem { get; set; }

        /// <summary>
        /// AddOwner reuses the framework property. The third metadata argument installs the
        /// coercion callback that swaps in the current item.
        /// </summary>
        public static readonly DependencyProperty DataContextProperty =
            FrameworkElement.DataContextProperty.AddOwner(
                typeof(DataContextSpy), new PropertyMetadata(null, null, OnCoerceDataContext));

        /// <summary>
        /// Constructor
        /// </summary>
        public DataContextSpy()
        {
            // A Binding with no path and no source takes the whole data context as its value.
            System.Windows.Data.BindingOperations.SetBinding(this, DataContextProperty, new System.Windows.Data.Binding());
            this.IsSynchronizedWithCurrentItem = true;
        }

        public object DataContext
        {
            get { return GetValue(DataContextProperty); }
            set { SetValue(DataContextProperty, value); }
        }

        private static object OnCoerceDataContext(DependencyObject depObj, object value)
        {
            DataContextSpy spy = depObj as DataContextSpy;
            if (spy == null)
                return value;

            if (spy.IsSynchronizedWithCurrentItem)
            {
                // Example: for a list of three items whose default view has the second as current,
                // DataContext becomes that second item. If no view is returned, the value passes
                // through unchanged.
                System.ComponentModel.ICollectionView view = System.Windows.Data.CollectionViewSource.GetDefaultView(value);
                if (view != null)
                    return view.CurrentItem;
            }

            return value;
        }

        protected override Freezable CreateInstanceCore()
        {
            throw new System.NotImplementedException();
        }
    }
}
