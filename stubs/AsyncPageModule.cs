// Stand-in for what IIS gives an Async="true" page, which Mono does not: the async work that the page starts
// ends before the page renders, its continuations run on the request's thread, with HttpContext.Current.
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
                    AsyncFlowControl flow = ExecutionContext.SuppressFlow();
                    page.PreRenderComplete += (s, a) => context.Pump();
                    page.Unload += (s, a) => flow.Undo();
                }
            };
            application.PostRequestHandlerExecute += (sender, e) => SynchronizationContext.SetSynchronizationContext(null);
        }

        public void Dispose()
        {
        }

        // Queues continuations until the page's async void methods have ended.
        private class PageSynchronizationContext : SynchronizationContext
        {
            private readonly Queue<Action> queue = new Queue<Action>();
            private int pending;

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
                    queue.Enqueue(() => callback(state));
                    Monitor.Pulse(queue);
                }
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
