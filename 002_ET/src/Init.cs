/*
 * Init is the Unity entry point. Start launches StartAsync, which sets frame pacing and screen
 * sleep, installs the thread synchronization context and keeps this object across scene loads.
 * StartAsync then registers the core and hotfix assemblies, initializes cryptography, adds every
 * scene component and finally publishes InitStartAsync. Update, FixedUpdate and LateUpdate pass
 * each Unity frame on to Game, and quitting calls Game.Close.
 */
using System;
using System.Threading;
using UnityEngine;

namespace ET
{
    public class Init : MonoBehaviour
    {
        private void Start()
        {
            // Coroutine() starts the task without awaiting it, so errors are handled only by the
            // catch inside StartAsync.
            StartAsync().Coroutine();
        }

        private async ETTask StartAsync()
        {
            try
            {
                // 设置垂直同步为关闭状态
                QualitySettings.vSyncCount = 0;

                // 将目标帧率设置为999帧/秒
                Application.targetFrameRate = 999;
                
                // 保持螢幕開啟
                UnityEngine.Screen.sleepTimeout = UnityEngine.SleepTimeout.NeverSleep;

                // 切换到异步线程中执行
                SynchronizationContext.SetSynchronizationContext(ThreadSynchronizationContext.Instance);

                // Keeps this object, and its ReferenceCollector, alive across scene loads;
                // Event_InitStartAsync later finds it with FindAnyObjectByType.
                DontDestroyOnLoad(gameObject);
                
                // Runs before the AddComponent calls, so the ObjectSystem classes in these
                // assemblies are known when the components are created.
                AddAllAssembly();

                // 初始化密钥
                CryptographyHelper.Init($"com.{Application.companyName}.{Application.productName}");

                Game.Scene.AddComponent<TimerComponent>();
                Game.Scene.AddComponent<ConsoleComponent>();
                Game.Scene.AddComponent<UIComponent>();
                Game.Scene.AddComponent<ConfigComponent>();
                Game.Scene.AddComponent<ResourcesComponent>();
                Game.Scene.AddComponent<ResourcesPathComponent>();
                Game.Scene.AddComponent<SpeechServiceComponent>();
                // Added before DetectionComponent, whose Start looks this component up.
                Game.Scene.AddComponent<SocketComponent>();
                Game.Scene.AddComponent<DetectionComponent>();
                Game.Scene.AddComponent<HttpComponent>();
                // RtspComponent's Awake receives this object's ReferenceCollector and reads the
                // "Videos" GameObject from it.
                Game.Scene.AddComponent<RtspComponent, ReferenceCollector>(GetComponent<ReferenceCollector>());
                Game.Scene.AddComponent<RtspMediaPlayerComponent>();
                Game.Scene.AddComponent<BundleDownloaderComponent>();
                
                // 发送开始，加载的事件，该事件开始从Hotfix的Event/Event_InitStartAsync.cs开始执行
                await Game.EventSystem.PublishAsync(new EventType.InitStartAsync());
            }
            catch (Exception e)
            {
                // A startup failure is only logged, and the steps after the failing line are
                // skipped.
                Debug.LogError(e);
            }
        }

        private void Update()
        {
            try
            {
                // Exceptions are logged here instead of propagating out of Unity's Update.
                Game.Update();
            }
            catch (Exception e)
            {
                Debug.LogError(e);
            }
        }

        private void FixedUpdate()
        {
            Game.FixedUpdate();
        }

        private void LateUpdate()
        {
            try
            {
                Game.LateUpdate();
            }
            catch (Exception e)
            {
                Debug.LogError(e);
            }
        }

        private void OnApplicationQuit()
        {
            Game.Close();
        }

        private void AddAllAssembly()
        {
            // ReferenceCollector's assembly is registered as Core, and Init's as Hotfix.
            Game.EventSystem.Add(DLLType.Core, typeof(ReferenceCollector).Assembly);
            Game.EventSystem.Add(DLLType.Hotfix, typeof(Init).Assembly);
        }
    }
}
