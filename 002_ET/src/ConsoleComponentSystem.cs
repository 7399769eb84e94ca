/*
 * On Awake, ConsoleComponent scans the assemblies of Game, Init and ReferenceCollector, plus
 * Assembly-CSharp when it can be loaded. In each exported type it looks for public static methods
 * carrying ConsoleMethodAttribute and registers them with the in-game debug console, using the
 * attribute's command and description. The two ObjectSystem classes forward the entity's awake and
 * destroy calls to the component.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using IngameDebugConsole;

namespace ET
{
    /// <summary>
    /// Console Component
    /// </summary>
    public class ConsoleComponent : Entity
    {
        public void Awake()
        {
            Add(
                typeof(Game).Assembly,
                typeof(Init).Assembly,
                typeof(ReferenceCollector).Assembly
                );
        }

        public void Destroy()
        {
        }

        private static void Add(params Assembly[] assemblies)
        {
            // A set, so an assembly that holds several of the given types is scanned once and its
            // commands are not registered twice.
            HashSet<Assembly> assemblyHash = new();
            // If Assembly.Load throws, the catch swallows it and the assemblies already merged by
            // UnionWith are still scanned.
            try
            {
                assemblyHash.UnionWith(assemblies);
                assemblyHash.Add(Assembly.Load("Assembly-CSharp"));
            }
            catch
            {
            }

            foreach (Assembly assembly in assemblyHash)
            {
                foreach (Type type in assembly.GetExportedTypes())
                {
                    // DeclaredOnly skips inherited statics, so each method is found only on the
                    // type that declares it.
                    foreach (MethodInfo method in type.GetMethods(BindingFlags.Public | BindingFlags.Static | BindingFlags.DeclaredOnly))
                    {
                        foreach (object attribute in method.GetCustomAttributes(typeof(ConsoleMethodAttribute), false))
                        {
                            if (attribute is not ConsoleMethodAttribute console) continue;

                            DebugLogConsole.AddCommand(console.Command, console.Description, method);
                        }
                    }
                }
            }
        }

        #region TEST

        /// <summary>
        /// 建立超級使用者
        /// </summary>
        [ConsoleMethod("super", "Create Super User ex:super (帳號)")]
        public static void CreateSuperUser(string account)
        {
        }

        #endregion
    }

    [ObjectSystem]
    public class ConsoleComponentAwakeSystem : AwakeSystem<ConsoleComponent>
    {
        /// <summary>
        /// Called when the scene adds ConsoleComponent, so all commands are registered at that
        /// point.
        /// </summary>
        public override void Awake(ConsoleComponent self)
        {
            self.Awake();
        }
    }

    [ObjectSystem]
    public class ConsoleComponentDestroySystem : DestroySystem<ConsoleComponent>
    {
        public override void Destroy(ConsoleComponent self)
        {
            self.Destroy();
        }
    }
}
