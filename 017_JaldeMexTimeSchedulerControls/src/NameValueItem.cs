using GalaSoft.MvvmLight;

namespace JaldeMex.TimeSchedulerControls
{
    /// <summary>
    /// A value with its display name, selectable in a list (for example the week days of a
    /// recurrence).
    /// </summary>
    public class NameValueItem<T> : ObservableObject
    {
        private bool _isSelected;

        public NameValueItem(T value, string name, bool isSelected = false)
        {
            Value = value;
            Name = name;
            _isSelected = isSelected;
        }

        public T Value { get; private set; }

        public string Name { get; private set; }

        public bool IsSelected
        {
            get { return _isSelected; }
            set { Set(ref _isSelected, value); }
        }
    }
}
