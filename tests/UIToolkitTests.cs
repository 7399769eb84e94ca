/*
 * Tests for the UI toolkit: the UIComponent screen registry and its layers, UIRoot and
 * CameraResolution under changing screen sizes, the sprite carousel, and the CanvasGroup, Text,
 * RawImage and RectTransform extensions. Also covers the object pool, the singleton base class and
 * two comparers. The Field helper reads private instance fields by reflection and can also set
 * them. The Rect helper builds sized UI objects. Tests that need the running program call
 * Station.Start; the others build their objects themselves and destroy them at the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace ET
{
    /// <summary>
    /// Asks the singleton base to keep its object across scene loads; the last singleton test
    /// checks this.
    /// </summary>
    [SingletonMonoBehaviour.InstantiationSettings(dontDestroyOnLoad = true)]
    public class KeptSingleton : SingletonMonoBehaviour<KeptSingleton> { }

    /// <summary>
    /// Counts OnEnable calls, so the test can tell whether ResetRenderOrder re-enabled objects
    /// under the Debug layer.
    /// </summary>
    public class EnableCounter : MonoBehaviour
    {
        public int Enables;
        private void OnEnable() => this.Enables++;
    }

    public class UIToolkitTests
    {
        /// <summary>
        /// A null value means read only, so this helper can never write null into a field.
        /// </summary>
        private static object Field(object target, string name, object value = null)
        {
            FieldInfo f = target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic);
            if (value != null) f.SetValue(target, value);
            return f.GetValue(target);
        }

        /// <summary>
        /// The RectTransform is added first so the returned component sits on a UI object of the
        /// given size. Parenting with worldPositionStays false keeps that local size.
        /// </summary>
        private static T Rect<T>(string name, Transform parent, float w, float h) where T : Component
        {
            var go = new GameObject(name);
            go.AddComponent<RectTransform>().sizeDelta = new Vector2(w, h);
            go.transform.SetParent(parent, false);
            return go.AddComponent<T>();
        }

        [Fact]
        public void UIComponentKeepsScreensByNameAndShowsHidesTheBaseLayerOnly()
        {
            Station.Start();
            UIComponent ui = Game.Scene.GetComponent<UIComponent>();
            // Each screen is built around its own fresh canvas object, so adding it has to
            // reparent it under a layer.
            UI New(string name) => EntityFactory.Create<UI, string, GameObject>(Game.Scene, name, Rect<Canvas>("go", null, 10, 10).gameObject);
            UI a = New("TestA"), b = New("TestB"), c = New("TestC");
            UI[] all = { a, b, c, ui.Get(UIType.UIDraw) };
            // One character per screen, in the order a, b, c, UIDraw. For example, "0010" means
            // only c is active.
            string Shown() => string.Concat(all.Select(u => u.GameObject.activeSelf ? "1" : "0"));
            try
            {
                // A camera-space canvas stands in front of its camera, away from the world origin.
                UIRoot.Instance.transform.position = new Vector3(0, 0, 100);
                // c goes to the System layer and the others go to Feature, so the show and hide
                // calls can be seen to skip c.
                ui.Add(a, UIParentType.Feature); ui.Add(b, UIParentType.Feature); ui.Add(c, UIParentType.System);
                var (rt, layer) = ((RectTransform)a.GameObject.transform, ui.UIParents[UIParentType.Feature]);
                Assert.True(ui.Get("TestA") == a && ui.ContainUI("TestB") && ui.Get("nope") == null && !ui.ContainUI("nope") && a.Parent == ui);
                // After Add, the screen's canvas renders with the UI camera and sits under the
                // layer with the layer's exact rect and position.
                Assert.Equal(("TestA", ui.UICamera, layer, layer.rect, layer.position), (a.GameObject.name, a.GameObject.GetComponent<Canvas>().worldCamera, rt.parent, rt.rect, rt.position));

                // HideAllUI hides a, b and UIDraw, but c on the System layer stays shown, giving
                // "0010".
                ui.HideAllUI();
                Assert.Equal("0010", Shown());
                // Unknown names are ignored by both ShowUI and HideUI.
                ui.HideUI("TestC"); ui.ShowUI("TestA"); ui.HideUI("nope"); ui.ShowUI("nope");
                Assert.Equal("1000", Shown());
                ui.HideAllUIExceptFor("TestB");
                Assert.Equal("0100", Shown());
                // Once c is detached from every layer, ShowAllUIExceptFor no longer shows it,
                // giving "1001".
                c.GameObject.transform.SetParent(null);
                ui.ShowAllUIExceptFor("TestB");
                Assert.Equal("1001", Shown());

                GameObject aGo = a.GameObject;
                ui.Remove("TestA"); ui.Remove("nope");
                // Unity's overloaded == reports the destroyed GameObject as null.
                Assert.True(a.IsDisposed && aGo == null && !ui.ContainUI("TestA"));
                // A second UIComponent on its own entity shows that disposing the owning entity
                // destroys its screens and empties uis.
                UIComponent other = EntityFactory.Create<Entity>(Game.Scene).AddComponent<UIComponent>();
                other.Add(New("TestD"), UIParentType.Teach);
                GameObject dGo = other.Get("TestD").GameObject;
                other.GetParent<Entity>().Dispose();
                Assert.True(dGo == null && other.uis.Count == 0);
            }
            finally
            {
                UIRoot.Instance.transform.position = Vector3.zero;
                // Removing names that are already gone is harmless, as the "nope" call above
                // shows.
                foreach (string name in new[] { "TestA", "TestB", "TestC" }) ui.Remove(name);
                ui.ShowUI(UIType.UIDraw);
            }
        }

        [Fact]
        public void UIRootAndCameraResolutionFollowTheScreenAspect()
        {
            Station.Start();
            UIRoot root = UIRoot.Instance;
            // The counter is created active, so it has already counted one enable.
            var counter = Rect<EnableCounter>("counter", root.UIParents[UIParentType.Debug], 1, 1);
            var camera = new GameObject("Camera").AddComponent<Camera>();
            camera.gameObject.AddComponent<CameraResolution>();
            var (ok, cancel) = ((AudioSource)Field(root, "Btn_OK"), (AudioSource)Field(root, "Btn_Cancel"));
            try
            {
                root.ResetRenderOrder();
                // One more enable than at creation, so ResetRenderOrder re-enabled the Debug
                // layer's child.
                Assert.Equal(2, counter.Enables);
                root.SetVolume(0.25f); root.PlayAudio(false);
                // SetVolume sets both sources, and PlayAudio(false) starts only the cancel sound.
                Assert.Equal((0.25f, 0.25f, false, true), (ok.volume, cancel.volume, ok.isPlaying, cancel.isPlaying));

                // Viewport x 0.75 at depth 10 with a 60 degree field of view: 480 units right of centre.
                float half = 10 * (float)Math.Tan(Math.PI / 6);
                // The point lies at half the frustum's half-width, which is viewport x 0.75. That
                // is 0.25 × 1920 = 480 to the right of centre, and the depth of 10 is returned.
                Assert.Equal(10f, root.WorldToUI(camera, new Vector3(0.5f * half * camera.aspect, 0, 10), out Vector3 ui));
                Assert.Equal((480f, 0f), ((float)Math.Round(ui.x), ui.y));

                ResolutionUtility.SetCanvasResolution(1920, 1080);
                // 1920 / 1080 gives a target aspect of about 1.778.
                Assert.Equal(1920f / 1080f, ResolutionUtility.Aspect_Target);
                Screen.SetResolution(1080, 1920, true); Station.Frames(1);
                // On a 1080×1920 portrait screen the camera is letterboxed. Its height is (1080 /
                // 1920) / (1920 / 1080) ≈ 0.316, and it is centred at y = (1 − 0.316) / 2 ≈ 0.342,
                // at full width.
                Assert.Equal((0.316, 0.342, 0f, 1f), (Math.Round(camera.rect.height, 3), Math.Round(camera.rect.y, 3), camera.rect.x, camera.rect.width));
                // On a screen narrower than the target the canvas grows taller: 1920 wide, 1920 * 1920 / 1080 high.
                root.WorldToUI(root.UICamera, new Vector3(0, 0.5f * half, 10), out ui);
                // Viewport y 0.75 is 0.25 of the canvas height, 1920 × 1920 / 1080 ≈ 3413.3, so
                // about 853.3. It is compared to one decimal place.
                Assert.Equal(0.25f * 1920 * 1920 / 1080, ui.y, 1);
                Screen.SetResolution(1920, 1080, true); Station.Frames(1);
                // Returning to the target aspect restores the full-screen camera rect.
                Assert.Equal(new Rect(0, 0, 1, 1), camera.rect);
            }
            finally
            {
                // Restored in finally so later tests see the 1920×1080 screen even if an assert
                // failed.
                Screen.SetResolution(1920, 1080, true);
                root.SetVolume(1f); GameObject.Destroy(counter.gameObject); GameObject.Destroy(camera.gameObject);
            }
        }

        [Fact]
        public void CarouselShowsEachSpriteOncePerRoundThenFadesAndSwaps()
        {
            Station.Start();
            var go = new GameObject("Carousel");
            // The object is kept inactive until the private fields are filled, so the carousel
            // does not start running with them empty.
            go.SetActive(false);
            var (carousel, group, front) = (go.AddComponent<UICarouselImage>(), go.AddComponent<CanvasGroup>(), go.AddComponent<Image>());
            var back = Rect<Image>("Back", go.transform, 1, 1);
            Sprite[] sprites = Enumerable.Range(0, 3).Select(i => Sprite.Create(null, default, default, 1)).ToArray();
            const float show = 0.1f, fade = 0.1f;
            // All values are non-null, so Field writes every one of them.
            foreach (var (name, value) in new (string, object)[] { ("_forwardCanvasGroup", group), ("_forwardImage", front), ("_backImage", back), ("_sourceSprites", sprites), ("_showDuration", show), ("_lerpDuration", fade) })
                Field(carousel, name, value);
            var shown = new List<Sprite>();
            // swapAt is the time of the last swap, and nextBack is the back image's sprite at that
            // moment, which the next swap must bring to the front.
            var (swapAt, nextBack) = (0f, (Sprite)null);
            go.SetActive(true);
            Station.Frames(1);
            Assert.True(Station.RunUntil(() =>
            {
                float t = Time.time;
                // A front sprite that differs from the last one recorded marks a swap.
                if (front.sprite != shown.LastOrDefault())
                {
                    // A swap comes on the first frame after show + fade, bringing the picture the back held, opaque.
                    Assert.True(shown.Count == 0 || (t > swapAt + show + fade && front.sprite == nextBack));
                    Assert.Equal(1f, group.alpha);
                    (swapAt, nextBack) = (t, back.sprite);
                    shown.Add(front.sprite);
                }
                else
                {
                    Assert.True(t <= swapAt + show + fade);
                    // Between swaps the alpha holds at 1 for show, then falls linearly over fade.
                    // For example, with swapAt 1.0 and t 1.15, (1.2 − 1.15) / 0.1 = 0.5.
                    Assert.Equal(t > swapAt + show ? (swapAt + show + fade - t) / fade : 1f, group.alpha, 3);
                }
                // Six swaps are two full rounds of the three sprites.
                return shown.Count == 6;
            }));
            GameObject.Destroy(go);
            // The first round shows each sprite once, and the second round repeats it in the same
            // order.
            Assert.Equal(3, shown.Take(3).Distinct().Count());
            Assert.Equal(shown.Take(3), shown.Skip(3));
        }

        [Fact]
        public void CanvasGroupShowsAndHidesByAlphaAndFadesByInteractable()
        {
            var group = new GameObject("Group").AddComponent<CanvasGroup>();
            Func<(bool, float, bool, bool)> state = () => (group.gameObject.activeSelf, group.alpha, group.interactable, group.blocksRaycasts);
            group.gameObject.SetActive(false);
            // An inactive object with near-zero alpha reads as not enabled.
            group.alpha = 0.00005f;
            Assert.False(group.IsEnable());
            group.SetEnable(true); Assert.Equal((true, 1f, true, true), state());
            // SetEnable(false) leaves the object active but clears the alpha and both flags.
            group.SetEnable(false); Assert.Equal((true, 0f, false, false), state());
            group.interactable = true;
            // On an active object at alpha 0, FadeIn keeps alpha 0, keeps interactable true and
            // leaves raycasts off.
            group.FadeIn(); Assert.Equal((true, 0f, true, false), state());
            group.alpha = 0.5f;
            // FadeOut clears the alpha and both flags, whatever the alpha was before.
            group.FadeOut(); Assert.Equal((true, 0f, false, false), state());
            group.gameObject.SetActive(false);
            // On an inactive object, FadeIn activates it and sets alpha 1 with both flags on.
            group.FadeIn(); Assert.Equal((true, 1f, true, true), state());
            GameObject.Destroy(group.gameObject);
        }

        [Fact]
        public void EllipsisCutsToWhatFitsTheRectAtTheFontSize()
        {
            var text = Rect<Text>("Text", new GameObject("Parent").AddComponent<RectTransform>(), 100, 20);
            text.fontSize = 20;
            // At font size 20 in a 100×20 rect, fourteen letters are cut to nine letters plus
            // "...", while ten letters are kept whole.
            text.EllipsisText("abcdefghijklmn"); Assert.Equal("abcdefghi...", text.text);
            text.EllipsisText("abcdefghij"); Assert.Equal("abcdefghij", text.text);
            text.rectTransform.SetWidth(-5); text.rectTransform.SetHeight(40);
            // A negative width is stored as 0.
            Assert.Equal((0f, 40f), (text.rectTransform.GetWidth(), text.rectTransform.GetHeight()));
            // With no width left, only the dots remain.
            text.EllipsisText("ab"); Assert.Equal("...", text.text);
            // With the extra argument 4, "abcdef" becomes "abc...".
            text.EllipsisText("abcdef", 4); Assert.Equal("abc...", text.text);
            GameObject.Destroy(text.transform.parent.gameObject);
        }

        [Fact]
        public void TexturePickingMapsAScreenPointThroughTheRectAndUvRectToAPixel()
        {
            var image = Rect<RawImage>("Image", new GameObject("Parent").AddComponent<RectTransform>(), 200, 100);
            // Without a texture there is no pixel to pick.
            Assert.False(image.TryGetPixel(new Vector2(960, 540), out _, out _));
            image.texture = new Texture2D(256, 128);
            // Width 200, pivot 0.5: screen x 860 is local x -100, pixel column 0.
            Assert.True(image.TryGetPixel(new Vector2(860, 540), out Vector2Int pixel, out Vector2 uv));
            // Screen y 540 is the rect's vertical centre, which is uv y 0.5 and row 64 of 128.
            Assert.Equal((0, 64, 0f, 0.5f), (pixel.x, pixel.y, uv.x, uv.y));
            // Screen x 1061 is local x 101, beyond the half-width of 100.
            Assert.False(image.TryGetPixel(new Vector2(1061, 540), out _, out _));
            image.uvRect = new Rect(0.5f, 0, 0.5f, 1);
            Assert.True(image.TryGetPixel(new Vector2(960, 540), out pixel, out uv));
            // The centre is rect fraction 0.5, which maps to uv 0.5 + 0.5 × 0.5 = 0.75 and column
            // 0.75 × 256 = 192.
            Assert.Equal((192, 0.75f), (pixel.x, uv.x));
            GameObject.Destroy(image.transform.parent.gameObject);
        }

        [Fact]
        public void ObjectPoolHandsOutReusesAndClears()
        {
            var (prefab, parent) = (new GameObject("Item"), new GameObject("Pool").transform);
            prefab.SetActive(false);
            var pool = new UIObjectPool(prefab, parent);
            GameObject a = pool.Get(), b = pool.Get();
            // Each Get hands out an active copy under the parent.
            Assert.True(a != b && a.activeSelf && a.transform.parent == parent && parent.childCount == 2);
            // Reset deactivates the copies but keeps them for reuse.
            pool.Reset();
            Assert.False(a.activeSelf || b.activeSelf);
            // Copies are reused in the order they were first handed out, and a third Get creates a
            // new copy.
            Assert.True(pool.Get() == a && a.activeSelf && !b.activeSelf);
            Assert.True(pool.Get() == b && pool.Get() != null && parent.childCount == 3);
            pool.Clear();
            // Clear destroys every copy, and the pool still works afterwards.
            Assert.True(a == null && b == null && parent.childCount == 0);
            Assert.True(pool.Get() != null && parent.childCount == 1);
            GameObject.Destroy(parent.gameObject); GameObject.Destroy(prefab);
        }

        [Fact]
        public void SingletonIsFoundLazilyKeepsTheFirstAndSurvivesSceneLoads()
        {
            Station.Start();
            var first = new GameObject("Singleton");
            first.SetActive(false);
            KeptSingleton instance = first.AddComponent<KeptSingleton>();
            // Instance finds the component even though its object is inactive.
            Assert.Same(instance, KeptSingleton.Instance);
            first.SetActive(true);
            for (int i = 0; i < 2; i++)
            {
                var duplicate = new GameObject("Duplicate").AddComponent<KeptSingleton>();
                // Adding a second copy leaves a destroyed component, which compares equal to null,
                // while its GameObject remains. The loop shows this holds on repeat.
                Assert.True(duplicate == null && duplicate.gameObject != null);
                GameObject.Destroy(duplicate.gameObject);
            }
            Assert.Same(instance, KeptSingleton.Instance);
            var sceneObject = new GameObject("SceneObject");
            // Addressables loads scenes in single mode by default, which unloads the objects of
            // the current scene.
            var load = UnityEngine.AddressableAssets.Addressables.LoadSceneAsync("Empty");
            Assert.True(Station.RunUntil(() => load.IsDone));
            // The new scene object is gone, but the singleton marked to survive scene loads
            // remains.
            Assert.True(sceneObject == null && instance != null);
            GameObject.Destroy(first);
        }

        [Fact]
        public void ComparersOrderOrdinallyWithNullFirst()
        {
            var data = new[] { "b", "B", null, "a" }.Select(k => new ReferenceCollectorData { key = k }).ToList();
            data.Sort(new ReferenceCollectorDataComparer());
            // Ordinal order puts null first and "B" before "a", because upper case comes first in
            // character codes.
            Assert.Equal(new[] { null, "B", "a", "b" }, data.Select(d => d.key));

            var texts = new[] { "b", null, "a" }.Select(n => n == null ? null : new UILanguageText.UILanguageTextReference { TargetText = new GameObject(n).AddComponent<Text>() }).ToList();
            texts.Sort(new UILanguageText.UILanguageTextReferenceComparer());
            // A null reference sorts first, and the rest sort by the name of their target Text.
            Assert.Equal(new[] { null, "a", "b" }, texts.Select(t => t?.TargetText.name));
            foreach (var t in texts.Skip(1)) GameObject.Destroy(t.TargetText.gameObject);
        }
    }
}
