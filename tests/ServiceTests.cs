/*
 * Tests two service helpers: ServiceHelper<T>.Call against a real WCF host on a free loopback
 * port, and the timer a ServiceAdapter subclass creates and drops. Calculator implements the
 * hosted contract; the test opens the host, calls it, closes it, then calls a port with no
 * listener.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using Melnozo.Win.Core.Services;
using Xunit;

namespace Melnozo.Win.Core.Tests
{
    [ServiceContract]
    public interface ICalculator
    {
        [OperationContract]
        int Add(int a, int b);

        [OperationContract]
        int Divide(int a, int b);
    }

    public class Calculator : ICalculator
    {
        public int Add(int a, int b)
        {
            return a + b;
        }

        public int Divide(int a, int b)
        {
            if (b == 0)
            {
                // Thrown as a FaultException, the error reaches the caller as that exact type,
                // which the test expects from Call.
                throw new FaultException("Division by zero.");
            }

            return a / b;
        }
    }

    public class ServiceTests
    {
        private static int FreePort()
        {
            // Port 0 lets the system pick an unused port; stopping the listener frees it for the
            // host.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        [Fact]
        public void CallReturnsTheResultAndPassesFaultsAndUnreachableServicesOn()
        {
            string url = "http://127.0.0.1:" + FreePort() + "/calculator";
            var host = new ServiceHost(typeof(Calculator), new Uri(url));
            // The empty relative address puts the endpoint at the base URL itself, the same string
            // Call is given.
            host.AddServiceEndpoint(typeof(ICalculator), new BasicHttpBinding { TransferMode = TransferMode.Streamed }, string.Empty);
            host.Open();
            try
            {
                int sum = 0;
                // Call's delegate returns nothing, so the result is captured through the closure.
                ServiceHelper<ICalculator>.Call(calculator => sum = calculator.Add(2, 3), url);
                Assert.Equal(5, sum);

                Assert.Throws<FaultException>(() => ServiceHelper<ICalculator>.Call(calculator => calculator.Divide(1, 0), url, 1));

                // Runs after the fault to show the same host still answers.
                ServiceHelper<ICalculator>.Call(calculator => sum = calculator.Divide(9, 3), url);
                Assert.Equal(3, sum);
            }
            finally
            {
                host.Close();
            }

            // With the host closed, a fresh port has no listener; ThrowsAny also accepts
            // subclasses of CommunicationException.
            Assert.ThrowsAny<CommunicationException>(() => ServiceHelper<ICalculator>.Call(calculator => calculator.Add(1, 1), "http://127.0.0.1:" + FreePort() + "/calculator"));
        }

        private sealed class Adapter : ServiceAdapter
        {
            public System.Timers.Timer CurrentTimer
            {
                get { return this.Timer; }
            }
        }

        [Fact]
        public void AnAdapterOpensAndClosesItsTimer()
        {
            var adapter = new Adapter();
            adapter.Open();
            Assert.Equal(1000, adapter.CurrentTimer.Interval);
            Assert.False(adapter.CurrentTimer.Enabled);

            adapter.Close();
            Assert.Null(adapter.CurrentTimer);
            // The first Close left Timer null, so a second one throws.
            Assert.Throws<NullReferenceException>(() => adapter.Close());
        }
    }
}
