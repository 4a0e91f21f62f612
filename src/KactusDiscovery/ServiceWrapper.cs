namespace KactusDiscovery
{
    using System.ServiceModel;

    /// <summary>
    /// Opens the session channel to the application server that listens at net.tcp://host:port/.
    /// </summary>
    public class ServiceWrapper<T>
    {
        public ServiceWrapper(string host, string port)
        {
            var address = new EndpointAddress("net.tcp://" + host + ":" + port + "/");
            this.Channel = new ChannelFactory<T>(new NetTcpBinding(SecurityMode.None), address).CreateChannel();
        }

        public T Channel { get; private set; }
    }
}
