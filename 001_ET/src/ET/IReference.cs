namespace ET
{
    public interface IReference
    {
        void Clear();
    }

    public static class ReferenceExtension
    {
        /// <summary>
        /// Objects are not pooled: releasing one clears it.
        /// </summary>
        public static void Release(this IReference reference)
        {
            reference.Clear();
        }
    }
}
