/*
 * Runs one piece of caller code against a WCF service with contract type T over basic HTTP. Call
 * builds a binding with streamed transfer and every size quota raised to int.MaxValue. It makes a
 * channel factory for the URL with the serializer's object-graph limit raised as well, opens a
 * channel, hands it to the action and then closes it. Any exception aborts the channel and is
 * rethrown, and the finally block releases the channel and the factory, so each call creates and
 * frees its own factory.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.Xml;

namespace Melnozo.Win.Core.Services
{
    public static class ServiceHelper<T>
    {
        /// <summary>
        /// One limit is reused for every message, buffer and reader quota below, so no size check
        /// stops a large payload short of int.MaxValue.
        /// </summary>
        private static readonly int CONTENT_SIZE = int.MaxValue;
        /// <summary>
        /// timeout is in minutes and sets only the send timeout, while open and close stay at one
        /// minute. With the default of 10 a send may take up to 10 minutes, and a byte caps the
        /// value at 255.
        /// </summary>
        private static BasicHttpBinding CreateBasicHttpBinding(byte timeout)
        {
            return new BasicHttpBinding
            {
                OpenTimeout = TimeSpan.FromMinutes(1),
                CloseTimeout = TimeSpan.FromMinutes(1),
                SendTimeout = TimeSpan.FromMinutes(timeout),
                MaxReceivedMessageSize = CONTENT_SIZE,
                MaxBufferPoolSize = CONTENT_SIZE,
                MaxBufferSize = CONTENT_SIZE,
                ReaderQuotas = new XmlDictionaryReaderQuotas()
                {
                    MaxDepth = 128,
                    MaxArrayLength = CONTENT_SIZE,
                    MaxBytesPerRead = CONTENT_SIZE,
                    MaxNameTableCharCount = CONTENT_SIZE,
                    MaxStringContentLength = CONTENT_SIZE
                },
                TransferMode = TransferMode.Streamed
            };
        }

        /// <summary>
        /// Raises MaxItemsInObjectGraph on every contract operation that uses the data contract
        /// serializer; operations without that behavior keep their settings.
        /// </summary>
        private static ChannelFactory<TChannel> CreateChannelFactory<TChannel>(Binding binding, string serviceUrl)
        {
            var clientFactory = new ChannelFactory<TChannel>(binding, serviceUrl);

            foreach (OperationDescription op in clientFactory.Endpoint.Contract.Operations)
            {
                var dataContractBehavior = op.Behaviors.Find<DataContractSerializerOperationBehavior>();
                if (dataContractBehavior != null)
                {
                    dataContractBehavior.MaxItemsInObjectGraph = CONTENT_SIZE;
                }
            }

            return clientFactory;
        }

        public static void Call(Action<T> actionCode, string serviceUrl, byte timeout = 10)
        {
            ChannelFactory<T> clientFactory = null;
            IClientChannel clientChannel = null;

            try
            {
                clientFactory = CreateChannelFactory<T>(CreateBasicHttpBinding(timeout), serviceUrl);

                // CreateChannel returns T, and the cast to IClientChannel exposes the timeout,
                // Open and Close that the T view handed to the action does not.
                clientChannel = (IClientChannel)clientFactory.CreateChannel();
                clientChannel.OperationTimeout = TimeSpan.FromMinutes(timeout);
                clientChannel.Open();

                // Exceptions thrown by the action itself take the same catch path, so the channel
                // is aborted rather than closed.
                actionCode((T)clientChannel);

                clientChannel.Close();
            }
            catch (FaultException)
            {
                if (clientChannel != null)
                {
                    clientChannel.Abort();
                }
                // A bare throw keeps the stack trace of where the error arose; every catch block
                // here does the same.
                throw;
            }
            catch (CommunicationException)
            {
                if (clientChannel != null)
                {
                    clientChannel.Abort();
                }
                throw;
            }
            catch (TimeoutException)
            {
                if (clientChannel != null)
                {
                    clientChannel.Abort();
                }
                throw;
            }
            catch (Exception)
            {
                if (clientChannel != null)
                {
                    clientChannel.Abort();
                }
                throw;
            }
            finally
            {
                if (clientChannel != null)
                {
                    // Dispose runs after Close or Abort has already ended the channel.
                    clientChannel.Dispose();
                }
                if (clientFactory != null)
                {
                    // Close on the factory can itself throw, e.g. once it has faulted; the factory
                    // is then aborted, so that failure does not replace the call's own outcome.
                    try
                    {
                        clientFactory.Close();
                    }
                    catch
                    {
                        clientFactory.Abort();
                    }
                }
            }
        }
    }
}
