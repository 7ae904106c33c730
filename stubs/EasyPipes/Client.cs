// Replacement for the EasyPipes library (named pipes with interface proxies), which no registry here
// serves: a client whose service proxies make each call over the pipe and give back its answer.
using System;
using System.Collections.Generic;
using System.IO.Pipes;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;

namespace EasyPipes
{
    public class Client
    {
        private const int ConnectTimeoutMilliseconds = 30000;
        private readonly string pipeName;

        public Client(string pipeName)
        {
            this.pipeName = pipeName;
        }

        /// <summary>
        /// Gets the types, beside primitive ones, that the calls' parameters and return values may have.
        /// </summary>
        public IList<Type> KnownTypes { get; } = new List<Type>();

        public T GetServiceProxy<T>()
        {
            return (T)new ServiceProxy(this, typeof(T)).GetTransparentProxy();
        }

        private object Call(string service, string method, object[] values)
        {
            using (var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut))
            {
                pipe.Connect(ConnectTimeoutMilliseconds);
                new PipeMessage { Service = service, Method = method, Values = values }.Write(pipe, KnownTypes);
                var answer = PipeMessage.Read(pipe, KnownTypes);
                if (answer.Error != null)
                {
                    throw new InvalidOperationException(answer.Error);
                }

                return answer.Values?[0];
            }
        }

        private class ServiceProxy : RealProxy
        {
            private readonly Client client;
            private readonly Type service;

            public ServiceProxy(Client client, Type service)
                : base(service)
            {
                this.client = client;
                this.service = service;
            }

            public override IMessage Invoke(IMessage message)
            {
                var call = (IMethodCallMessage)message;
                try
                {
                    return new ReturnMessage(client.Call(service.FullName, call.MethodName, call.InArgs), null, 0, call.LogicalCallContext, call);
                }
                catch (Exception ex)
                {
                    return new ReturnMessage(ex, call);
                }
            }
        }
    }
}
