/*
 * A Telerik ICategory with an opaque gray brush, where the category name and display name both
 * start as "ParentCategory". Equality needs another ParentCategory with the same brush instance
 * and equal names. Two separately constructed instances are therefore not equal, since each
 * creates its own brush.
 */
using System;
using Telerik.Windows.Controls;
using System.Windows.Media;

namespace JaldeMex.TimeSchedulerControls.Views
{
    /// <summary>
    /// Spoof category class.
    /// </summary>
    public class ParentCategory : ICategory, IEquatable<ICategory>
    {
        private SolidColorBrush _brush = null;
        private string _categoryName = null;
        private string _displayName = null;

        public System.Windows.Media.Brush CategoryBrush
        {
            get
            {
                return _brush;
            }
            set
            {
                // Any brush that is not a SolidColorBrush is stored as null.
                _brush = value as SolidColorBrush;
            }
        }

        public string CategoryName
        {
            get
            {
                return _categoryName;
            }
            set
            {
                _categoryName = value;
            }
        }

        public string DisplayName
        {
            get
            {
                return _displayName;
            }
            set
            {
                _displayName = value;
            }
        }

        public ParentCategory()
            : base()
        {
            this._brush = new SolidColorBrush();
            // ARGB (255,100,100,100) is fully opaque, with equal red, green and blue, which gives
            // a medium gray.
            this._brush.Color = Color.FromArgb(255,100,100,100);
            // The chained assignment first sets DisplayName through its setter, then copies the
            // same value into _categoryName.
            this._categoryName = this.DisplayName = "ParentCategory";
        }

        public bool Equals(ICategory other)
        {
            ParentCategory opCategory = other as ParentCategory;
            // Brushes are compared by reference, so a separate brush of the same color is still
            // unequal. Names are compared by string value.
            if (null != opCategory &&
                (object)opCategory.CategoryBrush == (object)this.CategoryBrush &&
                opCategory.CategoryName == this.CategoryName &&
                opCategory.DisplayName == this.DisplayName)
                return true;

            return false;
        }
    }
}
