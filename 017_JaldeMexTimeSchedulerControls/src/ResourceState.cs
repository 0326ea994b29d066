using System.Linq;

namespace JaldeMex.TimeSchedulerControls
{
    /// <summary>
    /// This structure will be used to populate the list of available states to choose from when creating a schedule.
    /// </summary>
    public class ResourceState
    {
        public string Name { get; set; }

        /// <summary>
        /// The name is stored as given, so it can be null or empty.
        /// </summary>
        public ResourceState(string name)
        {
            Name = name;
        }
    }
}
