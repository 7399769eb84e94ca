/*
 * Reuses instances of one prefab under a fixed parent. Get hands out pooled objects in list order
 * and instantiates only when all are in use, Reset hides and frees every object, and Clear
 * destroys them. Objects are never returned one at a time.
 */
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ET
{
    public class UIObjectPool
    {
        private readonly List<GameObject> _pool = new List<GameObject>();
        private readonly GameObject _prefab;
        public Transform Parent => _parent;
        private readonly Transform _parent;
        private int _activeCount;
        
        public UIObjectPool(GameObject prefab, Transform parent)
        {
            _prefab = prefab;
            _parent = parent;
        }
        
        public GameObject Get()
        {
            // The first _activeCount entries are in use, so the next free object sits at index
            // _activeCount. For example, with 5 pooled and 3 in use, Get returns _pool[3].
            if (_activeCount < _pool.Count)
            {
                var go = _pool[_activeCount];
                go.SetActive(true);
                _activeCount++;
                return go;
            }

            var newGo = UnityEngine.Object.Instantiate(_prefab, _parent);
            newGo.SetActive(true);
            _pool.Add(newGo); // 添加到池中
            _activeCount++;
            return newGo;
        }

        public void Reset()
        {
            foreach (var go in _pool)
            {
                go.SetActive(false);
            }

            _activeCount = 0;
        }

        /// <summary>
        /// Destroy is deferred to the end of the frame, but the list is emptied now, so the next
        /// Get instantiates fresh objects.
        /// </summary>
        public void Clear()
        {
            foreach (var go in _pool)
            {
                UnityEngine.Object.Destroy(go);
            }
            _pool.Clear();
            _activeCount = 0;
        }
    }
}
