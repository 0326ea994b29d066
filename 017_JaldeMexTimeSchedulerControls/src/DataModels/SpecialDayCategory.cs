/*
 * Holds a special-day category's id, name and Selected flag, all settable after default
 * construction.
 */
namespace JaldeMex.TimeSchedulerControls.DataModels
{
    public class SpecialDayCategory
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public bool Selected { get; set; }

        public SpecialDayCategory()
        {

        }
    }
}
