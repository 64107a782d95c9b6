/*
 * Opens an unsecured net.tcp channel to the endpoint named after T's name minus its first
 * character; for example, IKEdCaldeWCF gives /KEdCaldeWCF.
 */
namespace KactusDiscovery
{
    using System.ServiceModel;

    public class ServiceWrapper<T>
    {
        public T Channel { get; private set; }

        public ServiceWrapper(string host, string port)
        {
            string name = typeof(T).Name.Substring(1);
            var factory = new ChannelFactory<T>(new NetTcpBinding(SecurityMode.None), new EndpointAddress("net.tcp://" + host + ":" + port + "/" + name));
            Channel = factory.CreateChannel();
        }
    }
}
