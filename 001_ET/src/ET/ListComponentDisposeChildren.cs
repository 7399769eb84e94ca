using System;
using System.Collections.Generic;

namespace ET
{
    /// <summary>
    /// A list of entities that disposes them all when it is disposed.
    /// </summary>
    public class ListComponentDisposeChildren<T> : IDisposable where T : Entity
    {
        public readonly List<T> List = new List<T>();

        public static ListComponentDisposeChildren<T> Create()
        {
            return new ListComponentDisposeChildren<T>();
        }

        public void Dispose()
        {
            foreach (T entity in this.List)
            {
                entity.Dispose();
            }
            this.List.Clear();
        }
    }
}
