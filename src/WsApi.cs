/*
 * Websocket api that lets clients subscribe to device readings and pushes each reading to the
 * matching sessions. Subscribe wires the static handlers into the shared readers, switches the
 * requested devices on and stores the role on the session. Each handler then finds the sessions
 * whose stored role includes its device and invokes a client method on each one.
 */
using NetworkSocket.Core;
using NetworkSocket.WebSocket;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace TALVOTOR.Reader
{
    public class WsApi : JsonWebSocketApiService
    {
        /// <summary>
        /// 获取版本
        /// </summary>
        /// <returns></returns>
        [Api]
        public string GetVersion()
        {
            var version = Assembly.GetEntryAssembly().GetName().Version;
            return string.Format("{0}.{1}", version.Major, version.Minor);
        }

        /// <summary>
        /// 订阅指定的设备
        /// </summary>
        /// <param name="role"></param>
        /// <returns></returns>
        [Api]
        public bool Subscribe(Role role)
        {
            // Handlers are reassigned on every call, but always to the same static methods, so
            // repeated subscriptions do not duplicate delivery.
            Instance.IdReader.OnRead = IdReader_OnRead;
            Instance.FpReader.OnRead = FpReader_OnRead;
            Instance.CameraReader.OnRead = CameraReader_OnRead;

            // OR-assignment only switches devices on; a device is switched off only when the roles
            // are recomputed after a client disconnects.
            Instance.IdReader.Enable |= (role & Role.IdReader) == Role.IdReader;
            Instance.FpReader.Enable |= (role & Role.FpReader) == Role.FpReader;
            Instance.CameraReader.Enable |= (role & Role.CameraReader) == Role.CameraReader;

            // A later Subscribe replaces this session's role instead of adding to it.
            this.CurrentContext.Session.Tag.Set("Role", role);
            return true;
        }

        protected override void OnExecuting(ActionContext filterContext)
        {
            Console.WriteLine(filterContext.Action.ApiName);
            base.OnExecuting(filterContext);
        }

        /// <summary>
        /// 按角色获取session
        /// </summary>
        /// <param name="role"></param>
        /// <returns></returns>
        private static IEnumerable<JsonWebSocketSession> GetSessionByRole(Role role)
        {
            // A session matches only if its role holds every bit of the requested one; sessions
            // without a stored role count as UnKonw, which is 0, and never match.
            return Instance.WebsocketListener.SessionManager.FilterWrappers<JsonWebSocketSession>()
                .Where(item => (item.Tag.Get("Role").As<Role>(Role.UnKonw) & role) == role);
        }

        private static void IdReader_OnRead(IdResult result)
        {
            var sessions = GetSessionByRole(Role.IdReader);
            foreach (var session in sessions)
            {
                try
                {
                    // A failure for one session is swallowed so the remaining sessions still
                    // receive the result.
                    session.InvokeApi("OnReadIdCard", new object[] { result });
                }
                catch (Exception)
                {

                }
            }
        }

        private static void FpReader_OnRead(string fpBase64)
        {
            var sessions = GetSessionByRole(Role.FpReader);
            foreach (var session in sessions)
            {
                try
                {
                    session.InvokeApi("OnReadFingerPrint", new object[] { fpBase64 });
                }
                catch (Exception)
                {

                }
            }
        }

        private static void CameraReader_OnRead(string base64)
        {
            var sessions = GetSessionByRole(Role.CameraReader);
            foreach (var session in sessions)
            {
                try
                {
                    session.InvokeApi("OnReadCameraImage", new object[] { base64 });
                }
                catch (Exception)
                {

                }
            }
        }

    }
}
