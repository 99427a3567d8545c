using System;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Threading;

namespace Ixlaren
{
    // 입력을 넣는 일꾼 스레드. 부르는 쪽(받는 스레드 · UI 스레드)은 줄을 맡기기만 하고 기다리지 않는다.
    internal static class InputWorker
    {
        static readonly BlockingCollection<Tuple<InputInjector, string>> _queue = new BlockingCollection<Tuple<InputInjector, string>>();
        static readonly ConditionalWeakTable<InputInjector, object> _released = new ConditionalWeakTable<InputInjector, object>();
        static readonly object _lock = new object();
        static Thread _thread;

        public static void Enqueue(InputInjector injector, string line)
        {
            object x;
            if (_released.TryGetValue(injector, out x)) return;
            Add(injector, line);
        }

        // 이 입력기를 멈추고 누른 채 남은 키 · 버튼을 뗀다. 아직 넣지 않은 줄은 버린다.
        public static void Release(InputInjector injector)
        {
            _released.GetValue(injector, k => new object());
            Add(injector, null);
        }

        static void Add(InputInjector injector, string line)
        {
            lock (_lock)
            {
                if (_thread == null)
                {
                    _thread = new Thread(Run) { IsBackground = true, Name = "IxlarenInput", Priority = ThreadPriority.AboveNormal };
                    _thread.Start();
                }
            }
            _queue.Add(Tuple.Create(injector, line));
        }

        static void Run()
        {
            foreach (var job in _queue.GetConsumingEnumerable())
            {
                try
                {
                    object x;
                    if (job.Item2 == null) job.Item1.ReleaseAll();
                    else if (!_released.TryGetValue(job.Item1, out x)) job.Item1.Handle(job.Item2);
                }
                catch (Exception e) { Log.Write("입력 넣기 오류: " + e.Message); }
            }
        }
    }
}
