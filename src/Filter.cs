/*
 * Global websocket filter that marks every exception from an api call as handled, so none
 * propagates further.
 */
using NetworkSocket.Core;
using NetworkSocket.WebSocket;

namespace TALVOTOR.Reader
{
    public class Filter : JsonWebSocketFilterAttribute
    {
        /// <summary>
        /// 发生异常时
        /// </summary>
        /// <param name="filterContext"></param>
        protected override void OnException(ExceptionContext filterContext)
        {
            filterContext.ExceptionHandled = true;
        }
    }
}
