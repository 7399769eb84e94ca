using UnityEngine;

namespace ET
{
    public static class GameObjectHelper
    {
        /// <summary>
        /// The object under key in the ReferenceCollector of gameObject, or null.
        /// </summary>
        public static T Get<T>(GameObject gameObject, string key) where T : class
        {
            return gameObject.GetComponent<ReferenceCollector>().Get<T>(key);
        }
    }
}
