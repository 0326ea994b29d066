using Torleren.Platform.Tasks;
using JaldeMex.Alarm.Client.Model.Interfaces;

namespace JaldeMex.Alarm.Client.Model
{
    /// <summary>
    /// Base class for a releasable object.
    /// </summary>
    public abstract class BaseReleasable : IReleasable
    {
        // Determines whether this instance is valid or not.
        protected bool _isValid;

        /// <summary>
        /// Releases this instance.
        /// </summary>
        /// <returns></returns>
        public abstract ITask Release();

        /// <summary>
        /// Initializes a new instance of the <see cref="BaseReleasable"/> class.
        /// </summary>
        /// <param name="isValid">The is valid.</param>
        public BaseReleasable(bool isValid)
        {
            // The flag starts as the caller passes it, and while it is false the members that
            // check it return null or yield nothing.
            this._isValid = isValid;
        }
    }
}
