/*
 * Checks that after start the drawing screen is active, the message box has its component, and the
 * short loading screen exists with both its Enable flag and its panel turned off.
 */
using UnityEngine;
using Xunit;

namespace ET
{
    public class StartTests
    {
        [Fact]
        public void StartShowsTheThreeScreensWithLoadingHidden()
        {
            Station.Start();
            UIComponent ui = Game.Scene.GetComponent<UIComponent>();
            Assert.True(ui.Get(UIType.UIDraw).GameObject.activeInHierarchy);
            Assert.NotNull(ui.Get(UIType.UIMessageBox).GetComponent<UIMessageBoxComponent>());
            UILoadingShortComponent loading = ui.Get(UIType.UILoadingShort).GetComponent<UILoadingShortComponent>();
            Assert.False(loading.Enable);
            CanvasGroup panel = ui.Get(UIType.UILoadingShort).GameObject.GetComponent<ReferenceCollector>().Get<CanvasGroup>("CanvasGroup_loadingPanel");
            Assert.False(panel.IsEnable());
        }
    }
}
