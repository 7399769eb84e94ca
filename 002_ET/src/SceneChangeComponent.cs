/*
 * Asks the game scene's ResourcesComponent to load the named scene and awaits it.
 */
namespace ET
{
    public class SceneChangeComponent : Entity
    {
        public async ETTask ChangeSceneAsync(string sceneName)
        {
            await Game.Scene.GetComponent<ResourcesComponent>().LoadSceneAsync(sceneName);
        }
    }
}
