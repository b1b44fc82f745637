/*
 * Hosts EkuService as a WCF web service at the configured baseAddress, logs the first listening
 * address, then blocks the main thread forever so the host stays open.
 */
using System;
using System.Configuration;
using System.ServiceModel.Web;
using System.Threading;

[assembly: log4net.Config.XmlConfigurator]

namespace EKU_WcfService {
    public class Program {

        private static readonly log4net.ILog logger = log4net.LogManager.GetLogger(typeof(Program));

        public static void Main(string[] args) {
            WebServiceHost host = new WebServiceHost(typeof(EkuService), new Uri(ConfigurationManager.AppSettings["baseAddress"]));
            host.Open();
            logger.Info("EKU_WcfService listens on " + host.BaseAddresses[0]);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
