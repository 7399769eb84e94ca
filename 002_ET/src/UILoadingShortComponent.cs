/*
 * A UI entity component that shows or hides the short loading panel, plus a MonoBehaviour that
 * relays two callbacks to C# events. Awake finds the panel's CanvasGroup through the
 * ReferenceCollector on the parent UI's GameObject, and SetEnable toggles it.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace ET
{
    public class UILoadingShortComponent : Entity
    {
        #region 变量

        private CanvasGroup CanvasGroup_loadingPanel;
        private ETTask tcs;

        #endregion
        
        #region 属性

        public bool Enable { get; private set; }
        
        #endregion

        #region 事件

        public void Awake()
        {
            ReferenceCollector rc = this.GetParent<UI>().GameObject.GetComponent<ReferenceCollector>();
            CanvasGroup_loadingPanel = rc.Get<CanvasGroup>("CanvasGroup_loadingPanel");
        }
        public void Destroy()
        {
            
        }
        #endregion

        #region 接口

        public void SetEnable(bool isEnable)
        {
            // Enable starts false, so SetEnable(false) on a fresh component returns here and
            // leaves the panel as the prefab set it.
            if (this.Enable == isEnable)
            {
                return;
            }
            this.Enable = isEnable;
            CanvasGroup_loadingPanel.SetEnable(this.Enable);
        }

        #endregion
    }
    public class UILoadingShortAnimationEvent : MonoBehaviour
    {
        public event Action onAnimationStart;
        public event Action onAnimationEnd;

        public void OnDestroy()
        {
            // Drops all subscribers when the GameObject is destroyed.
            this.onAnimationStart = null;
            this.onAnimationEnd = null;
        }

        public void OnAnimationStart()
        {
            this.onAnimationStart?.Invoke();
        }

        public void OnAnimationEnd()
        {
            this.onAnimationEnd?.Invoke();
        }
    }
}
