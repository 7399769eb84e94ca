/*
 * Forwards the awake, start, fixed update, update and destroy calls to RtspVideo. Awake passes on
 * the canvas GameObject, media request and URL that RtspComponent.Play supplies.
 */
using UnityEngine;
using static Evvelor.RTSPClient;

namespace ET
{
    [ObjectSystem]
    public class RtspVideoAwakeSystem : AwakeSystem<RtspVideo, GameObject, MEDIA_REQUEST, string>
    {
        public override void Awake(RtspVideo self, GameObject a, MEDIA_REQUEST b, string c)
        {
            self.Awake(a, b, c);
        }
    }

    [ObjectSystem]
    public class RtspVideoStartSystem : StartSystem<RtspVideo>
    {
        public override void Start(RtspVideo self)
        {
            self.Start();
        }
    }

    [ObjectSystem]
    public class RtspVideoFixedUpdate : FixedUpdateSystem<RtspVideo>
    {
        /// <summary>
        /// Runs on each Game.FixedUpdate, which Init calls from Unity's FixedUpdate.
        /// </summary>
        public override void FixedUpdate(RtspVideo self)
        {
            self.FixedUpdate();
        }
    }

    [ObjectSystem]
    public class RtspVideoUpdateSystem : UpdateSystem<RtspVideo>
    {
        public override void Update(RtspVideo self)
        {
            self.Update();
        }
    }

    [ObjectSystem]
    public class RtspVideoDestroySystem : DestroySystem<RtspVideo>
    {
        public override void Destroy(RtspVideo self)
        {
            self.Destroy();
        }
    }
}
