// Stand-in for MinoTia.WSEventing, the maker's WS-Eventing event source: delivers a message to each
// subscriber whose endpoint address the service's "Subscribers" setting lists (separated by spaces).
using System;
using System.Collections.Specialized;
using System.Diagnostics;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Text;

namespace MinoTia.WSEventing
{
    public class NotificationManagerService
    {
        private readonly NameValueCollection configuration;

        public NotificationManagerService(NameValueCollection configuration)
        {
            this.configuration = configuration;
        }

        public void FireSubscription(Message message)
        {
            string subscribers = configuration["Subscribers"] ?? "";
            MessageBuffer buffer = message.CreateBufferedCopy(int.MaxValue);
            CustomBinding binding = new CustomBinding(new TextMessageEncodingBindingElement(message.Version, Encoding.UTF8), new HttpTransportBindingElement());
            IChannelFactory<IRequestChannel> factory = binding.BuildChannelFactory<IRequestChannel>();
            factory.Open();
            try
            {
                foreach (string address in subscribers.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    try
                    {
                        Message copy = buffer.CreateMessage();
                        copy.Headers.To = new Uri(address);
                        IRequestChannel channel = factory.CreateChannel(new EndpointAddress(address));
                        channel.Open();
                        channel.Request(copy);
                        channel.Close();
                    }
                    catch (Exception e)
                    {
                        Trace.TraceWarning("Notification to " + address + " failed: " + e.Message);
                    }
                }
            }
            finally
            {
                factory.Close();
            }
        }
    }
}
