/*
 * A modal message box with either a single OK button or a Yes/No pair, reached through a static
 * Instance. Awake finds the panel and its buttons through nested ReferenceCollectors, wires the
 * click handlers and hides everything. Show_OK or Show_YesNo then stores the caller's callback,
 * sets the text, shows the matching buttons and opens the panel. A click closes it and calls the
 * stored callback.
 */
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace ET
{
    public class UIMessageBoxComponent : Entity
    {
        #region 变量

        private ReferenceCollector RC_MessageBoxPanel;
        private CanvasGroup CanvasGroup_MessageBoxPanel;
        private ButtonClick_Trigger Btn_OK;
        private ButtonClick_Trigger Btn_Yes;
        private ButtonClick_Trigger Btn_No;
        private Text Text_Content;

        private Action Action_OK;
        private Action<bool> Action_YesNo;
        #endregion
        
        public static UIMessageBoxComponent Instance { get; private set; }
        
        #region 事件

        public void Awake()
        {
            // Set by whichever component awoke last; callers reach the box through this without
            // holding the UI entity.
            Instance = this;
            ReferenceCollector rc = this.GetParent<UI>().GameObject.GetComponent<ReferenceCollector>();
            // The buttons and text live under a nested collector, so the panel's own
            // ReferenceCollector is fetched first.
            RC_MessageBoxPanel = rc.Get<ReferenceCollector>("RC_MessageBoxPanel");
            CanvasGroup_MessageBoxPanel = RC_MessageBoxPanel.Get<CanvasGroup>("CanvasGroup_MessageBoxPanel");
            Btn_OK = RC_MessageBoxPanel.Get<ButtonClick_Trigger>("Btn_OK");
            Btn_Yes = RC_MessageBoxPanel.Get<ButtonClick_Trigger>("Btn_Yes");
            Btn_No = RC_MessageBoxPanel.Get<ButtonClick_Trigger>("Btn_No");
            Text_Content = RC_MessageBoxPanel.Get<Text>("Text_Content");
            
            
            // Both modes start hidden; Show_OK and Show_YesNo enable only the buttons they need.
            Btn_OK.gameObject.SetActive(false);
            Btn_Yes.gameObject.SetActive(false);
            Btn_No.gameObject.SetActive(false);
            
            Btn_OK.onClick.AddListener(BtnClick_OK);
            Btn_Yes.onClick.AddListener(BtnClick_Yes);
            Btn_No.onClick.AddListener(BtnClick_No);


            CanvasGroup_MessageBoxPanel.SetEnable(false);
            
        }
        public void Destroy()
        {
            
        }

        #endregion
        
        #region 接口

        public void Show_OK(string content, Action actionOk = null)
        {
            // Replaces any earlier callback; with a null callback a click only closes the panel.
            this.Action_OK = actionOk;
            Text_Content.text = content;

            Btn_OK.gameObject.SetActive(true);
            Btn_Yes.gameObject.SetActive(false);
            Btn_No.gameObject.SetActive(false);
            
            CanvasGroup_MessageBoxPanel.SetEnable(true);
        }
        public void Show_YesNo(string content, Action<bool> actionYesNo = null)
        {
            this.Action_YesNo = actionYesNo;
            Text_Content.text = content;
            
            Btn_OK.gameObject.SetActive(false);
            Btn_Yes.gameObject.SetActive(true);
            Btn_No.gameObject.SetActive(true);
            CanvasGroup_MessageBoxPanel.SetEnable(true);
        }

        private void BtnClick_OK()
        {
            // The panel is hidden before the callback runs, so a callback that calls Show_OK or
            // Show_YesNo again leaves the new box open.
            CanvasGroup_MessageBoxPanel.SetEnable(false);
            this.Action_OK?.Invoke();
        }

        private void BtnClick_Yes()
        {
            CanvasGroup_MessageBoxPanel.SetEnable(false);
            this.Action_YesNo?.Invoke(true);
        }
        private void BtnClick_No()
        {
            CanvasGroup_MessageBoxPanel.SetEnable(false);
            this.Action_YesNo?.Invoke(false);
        }
        #endregion
    }
    /// <summary>
    /// Relays Unity's OnRectTransformDimensionsChange message to the event's subscribers and clears
    /// them when destroyed.
    /// </summary>
    public class UIMessageBoxMonoBehaviour : MonoBehaviour
    {
        public event Action onRectTransformDimensionsChange;

        public void OnDestroy()
        {
            this.onRectTransformDimensionsChange = null;
        }

        protected void OnRectTransformDimensionsChange()
        {
            this.onRectTransformDimensionsChange?.Invoke();
        }
    }
}
