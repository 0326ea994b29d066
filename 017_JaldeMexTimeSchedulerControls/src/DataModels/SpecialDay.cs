/*
 * Data holder for a special day: its id, name, date and category name.
 */
using System;

namespace JaldeMex.TimeSchedulerControls.DataModels
{
    public class SpecialDay
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public DateTime Day { get; set; }
        public string CategoryName { get; set; }
    }
}
