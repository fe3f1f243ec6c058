// Stand-in for the Ares engine's message switchboard: QueueMessage queues, and each frame the
// engine delivers the queue to the listeners, the entered panels and the entities.
using System.Collections.Generic;
using System.Linq;
using AresInterop.Flow;

namespace AresInterop
{
    public static class Switchboard
    {
        static readonly Queue<Message> s_Queue = new Queue<Message>();

        public static void QueueMessage(Message aMessage)
        {
            s_Queue.Enqueue(aMessage);
        }

        /// <summary>Delivers what was queued before this call; messages queued while delivering wait a frame.</summary>
        public static void DeliverQueued()
        {
            int count = s_Queue.Count;
            for (int i = 0; i < count; ++i)
            {
                Message msg = s_Queue.Dequeue();
                foreach (MessageListener listener in MessageListener.s_Listeners.ToList())
                {
                    if (listener._bListensToAll)
                        listener.HandleMessage(msg);
                }
                foreach (NativePanel panel in FlowManagerNative.Panels.ToList())
                {
                    MenuPanel menu = panel.Managed as MenuPanel;
                    if (menu != null && panel.Entered)
                        menu.HandleMessage(msg);
                }
                EntityManager.BroadcastMessage(msg);
            }
        }
    }

    /// <summary>Managed object that the switchboard delivers messages to.</summary>
    public class MessageListener
    {
        internal static readonly List<MessageListener> s_Listeners = new List<MessageListener>();
        internal bool _bListensToAll;

        public static T CreateListener<T>() where T : MessageListener, new()
        {
            T listener = new T();
            s_Listeners.Add(listener);
            return listener;
        }

        public void SetAsListenerToAll()
        {
            _bListensToAll = true;
        }

        public virtual void HandleMessage(Message msg)
        {
        }
    }
}
