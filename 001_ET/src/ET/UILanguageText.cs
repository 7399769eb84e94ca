/*
 * Lists the Text components on a UI object with the language setting id each one shows. The
 * reference class is serializable, so Unity stores the list with the object.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace ET
{
    public class UILanguageText : MonoBehaviour
    {
        [Serializable]
        public class UILanguageTextReference
        {
            public Text TargetText;
            public long LanguageSettingId;
        }
        public class UILanguageTextReferenceComparer : IComparer<UILanguageTextReference>
        {
            public int Compare(UILanguageTextReference x, UILanguageTextReference y)
            {
                // Orders references ordinally by their Text object's name. A null reference or
                // missing Text gives a null name, which sorts before any other name.
                return string.Compare(x?.TargetText?.name, y?.TargetText?.name, StringComparison.Ordinal);
            }
        }

        public List<UILanguageTextReference> References = new List<UILanguageTextReference>();
    }
}
