// Stand-in for the maker's channel library, which no registry serves: it opens a WCF channel of
// contract T to the application server at net.tcp://host:port/<contract name>.
using System.ServiceModel;

namespace KactusDiscovery
{
    public class ServiceWrapper<T>
    {
        public ServiceWrapper(string host, string port)
        {
            Channel = new ChannelFactory<T>(new NetTcpBinding(SecurityMode.None),
                new EndpointAddress("net.tcp://" + host + ":" + port + "/" + typeof(T).Name)).CreateChannel();
        }

        public T Channel { get; }
    }
}
