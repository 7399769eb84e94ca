namespace ET
{
    /// <summary>
    /// Base of plain data objects. EndInit runs once an object has been filled, e.g. after
    /// deserialization.
    /// </summary>
    public abstract class Object
    {
        public virtual void EndInit()
        {
        }
    }
}
