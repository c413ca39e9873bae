using System;
using System.ServiceModel;
using System.ServiceModel.Description;

namespace MinoTia.EIS.Host
{
    public static class Program
    {
        // Runs the Receive service as App.config describes it, until Enter is pressed.
        public static void Main()
        {
            // The host takes its endpoints and bindings from the configuration file, so this line
            // names only the service type.
            ServiceHost host = new ServiceHost(typeof(Receive));
            host.Open();
            foreach (ServiceEndpoint endpoint in host.Description.Endpoints)
                Console.WriteLine("Receive listens on " + endpoint.Address);
            Console.WriteLine("Press Enter to stop.");
            // Requests are served on other threads while this call blocks, and Close waits for
            // calls that are still running.
            Console.ReadLine();
            host.Close();
        }
    }
}
