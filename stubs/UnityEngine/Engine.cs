// Stand-in for the engine's player loop, which the host and the tests drive: each Step runs the
// continuations that async code posted to the main thread (Unity's synchronization context), then
// Update on every active behaviour.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine
{
    public static class Engine
    {
        private static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        private static readonly MainThreadContext context = new MainThreadContext();

        internal static void Attach()
        {
            if (SynchronizationContext.Current != context)
                SynchronizationContext.SetSynchronizationContext(context);
        }

        internal static void Register(MonoBehaviour behaviour)
        {
            behaviours.Add(behaviour);
            // Awake runs at once even when the GameObject is inactive, unlike Unity, which waits
            // until the object is first active.
            Call(behaviour, "Awake");
        }

        /// <summary>Runs one frame.</summary>
        public static void Step()
        {
            Attach();
            context.RunPosted();
            foreach (var behaviour in behaviours.ToArray())
            {
                if (!behaviour.isActiveAndEnabled)
                    continue;
                behaviour.EngineTick();
                // No Start is ever called here, unlike Unity, which calls Start once before a
                // behaviour's first Update.
                Call(behaviour, "Update");
            }
        }

        /// <summary>Runs frames until the condition holds or the time runs out; returns the condition.</summary>
        public static bool RunUntil(Func<bool> condition, double timeoutSeconds)
        {
            var deadline = DateTime.UtcNow.AddSeconds(timeoutSeconds);
            while (!condition() && DateTime.UtcNow < deadline)
            {
                Step();
                Thread.Sleep(5);
            }
            return condition();
        }

        /// <summary>Runs frames until the task ends, as the game's main thread would; returns its result.</summary>
        public static T Wait<T>(Task<T> task, double timeoutSeconds = 60)
        {
            Wait((Task)task, timeoutSeconds);
            return task.Result;
        }

        public static void Wait(Task task, double timeoutSeconds = 60)
        {
            if (!RunUntil(() => task.IsCompleted, timeoutSeconds))
                throw new TimeoutException($"The task did not end within {timeoutSeconds} s");
            task.GetAwaiter().GetResult();
        }

        private static void Call(MonoBehaviour behaviour, string methodName)
        {
            for (Type type = behaviour.GetType(); type != typeof(MonoBehaviour); type = type.BaseType)
            {
                MethodInfo method = type.GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public |
                    BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method != null)
                {
                    try
                    {
                        method.Invoke(behaviour, null);
                    }
                    catch (TargetInvocationException e)
                    {
                        Debug.LogError(e.InnerException);
                    }
                    return;
                }
            }
        }

        private class MainThreadContext : SynchronizationContext
        {
            private readonly ConcurrentQueue<(SendOrPostCallback, object)> posted = new ConcurrentQueue<(SendOrPostCallback, object)>();

            public override void Post(SendOrPostCallback d, object state) => posted.Enqueue((d, state));

            public void RunPosted()
            {
                int count = posted.Count;
                while (count-- > 0 && posted.TryDequeue(out var item))
                {
                    try
                    {
                        item.Item1(item.Item2);
                    }
                    catch (Exception e)
                    {
                        Debug.LogError(e);
                    }
                }
            }
        }
    }
}
