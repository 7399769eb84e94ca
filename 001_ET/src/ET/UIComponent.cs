/*
 * Keeps the game's UI screens in a name-keyed map and places each one under a layer parent. When
 * the entity awakes, it copies the camera and five layer parents from the UIRoot singleton, so
 * UIRoot must have run its Awake first. Add parents and stretches a screen. Remove and Dispose
 * dispose screens. The bulk show and hide methods act only on screens whose parent is the Feature
 * layer, which they find by looking up each parent in UIParents.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ET
{
    [ObjectSystem]
    public class  UIComponentAwakeSystem : AwakeSystem<UIComponent>
    {
        /// <summary>
        /// Only these five layer slots are filled from UIRoot. Any other index of UIParents is left
        /// null.
        /// </summary>
        public override void Awake(UIComponent self)
        {
            self.UICamera = UIRoot.Instance.UICamera;
            self.UIParents[UIParentType.Feature] = UIRoot.Instance.UIParents[UIParentType.Feature];
            self.UIParents[UIParentType.Teach] = UIRoot.Instance.UIParents[UIParentType.Teach]; 
            self.UIParents[UIParentType.Loading] = UIRoot.Instance.UIParents[UIParentType.Loading];
            self.UIParents[UIParentType.System] = UIRoot.Instance.UIParents[UIParentType.System]; 
            self.UIParents[UIParentType.Debug] = UIRoot.Instance.UIParents[UIParentType.Debug]; 
        }
    }

    public class UIComponent : Entity
    {
        public Camera UICamera;
        /// <summary>
        /// Indexed by UIParentType constants, and the bulk methods match a screen's layer against
        /// this array by index.
        /// </summary>
        public RectTransform[] UIParents = new RectTransform[UIParentType.Count];

        /// <summary>
        /// Keyed by UI.Name, which Add also copies to the GameObject name.
        /// </summary>
        public Dictionary<string, UI> uis = new Dictionary<string, UI>();

        public void Add(UI ui, int uIParentType)
        {
            // The screen's Canvas must exist and render through the shared UI camera.
            ui.GameObject.GetComponent<Canvas>().worldCamera = UICamera;
            // Dictionary.Add throws on a duplicate name, so a second screen with the same name is
            // rejected before it is parented or named.
            this.uis.Add(ui.Name, ui);
            ui.Parent = this;
            ui.GameObject.name = ui.Name;
            ui.GameObject.transform.SetParent(UIParents[uIParentType]);

            // Anchors spanning 0..1 with a zero sizeDelta make the screen fill its layer parent
            // exactly.
            var rectTransform = ui.GameObject.GetComponent<RectTransform>();
            rectTransform.anchorMin = Vector2.zero;
            rectTransform.anchorMax = Vector2.one;
            rectTransform.sizeDelta = Vector2.zero;

            // SetParent keeps world position by default, so the local transform is reset
            // afterwards to sit at the parent's origin with unit scale.
            ui.GameObject.transform.localPosition = Vector3.zero;
            ui.GameObject.transform.rotation = Quaternion.identity;
            ui.GameObject.transform.localScale = Vector3.one;
        }

        public void Remove(string name)
        {
            UI ui;
            // An unknown name is a no-op.
            if (!this.uis.TryGetValue(name, out ui))
            {
                return;
            }
            // The entry leaves the map before disposal, so the name is free again even while the
            // screen is being torn down.
            this.uis.Remove(name);
            ui.Dispose();
        }

        public UI Get(string name)
        {
            // Returns null when the name is not registered, which HideUI and ShowUI treat as a
            // silent no-op.
            UI ui = null;
            this.uis.TryGetValue(name, out ui);
            return ui;
        }

        public bool ContainUI(string name)
        {
            return uis.ContainsKey(name);
        }

        /// <summary>
        /// Only screens directly under the Feature layer are hidden; other layers keep their state.
        /// </summary>
        public void HideAllUI()
        {

            foreach (KeyValuePair<string, UI> ui in uis)
            {
                // IndexOf gives the layer slot of the screen's direct parent, or -1 when the
                // screen has been reparented outside the layer roots.
                var uiParentIndex = System.Array.IndexOf(UIParents, (RectTransform)ui.Value.GameObject.transform.parent);


                var uiParentType = UIParentType.Feature;
                if (uiParentIndex < 0)
                {
                    continue;
                }
                else if (uiParentIndex == uiParentType)
                {
                    ui.Value.GameObject.SetActive(false);
                }
            }

        }

        public void HideUI(string name)
        {
            var ui = Get(name);
            if (ui == null)
            {
                return;
            }
            ui.GameObject.SetActive(false);
        }

        public void ShowUI(string name)
        {
            var ui = Get(name);
            if (ui == null)
            {
                return;
            }
            ui.GameObject.SetActive(true);
        }

        /// <summary>
        /// Within the Feature layer, activates the named screen and hides the rest.
        /// </summary>
        public void HideAllUIExceptFor(string name)
        {

            foreach (KeyValuePair<string, UI> ui in uis)
            {
                // A screen nested deeper than directly under a layer root gets -1 and is left
                // untouched.
                var uiParentIndex = System.Array.IndexOf(UIParents, (RectTransform)ui.Value.GameObject.transform.parent);

                var uiParentType = UIParentType.Feature;
                if (uiParentIndex < 0)
                {
                    continue;
                }
                else if (uiParentIndex == uiParentType)
                {
                    // If no Feature screen has this name, every Feature screen is hidden.
                    ui.Value.GameObject.SetActive(ui.Key == name);
                }
            }

        }

        /// <summary>
        /// Within the Feature layer, shows every screen except the named one, which is hidden.
        /// </summary>
        public void ShowAllUIExceptFor(string name)
        {
            foreach (KeyValuePair<string, UI> ui in uis)
            {
                var uiParentIndex = System.Array.IndexOf(UIParents, (RectTransform)ui.Value.GameObject.transform.parent);

                var uiParentType = UIParentType.Feature;
                if (uiParentIndex < 0)
                {
                    continue;
                }
                else if (uiParentIndex == uiParentType)
                {
                    // If no Feature screen has this name, every Feature screen is shown.
                    ui.Value.GameObject.SetActive(ui.Key != name);
                }
            }
        }

        public override void Dispose()
        {
            base.Dispose();

            // The values are copied to a list first, so any change to uis while a screen is
            // disposed cannot break the loop. The map is cleared afterwards.
            this.uis.Values.ToList().ForEach(e => e.Dispose());
            this.uis.Clear();
        }
    }
}
