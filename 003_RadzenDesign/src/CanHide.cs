/*
 * Adds a hidden flag to a container; Hide sets it and returns the instance as U so calls chain.
 */
namespace Radzen.Design
{
    public abstract class CanHide<T, U> : Container<T, U> where T : new() where U : Container<T, U>
    {
        public bool Hidden { get; private set; }

        public U Hide()
        {
            Hidden = true;

            return this as U;
        }
    }
}
