/*
 * Builds the start scene in code and returns its Global object. Global holds Init, a
 * ReferenceCollector, the UI root with its camera and scaler, one stretched canvas per layer, two
 * audio sources, the debug console and a scaled video quad. Every object is added while Global is
 * inactive, and Global is switched on only at the end, so each component wakes with its fields
 * already filled. Child parents an object while keeping its local transform. Set writes a private
 * instance field of UIRoot by name through reflection.
 */
using System.Reflection;
using IngameDebugConsole;
using UnityEngine;
using UnityEngine.UI;

namespace ET
{
    /// <summary>
    /// The objects of the start scene that the code looks up, made as the scene would load them:
    /// fields set while inactive, then activated (Awake), Init starting on the first frame.
    /// </summary>
    public static class StartScene
    {
        public static GameObject Create()
        {
            var global = new GameObject("Global");
            global.SetActive(false);
            global.AddComponent<Init>();
            var rc = global.AddComponent<ReferenceCollector>();

            var uiRootGo = Child("UIRoot", global);
            uiRootGo.AddComponent<RectTransform>();
            var canvas = uiRootGo.AddComponent<Canvas>();
            var scaler = uiRootGo.AddComponent<CanvasScaler>();
            scaler.referenceResolution = new Vector2(1920, 1080);
            var camera = Child("UICamera", uiRootGo).AddComponent<Camera>();
            canvas.renderMode = RenderMode.ScreenSpaceCamera;
            canvas.worldCamera = camera;
            var uiRoot = uiRootGo.AddComponent<UIRoot>();
            uiRoot.UICamera = camera;
            // Each layer is stored at the same index as its sortingOrder, so a name later in the
            // list draws above the earlier ones. For example, Debug is at index 4 and draws over
            // the other four.
            uiRoot.UIParents = new RectTransform[UIParentType.Count];
            string[] layers = { "Feature", "Teach", "Loading", "System", "Debug" };
            for (int i = 0; i < layers.Length; i++)
            {
                var layer = Child(layers[i], uiRootGo).AddComponent<RectTransform>();
                // Anchors at 0 and 1 with a zero sizeDelta stretch the layer over the whole UIRoot
                // rectangle.
                layer.anchorMin = Vector2.zero;
                layer.anchorMax = Vector2.one;
                layer.sizeDelta = Vector2.zero;
                layer.gameObject.AddComponent<Canvas>().sortingOrder = i;
                uiRoot.UIParents[i] = layer;
            }
            // The field names must match private fields of UIRoot exactly. For an unknown name
            // GetField returns null, and SetValue then throws.
            Set(uiRoot, "CanvasScaler", scaler);
            Set(uiRoot, "Btn_OK", uiRootGo.AddComponent<AudioSource>());
            Set(uiRoot, "Btn_Cancel", uiRootGo.AddComponent<AudioSource>());

            var console = Child("IngameDebugConsole", global);
            console.AddComponent<DebugLogManager>();
            var videos = Child("Videos", global);
            var video = Child("Video", videos);
            video.transform.localScale = new Vector3(1.6f, 1f, 0.9f);
            video.AddComponent<MeshRenderer>().sharedMaterial = new Material((Shader)null) { name = "Video" };

            rc.data.Add(new ReferenceCollectorData { key = "IngameDebugConsole", gameObject = console });
            rc.data.Add(new ReferenceCollectorData { key = "Videos", gameObject = videos });
            // The data is filled in code, not deserialized, so the callback that Unity would run
            // after loading the scene is called here by hand, before Global is activated.
            rc.OnAfterDeserialize();

            global.SetActive(true);
            return global;
        }

        private static GameObject Child(string name, GameObject parent)
        {
            var go = new GameObject(name);
            // Passing false keeps the child's local position, rotation and scale instead of its
            // world ones.
            go.transform.SetParent(parent.transform, false);
            return go;
        }

        private static void Set(object target, string field, object value)
        {
            target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(target, value);
        }
    }
}
