/*
 * Switches to a named scene: each method creates a SceneChangeComponent under Game.Scene, awaits
 * loading the lowercased scene name, and disposes the component when the change finishes or
 * throws.
 */
using UnityEngine.SceneManagement;


namespace ET
{
    public static class SceneFeatureFactory
    {
        public static async ETTask CreateEmptyScene()
        {
            using (var changeScene = EntityFactory.Create<SceneChangeComponent>(Game.Scene))
            {
                await changeScene.ChangeSceneAsync("Empty".ToLower());
            }
        }

        public static async ETTask CreateDemoScene()
        {
            using (var changeScene = EntityFactory.Create<SceneChangeComponent>(Game.Scene))
            {
                await changeScene.ChangeSceneAsync("Demo".ToLower());
            }
        }
    }
}
