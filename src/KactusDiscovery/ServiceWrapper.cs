using System;

using System.ServiceModel;

namespace KactusDiscovery
{
    /// <summary>
    /// Creates the session channel to the app server, which listens at net.tcp://host:port/
    /// followed by the contract's name.
    /// </summary>
    public class ServiceWrapper<T>
    {
        public ServiceWrapper(string host, string port)
        {
            var factory = new ChannelFactory<T>(new NetTcpBinding(SecurityMode.None),
                new EndpointAddress("net.tcp://" + host + ":" + port + "/" + typeof(T).Name));
            Channel = factory.CreateChannel();
        }

        /// <summary>
        /// The channel created by the constructor; it also implements IClientChannel.
        /// </summary>
        public T Channel { get; private set; }
    }
}
