// Stand-in for what IIS gives an Async="true" page, which Mono does not: the async work that the page starts
// ends before the page renders, its continuations run on the request's thread.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Web;
using System.Web.UI;

namespace Stubs
{
    public class AsyncPageModule : IHttpModule
    {
        public void Init(HttpApplication application)
        {
            application.PreRequestHandlerExecute += (sender, e) =>
            {
                Page page = application.Context.Handler as Page;
                if (page != null)
                {
                    var context = new PageSynchronizationContext();
                    SynchronizationContext.SetSynchronizationContext(context);
                    page.PreRenderComplete += (s, a) => context.Pump();
                }
            };
            application.PostRequestHandlerExecute += (sender, e) => SynchronizationContext.SetSynchronizationContext(null);
        }

        public void Dispose()
        {
        }

        // Queues continuations until the page's async void methods have ended; later ones go to the thread pool.
        private class PageSynchronizationContext : SynchronizationContext
        {
            private readonly Queue<Action> queue = new Queue<Action>();
            private int pending;
            private bool pumped;

            public override void OperationStarted()
            {
                lock (queue)
                {
                    pending++;
                }
            }

            public override void OperationCompleted()
            {
                lock (queue)
                {
                    pending--;
                    Monitor.Pulse(queue);
                }
            }

            public override void Post(SendOrPostCallback callback, object state)
            {
                lock (queue)
                {
                    if (!pumped)
                    {
                        queue.Enqueue(() => callback(state));
                        Monitor.Pulse(queue);
                        return;
                    }
                }
                ThreadPool.QueueUserWorkItem(s => callback(state));
            }

            public void Pump()
            {
                while (true)
                {
                    Action action;
                    lock (queue)
                    {
                        while (queue.Count == 0 && pending > 0)
                        {
                            Monitor.Wait(queue);
                        }
                        if (queue.Count == 0)
                        {
                            pumped = true;
                            return;
                        }
                        action = queue.Dequeue();
                    }
                    action();
                }
            }
        }
    }
}
