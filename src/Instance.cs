/*
 * Holds the single shared reader and listener objects; creating each reader starts its polling
 * loop as soon as this class is first used.
 */
using NetworkSocket;

namespace TALVOTOR.Reader
{
    public static class Instance
    {
        public static readonly FpReader FpReader = new FpReader();
        public static readonly IdReader IdReader = new IdReader();
        public static readonly CameraReader CameraReader = new CameraReader();
        public static readonly TcpListener FlexListener = new TcpListener();
        public static readonly TcpListener WebsocketListener = new TcpListener();
    }
}
