/*
 * Topshelf service control that starts and stops the two network listeners.
 */
using NetworkSocket;
using NetworkSocket.Flex;
using NetworkSocket.Util;
using NetworkSocket.WebSocket;
using System;
using System.Linq;
using Topshelf;

namespace TALVOTOR.Reader
{
    public class ListenerControl : ServiceControl
    {
        public bool Start(HostControl hostControl)
        {
            var flexPort = 843;
            // Any process already holding port 843 is killed so the policy listener can bind
            // there.
            var pid = TcpSnapshot.Snapshot().FirstOrDefault(item => item.Port == flexPort);
            if (pid != null)
            {
                pid.Kill();
            }

            Instance.FlexListener.Use<FlexPolicyMiddleware>();
            Instance.FlexListener.Start(flexPort);

            // The websocket listener gets the connection plug, JSON api middleware with the global
            // Filter, and a 30 s keep-alive before it listens on the configured port.
            Instance.WebsocketListener.UsePlug<WsPlug>();
            Instance.WebsocketListener
                .Use<JsonWebSocketMiddleware>()
                .GlobalFilters.Add(new Filter());
            Instance.WebsocketListener.KeepAlivePeriod = TimeSpan.FromSeconds(30d);
            Instance.WebsocketListener.Start(AppConfig.Port);

            return true;
        }

        public bool Stop(HostControl hostControl)
        {
            Instance.FlexListener.Dispose();
            Instance.WebsocketListener.Dispose();
            return true;
        }
    }
}
