namespace KactusDiscovery
{
    using System.ServiceModel;

    public class ServiceWrapper<T>
    {
        public T Channel { get; private set; }

        // valueA: the application server's host name; valueB: its port.
        public ServiceWrapper(string valueA, string valueB)
        {
            string name = typeof(T).Name.Substring(1);
            var factory = new ChannelFactory<T>(new NetTcpBinding(SecurityMode.None), new EndpointAddress("net.tcp://" + valueA + ":" + valueB + "/" + name));
            Channel = factory.CreateChannel();
        }
    }
}
