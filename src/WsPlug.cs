using NetworkSocket;
using NetworkSocket.WebSocket;
using System;
using System.Linq;

namespace TALVOTOR.Reader
{
    /// <summary>
    /// Only disconnects are acted on. The other connection events do nothing.
    /// </summary>
    public class WsPlug : IPlug
    {
        /// <summary>
        /// 收到客户端连接
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="context"></param>
        public void OnConnected(object sender, IContenxt context)
        {

        }

        /// <summary>
        /// 收到会话认证
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="context"></param>
        public void OnAuthenticated(object sender, IContenxt context)
        {
        }

        /// <summary>
        /// 收到会话请求
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="context"></param>
        public void OnRequested(object sender, IContenxt context)
        {
        }

        /// <summary>
        /// 收到客户端断开连接
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="context"></param>
        public void OnDisconnected(object sender, IContenxt context)
        {
            // Each reader's Enable is recomputed from the roles of the sessions still listed. A
            // device switches off once no session subscribes to it. Because setting Enable on the
            // camera always reopens it, every disconnect restarts the camera if it is still
            // needed.
            var sessions = context.AllSessions.FilterWrappers<JsonWebSocketSession>();
            Instance.IdReader.Enable = sessions.Any(item => (item.Tag.Get("Role").As<Role>(Role.UnKonw) & Role.IdReader) == Role.IdReader);
            Instance.FpReader.Enable = sessions.Any(item => (item.Tag.Get("Role").As<Role>(Role.UnKonw) & Role.FpReader) == Role.FpReader);
            Instance.CameraReader.Enable = sessions.Any(item => (item.Tag.Get("Role").As<Role>(Role.UnKonw) & Role.CameraReader) == Role.CameraReader);
        }

        /// <summary>
        /// 出现异常时
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="context"></param>
        public void OnException(object sender, Exception exception)
        {

        }
    }
}
