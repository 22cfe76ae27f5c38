using System.Collections.Concurrent;

namespace Torrenex {
    public abstract class RunloopObserver {
        public abstract void Operate();
        public abstract void Reset();
    }

    /// <summary>
    /// Carries work from any thread to the game's main loop, which calls Update once a frame.
    /// </summary>
    public static class Runloop {
        private static ConcurrentQueue<RunloopObserver> s_observers = new ConcurrentQueue<RunloopObserver>();

        public static void Add(RunloopObserver observer) {
            s_observers.Enqueue(observer);
        }

        public static void Update() {
            RunloopObserver observer;
            while (s_observers.TryDequeue(out observer)) {
                observer.Operate();
                observer.Reset();
            }
        }
    }
}
