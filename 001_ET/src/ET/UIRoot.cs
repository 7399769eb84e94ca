/*
 * Scene object for the UI root that publishes itself as the static Instance in Awake and clears it
 * in OnDestroy. UIComponent's awake system reads the camera and layer parents from it. It also
 * owns the confirm and cancel button sounds. WorldToUI maps a world position into canvas units
 * centred on the screen.
 */
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;

namespace ET
{
    public class UIRoot : MonoBehaviour
    {
        /// <summary>
        /// 当前UI摄像机
        /// </summary>
        public Camera UICamera;
        public RectTransform[] UIParents;

        [SerializeField]
        CanvasScaler CanvasScaler;
        [SerializeField]
        AudioSource Btn_OK;
        [SerializeField]
        AudioSource Btn_Cancel;

        /// <summary>
        /// 当前UI根节点
        /// </summary>
        public static UIRoot Instance { get; private set; }

        private void Awake()
        {
            // Instance is set before anything else reads it, and a newer UIRoot replaces an older
            // one.
            Instance = this;
            ResetRenderOrder();
        }

        private void OnDestroy()
        {
            Instance = null;
        }

        public void ResetRenderOrder()
        {
            // The null-conditional Length makes the comparison false when UIParents is unassigned,
            // so the loop is skipped instead of throwing.
            for (int i = 0; i < UIParents?.Length; i++)
            {
                // Each layer Canvas is turned off and back on, and then the whole root object is
                // deactivated and reactivated.
                UIParents[i].GetComponent<Canvas>().enabled = false;
                UIParents[i].GetComponent<Canvas>().enabled = true;
            }
            SetActive(false);
            SetActive(true);
        }

        public void SetActive(bool active)
        {
            gameObject.SetActive(active);
        }

        public void SetVolume(float volume)
        {
            // One volume applies to both button sounds.
            Btn_OK.volume = volume;
            Btn_Cancel.volume = volume;
        }

        public void PlayAudio(bool IsOK)
        {
            // true plays the confirm sound; false plays the cancel sound.
            if (IsOK)
                Btn_OK.Play();
            else
                Btn_Cancel.Play();
        }

        /// <summary>
        /// 世界坐标转换UI坐标
        /// </summary>
        public float WorldToUI(Camera mainCamera, Vector3 worldPosition, out Vector3 uiPosition)
        {
            var viewport = mainCamera.WorldToViewportPoint(worldPosition);
            // Shifts viewport coordinates from 0..1 to -0.5..0.5, so the screen centre becomes the
            // UI origin.
            viewport.x -= 0.5f;
            viewport.y -= 0.5f;
            float scaleWidth = 1f;
            float scaleHeight = 1f;

            float aspect = (float)Screen.width / (float)Screen.height;
            // A screen narrower than the target aspect stretches the height; a wider one stretches
            // the width.
            if (aspect < ResolutionUtility.Aspect_Target)
            {
                scaleWidth = 1f;
                scaleHeight = ResolutionUtility.Aspect_Target / aspect;
            }
            else
            {
                scaleWidth = aspect / ResolutionUtility.Aspect_Target;
                scaleHeight = 1f;
            }
            // With viewport x 0.75, a reference width of 1920 and scaleWidth 1: (0.75 - 0.5) *
            // 1920 = 480. The Vector2 converts to a Vector3 with z 0.
            uiPosition = new Vector2(viewport.x * CanvasScaler.referenceResolution.x * scaleWidth, viewport.y * CanvasScaler.referenceResolution.y * scaleHeight);
            // Viewport z is the distance from the camera in world units and is negative when the
            // point lies behind it.
            return viewport.z;
        }
    }
}
